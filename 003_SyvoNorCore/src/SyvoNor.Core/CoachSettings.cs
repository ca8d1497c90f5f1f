using System;
using SyvoNor.Core.Games.F1;

namespace SyvoNor.Core
{
    /// <summary>
    /// All Tier-1 tunables. Defaults are the starting values; calibration
    /// overwrites onsetPct / releasedPct / audio lead per rig.
    /// </summary>
    public class CoachSettings
    {
        // --- 4.2.3 Game-session profiles ------------------------------------------

        /// <summary>The F1 source's game-version setting (plan 4.2.3). Consumed by the
        /// profile-switching runtime in master-plan Sections 12 and 19.2.</summary>
        public F1SourceProfile F1 { get; set; } = new F1SourceProfile();

        // --- 4.2.4 Rig calibration / setup ----------------------------------------

        /// <summary>First beep: seconds before the chosen selection distance.</summary>
        public double FirstBeepSeconds { get; set; } = 1.0;

        /// <summary>Second beep: seconds after the first beep (only if still braking).</summary>
        public double SecondBeepSeconds { get; set; } = 0.5;

        /// <summary>Brake % at or above which we consider the driver to be braking.</summary>
        public double BrakeOnsetPct { get; set; } = 20;

        /// <summary>Brake % at or below which early reference cues stop.</summary>
        public double BrakeReleasedPct { get; set; } = 5;

        /// <summary>Sustain window for both onset and release predicates.</summary>
        public double BrakeReleasedWindowMs { get; set; } = 500;

        /// <summary>Brake onset before this speed is AMBIGUOUS: exit resets and slow-corner
        /// events are excluded (below ~40 km/h a locked slow-corner lap must not seed T).</summary>
        public double MinOnsetSpeedKmh { get; set; } = 40;

        /// <summary>Brake onsets within this distance collapse to the first.</summary>
        public double OnsetDebounceMetres { get; set; } = 50;

        /// <summary>Minimum spacing between retained trace points.</summary>
        public double MinPointSpacingMetres { get; set; } = 1.0;

        /// <summary>Locator declares LOST beyond this distance from the last match.</summary>
        public double LostThresholdMetres { get; set; } = 40;

        /// <summary>Locator forward search window in points.</summary>
        public int LocatorWindowPoints { get; set; } = 200;

        /// <summary>TTA ignored below this speed (standstill).</summary>
        public double MinSpeedForTtaMs { get; set; } = 5;

        /// <summary>Missing the onset all along = more than this many metres behind it (past it).</summary>
        public double PassToleranceMetres { get; set; } = 10;

        /// <summary>Skipped/repositioned distance beyond this starts a new session (reference dropped).</summary>
        public double SessionJumpMetres { get; set; } = 500;

        /// <summary>Reference is dropped after being lost for this long (plan default 10 s).</summary>
        public double LostSecondsBeforeDropReference { get; set; } = 10;

        /// <summary>SimHub SoundPlayer has no volume stream: post-scaled at WAV generation, 0..1.</summary>
        public double Volume { get; set; } = 1.0;

        /// <summary>Dashboard grid layout, persisted for the JSON dialog.</summary>
        public DashboardLayout DashboardLayout { get; set; }

        /// <summary>The selected layout id in the JSON dialog (empty = built-in default).</summary>
        public string DashboardViewId { get; set; } = "";

        /// <summary>Dashboard glare-reduction mode (plan Section 20.8): by default several dashboard
        /// actions require one confirming press, so a gaze-triggered press cannot fire them.</summary>
        public bool DashboardLowGlare { get; set; } = true;

        /// <summary>Version of DEFAULT dashboard views (DefaultsGeneratedFor): views committed at this
        /// version or later are edited deliberately, and upgrades do not overwrite them.</summary>
        public int DashboardViewVersion { get; set; } = 0;

        /// <summary>Dashboard split display: 'calculated' when on (default): this-lap-minus-reference,
        /// the relative delta the Appendix B.6.2 gates are written against. 'last sector' when off:
        /// the SimHub-faithful last-sector delta.</summary>
        public bool DashboardCalculatedSplits { get; set; } = true;

        /// <summary>Editable dashboard thresholds (plan F.4, Section 20.9): every gate, wireless latency
        /// and age threshold lives here rather than in a frozen profile copy, changed from colour keys.</summary>
        public DashboardGateConfiguration DashboardGates { get; set; } = new DashboardGateConfiguration();

        /// <summary>Output device for the brake beeps; "" = system default.</summary>
        public string OutputDeviceName { get; set; } = "";

        /// <summary>Run the v2 per-frame pipeline. Ignored when Phase-5 fields are missing.</summary>
        public bool EnableV2Pipeline { get; set; } = true;

        /// <summary>Capture recorder master switch (plan section 15). Off by default: capture costs power/disk.</summary>
        public bool CaptureEnabled { get; set; }

        /// <summary>Retention caps, output side only (plan section 15.4): 2 h / 2 GB mirror the dashboard labels.</summary>
        public int CaptureMaxSessionMinutes { get; set; } = 120;
        /// <summary>
        /// Megabytes, so the default 2048 is the 2 GB cap; the session cap above is in minutes,
        /// where 120 is the 2 h. The two caps use different units and change independently.
        /// </summary>
        public int CaptureMaxTotalMb { get; set; } = 2048;

        /// <summary>Minimum acceptable reconstructed Hz before long derivatives are gated (plan section 16.5).</summary>
        public double MinHzForDerivatives { get; set; } = 30;

        /// <summary>Gap grace: a numbered gap is filled at most this many frames, then tier-switch order applies
        /// (plan section 16.6).</summary>
        public int MaxPacketGapFrames { get; set; } = 60;

        /// <summary>Tier demotion hysteresis window (plan section 16.7/14.5): dead this long = Tier 3.</summary>
        public double TierDeadSeconds { get; set; } = 5;

        /// <summary>Body-slip valid only above this speed (plan section 14.5).</summary>
        public double BodySlipMinSpeedMps { get; set; } = 8;

        /// <summary>Lap snapshot sample interval: ~10 Hz, at or below the 20 m trace interval (plan section 14.4).</summary>
        public double SnapshotIntervalMs { get; set; } = 100;

        /// <summary>Stale distance is allowed up to this long while the game time / lap / current-lap-time pair
        /// keeps matching (plan section 16.2): coherent stale is proof of staleness, not evidence of a lap change.</summary>
        public int LapTimeResolveFrames { get; set; } = 60;

        /// <summary>Physics era profile key/name override (plan Sections 19.2, 35.2). Empty = auto from the
        /// build number; a known name forces that profile; an unknown name is reported as invalid and
        /// treated as null (fail closed on resolution).</summary>
        public string PhysicsEraOverride { get; set; } = "";

        /// <summary>Cleanliness (plan section 17.3): lateral limit at the apex phase and off-line
        /// combined-input share, for both reference eligibility and clean-lap-only metric certification.
        /// Distinct record-qualification gates live on DailyLapGate.</summary>
        public double CleanLapMaxLateralM { get; set; } = 15;
        /// <summary>
        /// A percentage share (10 = 10 %), unlike CleanLapMaxLateralM in metres. Both feed
        /// reference eligibility and clean-lap certification.
        /// </summary>
        public double CleanLapMaxOffLinePct { get; set; } = 10;

        /// <summary>Error/event threshold authority (plan section 17.1): these values are single-sourced as
        /// CoachSettings fields and nowhere else.</summary>
        public double LockupSlip { get; set; } = -0.10;
        /// <summary>
        /// Minimum duration in seconds (0.1 = 100 ms), paired with LockupSlip. The slip itself is
        /// signed and sits on the negative side.
        /// </summary>
        public double LockupMinSeconds { get; set; } = 0.1;
        /// <summary>
        /// Positive, the counterpart of LockupSlip's -0.10. These are two separate thresholds, so
        /// changing one does not move the other.
        /// </summary>
        public double WheelspinSlip { get; set; } = 0.10;
        /// <summary>
        /// Seconds; the same 0.1 s floor as the lockup duration.
        /// </summary>
        public double WheelspinMinSeconds { get; set; } = 0.1;
        /// <summary>
        /// A fraction, not an rpm value: against a 12,000 rpm maximum, 0.985 puts the threshold at
        /// 11,820 rpm. LongestStraightTargetRpmFraction (0.97) sits just below it.
        /// </summary>
        public double LimiterRpmFraction { get; set; } = 0.985;
        /// <summary>
        /// Seconds; 0.2 s is twice the lockup and wheelspin durations.
        /// </summary>
        public double LimiterMinSeconds { get; set; } = 0.2;

        /// <summary>References are per (track, car, surface) and versioned; off logs but discards the match and moves on.</summary>
        public bool PersistReferences { get; set; } = true;

        /// <summary>Arm on own-lap timing when both laps timed, not distance agreement (plan section 17.2):
        /// the own pointer round-trip guard still applies.</summary>
        public bool ArmOnOwnLapTiming { get; set; } = true;

        /// <summary>Outlier-lap exclusion (plan B.3.1): a lap enters the daily best (and the
        /// daily-best-drag reference-swap trigger) only if its raw lap time is at most this
        /// percentage of the player's previous eligible session best. Default 107; a per-player
        /// setting.</summary>
        public double OutlierLapPct { get; set; } = 107.0;

        /// <summary>Track-match validation applied to NAME promotions only. Validated coverage
        /// must reach this share of candidate-only off-map samples; promote only if opposing validated
        /// coverage <= (1 - margin) * winner's; the lap-length check catches gross length mismatches.</summary>
        public double TrackMatchMinCoverage { get; set; } = 0.6;
        /// <summary>
        /// A fraction, not a percent. With the winner's validated coverage at 0.8, the opposing
        /// candidate must be at most (1 - 0.25) * 0.8 = 0.6 for the promotion to go ahead.
        /// </summary>
        public double TrackMatchMinMargin { get; set; } = 0.25;
        /// <summary>
        /// A percentage, unlike the two fractions above: 4.0 on a 5000 m lap allows a 200 m length
        /// difference.
        /// </summary>
        public double TrackMatchLengthTolPct { get; set; } = 4.0;

        /// <summary>Composite reference gate (plan B.3.2): a daily-track composite replaces the
        /// session best as the gap reference only when built from at least this many laps. Below
        /// the gate the gap stays session-best.</summary>
        public int CompositeMinLaps { get; set; } = 3;

        /// <summary>Release-asset URL of the data-pack manifest (plan Section 20.10, B.5); empty
        /// disables the check.</summary>
        public string DataPackUpdateUrl { get; set; } =
            "https://github.com/Teldavia/SyvoNor/releases/latest/download/datapack-manifest.txt";

        /// <summary>Which reference the coach compares against.</summary>
        public ReferencePick ReferencePick { get; set; }

        // --- 3H.5 Voice And Earcon Countdowns --------------------------------------

        /// <summary>How much coaching the voice gives: Off, Key corrections, Medium, or All messages.
        /// The default coaching amount is Medium.</summary>
        public FeedbackVerbosity FeedbackVerbosity { get; set; } = FeedbackVerbosity.Medium;

        /// <summary>Earcons on or off.</summary>
        public bool EarconsEnabled { get; set; }

        // --- 3H.6 Spoken Feedback --------------------------------------------------

        /// <summary>Coach voice on or off: off speaks nothing while the brake beeps and reference
        /// tracking run unchanged.</summary>
        public bool SpeechEnabled { get; set; } = true;

        /// <summary>Speak the brake-point grades.</summary>
        public bool SpeakBrakeGrades { get; set; }

        /// <summary>Preferred installed-voice name; empty or missing falls back to the default voice.</summary>
        public string SpeechVoice { get; set; } = "";

        /// <summary>Speaking rate, -10..10: positive is faster, negative is slower, 0 is normal.</summary>
        public int SpeechRate { get; set; } = 1;

        /// <summary>Voice character (plan H.7/I.22 read): engineer (most complete phrasings,
        /// structured corrections, fuller session talk), calm (short advice), minimal (route and
        /// safety essentials) or silent-plus-earcons.</summary>
        public string VoicePersona { get; set; } = "engineer";

        /// <summary>Personality level (plan H.8): Balanced (every shipped cue), Concise or Minimal.</summary>
        public PersonalityLevel PersonalityLevel { get; set; } = PersonalityLevel.Balanced;

        /// <summary>Spoken-message language (plan H.17): "en" or "es"; resolution falls back to en.</summary>
        public string SpeechLocale { get; set; } = "en";

        /// <summary>Coach voice loudness 0..1, applied independently of the beep Volume.</summary>
        public double SpeechVolume { get; set; } = 1.0;

        /// <summary>Spoken messages closer together than this (ms) are dropped at enqueue.</summary>
        public double FeedbackMinGapMs { get; set; } = 4000;

        /// <summary>Seconds before release while still above the onset threshold are blacked out.</summary>
        public double BlackoutLeadSeconds { get; set; } = 1.0;

        /// <summary>Blacked-out samples are cleared at release and for this long after.</summary>
        public double BlackoutPostReleaseMs { get; set; } = 1500;

        /// <summary>Input-rate blackout: above this steering rate (rad/s) the per-sample gap reads are
        /// blacked out like the brake held-above window.</summary>
        public double BlackoutSteerRateRadS { get; set; } = 3.0;

        /// <summary>A spoken message older than this (ms) at its dequeue edge is dropped instead
        /// of queued (plan H.13.4/E.7.8: 20 s default), so a delayed results queue never surfaces
        /// long after what it described.</summary>
        public double MessageMaxAgeMs { get; set; } = 20000;

        /// <summary>Stationary max age (ms): while the track-rel distance has not advanced, result
        /// sentences are allowed this age instead of the driving-only cap (plan E.7.8).</summary>
        public double StationaryMessageMaxAgeMs { get; set; } = 900000;

        /// <summary>Standstill speaking mode (plan E.7.8): on talks during pit work; off disables
        /// automatic speaking while the car stands still.</summary>
        public bool SpeakWhenStationary { get; set; } = true;

        /// <summary>At most this many feedback sentences per completed lap (plan 3H.6 pacing).</summary>
        public int MaxMessagesPerLap { get; set; } = 3;

        /// <summary>Byte budget (MB) of the cached, pre-synthesized 16-bit mono PCM speech bank (plan H.4).</summary>
        public int SpeechCacheMb { get; set; } = 16;

        /// <summary>Insignificant-brake filter master switch: regression only.</summary>
        public bool BrakeSignificanceFilterEnabled { get; set; } = true;

        /// <summary>Long-only validity: off = legacy hold-interpolation.</summary>
        public bool LongOnlyEnabled { get; set; } = true;

        /// <summary>Approach-speed target shift: earlier bounded by both limits,
        /// later gain-capped.</summary>
        public bool ApproachShiftEnabled { get; set; } = true;
        /// <summary>
        /// In m/s, not km/h. Approach-speed differences inside this deadband leave the target
        /// unshifted.
        /// </summary>
        public double ApproachShiftDeadbandMps { get; set; } = 1.0;
        /// <summary>
        /// Both earlier limits apply, so the smaller one wins. At 50 m/s the 0.4 s limit gives 20 m
        /// and binds before 25 m; at 80 m/s it gives 32 m, so the 25 m cap binds.
        /// </summary>
        public double ApproachShiftMaxEarlierM { get; set; } = 25.0;
        public double ApproachShiftMaxEarlierSeconds { get; set; } = 0.4;
        /// <summary>
        /// On the later side this distance cap is the only bound; there is no time-based limit
        /// here.
        /// </summary>
        public double ApproachShiftMaxLaterM { get; set; } = 10.0;
        /// <summary>
        /// Gain on the later side, applied before the 10 m cap: a 30 m later shift at 0.5 becomes
        /// 15 m, then is held to 10 m.
        /// </summary>
        public double ApproachShiftLaterGain { get; set; } = 0.5;

        /// <summary>Brake-shift freeze window (seconds) after each phase-2 spoken callout; the
        /// base target path never freezes. Resets per session and per reference.</summary>
        public double BrakeShiftFreezeSeconds { get; set; } = 1.5;

        /// <summary>Predicted-zone density fit: deceleration window the brake profile is
        /// averaged over (m), and the gates (samples / sample-bins / R2).</summary>
        public double ZoneDecelWindowM { get; set; } = 25.0;
        /// <summary>
        /// One of three fit gates, together with DecelFitMinBins and DecelFitMinR2.
        /// </summary>
        public int DecelFitMinSamples { get; set; } = 300;
        /// <summary>
        /// Counts distinct sample bins, so 300 samples bunched into fewer than 4 bins still fail
        /// this gate.
        /// </summary>
        public int DecelFitMinBins { get; set; } = 4;
        /// <summary>
        /// R2 on its 0..1 scale: 0.8 rejects fits that explain less than 80 % of the variance.
        /// </summary>
        public double DecelFitMinR2 { get; set; } = 0.8;

        /// <summary>A speed drop (m/s) across a sub-onset event crossing this
        /// value starts a significant application.</summary>
        public double SignificantSpeedDropMps { get; set; } = 2.0;

        /// <summary>The peak driver brake level that is unconditionally
        /// significant.</summary>
        public double SignificantPeakBrakePct { get; set; } = 12.0;

        /// <summary>Minimum all-brake pressure hold (s) for an application to exist at all.</summary>
        public double BrakeApplicationMinSeconds { get; set; } = 0.1;

        /// <summary>Two otherwise-identical applications separated by no
        /// more than this distance without the all-brake sensor reaching its receded baseline merge.
        /// Without this, costless driver modulation splits one real application into successive shorter
        /// ones and can fabricate a three-occurrence pattern; metres, not samples, so splitting is
        /// independent of sample spacing and of loss.</summary>
        public double BrakeApplicationMergeM { get; set; } = 10.0;

        /// <summary>Zone window (m) for the corrected trace's own brake zones
        /// (plan section 8.10 zone-occurrence accounting).</summary>
        public double BrakeZoneWindowM { get; set; } = 250.0;

        /// <summary>The normalized brake value rises from 0 to 1 linearly over this many seconds of
        /// pressure (Section 41.3).</summary>
        public double OnsetRampSeconds { get; set; } = 0.3;

        /// <summary>An on-band gap inside an application shorter than this (s) is timing drift, not an
        /// inter-pulse release, and is bridged (plan Section 41.3).</summary>
        public double LongOnlyGapSeconds { get; set; } = 1.5;

        /// <summary>Progressive target (8.11 runtime): fire the next layer-four step only when the
        /// measured pressure shortfall clears the step, it has not already fired, and its
        /// backed-off reach puts the cue ahead of now.</summary>
        public bool ProgressiveTargetEnabled { get; set; } = true;
        /// <summary>
        /// Metres per layer-four step. Each step fires at most once, and only when the measured
        /// shortfall clears it.
        /// </summary>
        public double ProgressiveStepM { get; set; } = 3.0;
        /// <summary>
        /// In milliseconds, unlike the step and backoff, which are in metres.
        /// </summary>
        public double ProgressiveMinLossMs { get; set; } = 100.0;
        /// <summary>
        /// Metres the cue is backed off when checking that it still lands ahead of now. A step
        /// whose backed-off reach is already behind does not fire.
        /// </summary>
        public double ProgressiveBackoffM { get; set; } = 2.0;

        // --- 4.2.5 Session-local grade scale ---------------------------------------

        /// <summary>Session-local grade scale (plan 7.7): a first brake point within
        /// this distance (m) of the target is Good.</summary>
        public double BrakeGradeGoodM { get; set; } = 5;

        /// <summary>Within this distance (m) of the target is Late or Early; beyond it is
        /// Far; no brake point is Missed (plan 7.7).</summary>
        public double BrakeGradeFarM { get; set; } = 15;

        /// <summary>Farther than this (short of a clean candidate) is not a usable
        /// brake point (plan 7.7).</summary>
        public double BrakeGradeMissM { get; set; } = 60;

        // --- 4.3.1 Trial pool and automated tests ----------------------------------

        /// <summary>How many one-press calibration trials the test pools into the estimate.</summary>
        public int CalibrationTrials { get; set; } = 5;

        // --- 4.3.2 Per-rig input-path lead --------------------------------

        /// <summary>Per-rig-config apparent-lead subtraction (ms), "configA:123,configQ:88",
        /// subtracted from the raw input lead before the essential beeps fire. Empty = 0 everywhere.</summary>
        public string DeviceLeadsCsv { get; set; } = "";

        // --- 4.5.1 Daily Reference -------------------------------------------------

        /// <summary>Forwarder target port on 127.0.0.1 (plan 3.2); changing this port requires
        /// re-authoring the forwarding script's PORT constant.</summary>
        public int UdpForwardPort { get; set; } = 33745;

        // --- 4.5.3 Adaptive Braking ------------------------------------------------

        /// <summary>Where replay captures come from.</summary>
        public ReplayCaptureSource ReplayCaptureSource { get; set; }

        /// <summary>3.8 replay salvage: residual tolerance (ms) within which a true pair's constant
        /// residual is accepted.</summary>
        public double ReplaySalvageToleranceMs { get; set; } = 500;

        /// <summary>3.8 replay salvage: proportional residual tolerance (%) against the index.</summary>
        public double ReplaySalvageTolerancePct { get; set; } = 0.5;

        /// <summary>3.11 replay recognition: longitudinal deceleration onset (m/s2) that anchors a
        /// distance brake candidate.</summary>
        public double ReplayDecelOnsetMps2 { get; set; } = 4.0;
        /// <summary>3.11 replay recognition: per-phase braking mark sustain before an application qualifies.</summary>
        public double ReplayDecelMinSeconds { get; set; } = 0.15;

        /// <summary>3.13 replay interpretation: use the calibrated pairwise offset; unavailable values
        /// fall back to symmetric narrowing.</summary>
        public bool ReplayUseCalibratedOffset { get; set; } = true;

        /// <summary>3.16 replay geometry: a point cloud jumping further than this (m) between
        /// publications keeps the previous comparable snapshot.</summary>
        public double ReplayMaxJumpM { get; set; } = 5.0;

        // --- 4.5.4 Corner Detection ------------------------------------------------

        /// <summary>Corner coaching master switch (plan H.6).</summary>
        public bool CornerCoachingEnabled { get; set; } = true;

        /// <summary>Hysteresis enter / stay curvature (k): turn direction is the trace heading
        /// change itself, so this is a pure geometry threshold, not vehicle lateral
        /// acceleration (corner-turn-proposal section 1.2).</summary>
        public double CornerEnterCurvature { get; set; } = 0.003;
        /// <summary>
        /// Must stay below CornerEnterCurvature. A corner opens at 0.003 and holds until curvature
        /// falls under 0.0022; the gap between the two keeps a curve hovering near one value from
        /// toggling.
        /// </summary>
        public double CornerStayCurvature { get; set; } = 0.0022;

        /// <summary>Corner end gap: curvature below stay for this distance closes the corner.
        /// Corner merge gap: a successor within this distance connects to the same corner.
        /// Minimum turn for a corner, and the turn Kink corners need.</summary>
        public double CornerEndGapM { get; set; } = 40.0;
        /// <summary>
        /// A successor within 90 m still joins the same corner, even though 40 m below the stay
        /// curvature closes it.
        /// </summary>
        public double CornerMergeGapM { get; set; } = 90.0;
        /// <summary>
        /// Degrees of turn.
        /// </summary>
        public double CornerMinTurnDeg { get; set; } = 25.0;
        /// <summary>
        /// Degrees, lower than CornerMinTurnDeg's 25.
        /// </summary>
        public double CornerKinkMinDeg { get; set; } = 12.0;

        /// <summary>Earliest segment loss must exceed this to arm corner messages.</summary>
        public double CornerMinLossMs { get; set; } = 150;

        /// <summary>Minimum speed difference (km/h) for a corner segment to arm a message.</summary>
        public double CornerSpeedDeltaMinKmh { get; set; } = 2;

        /// <summary>Consistency gate: a corner enters the reference only after this many
        /// consecutive clean laps saw it at the same ordinal.</summary>
        public int CornerLapsToConfirm { get; set; } = 3;

        /// <summary>At most this many corner messages per completed lap (plan 8.9 pacing).</summary>
        public int CornerMaxMessagesPerLap { get; set; } = 2;

        /// <summary>Corner references persist in the reference file per (track, car, surface).</summary>
        public bool CornerReferencesEnabled { get; set; } = true;

        /// <summary>Plan section 3.12: whether corner bests are also taken from
        /// unclean laps.</summary>
        public bool CornerBestsFromUncleanLaps { get; set; } = true;

        // --- Post-pass throttle coaching (plan 10.5) -------------------------------

        /// <summary>Throttle coaching master switch (plan 10.5).</summary>
        public bool ThrottleCoachingEnabled { get; set; } = true;

        /// <summary>Pickup edge: throttle rises through this and stays above for 0.15 s.</summary>
        public double ThrottlePickupPct { get; set; } = 20;

        /// <summary>Full-throttle hold required before committing message 8/9 midpoint metrics,
        /// and the driven-vs-ideal bar (screenshots: Driven 98 % / Ideal 99 %).</summary>
        public double FullThrottlePct { get; set; } = 98;
        /// <summary>
        /// Seconds the throttle must stay at or above FullThrottlePct (98 %) before the midpoint
        /// metrics commit. A brief touch of 98 % does not count.
        /// </summary>
        public double FullThrottleHoldSeconds { get; set; } = 0.3;

        /// <summary>Message 10 gate: the abort must drop throttle by at least this much from
        /// its pre-abort high while below the pickup edge.</summary>
        public double ThrottleLiftDropPct { get; set; } = 15;

        /// <summary>Noise floor for all throttle deltas: at or below this gap the metric cannot
        /// be compared or quantified, and cues go mute (plan section 9).</summary>
        public double ThrottleMinDeltaM { get; set; } = 10;

        /// <summary>A trailing-up pause at least this long is "more than a moment" and gets
        /// named in message 8's cut end.</summary>
        public double ThrottleHesitationSeconds { get; set; } = 0.5;

        // --- Brake-release technique shape (plan 10.4) -----------------------------

        /// <summary>Release technique critique (plan 10.4) master switch.</summary>
        public bool BrakeTechniqueEnabled { get; set; } = true;

        /// <summary>Pooled-profile association (plan 10.4): release grids from sessions at
        /// or below this lap count contribute nothing, and a bucket's technique-general
        /// verdict needs BOTH pool sides to clear this floor.</summary>
        public int BrakeTechniqueMinLaps { get; set; } = 3;

        /// <summary>Driven-vs-reference trail delta (m, at every metric): strictly longer than
        /// this is a trailed-too-long finding, strictly shorter an abrupt-release finding.
        /// The same 10 m noise floor as corner losses and throttle deltas (plan 9).</summary>
        public double TrailMinDeltaM { get; set; } = 10;

        // --- Per-corner setup advisor (plan 35.9) ------------

        /// <summary>Setup advisor master switch.</summary>
        public bool SetupAdvisorEnabled { get; set; } = true;

        /// <summary>Setup rules the advisor works under.</summary>
        public SetupRegulation SetupRegulation { get; set; }

        /// <summary>Driver assists in use: countersteer, ABS and ASM.</summary>
        public AssistLevel AssistCountersteer { get; set; }
        /// <summary>
        /// These have no initializers, so until configured they take their enum's zero value, as
        /// SetupRegulation above does.
        /// </summary>
        public AbsSetting AssistAbs { get; set; }
        public AssistToggle AssistAsm { get; set; }

        /// <summary>Advisor evidence floor: the crossing must be confirmed over at
        /// least this many laps, clean laps in a pooled profile; unclean laps
        /// materialize blocked, below the floor insufficient.</summary>
        public int SetupMinLaps { get; set; } = 3;

        /// <summary>Crossing confidence: signed mean T must reach this many lap-to-lap
        /// standard errors.</summary>
        public double SetupMinConfidenceT { get; set; } = 2.0;

        /// <summary>Below this confirmed-covered corner count per direction/class
        /// signal, or without both low and high cells, the primary case declines
        /// single_speed_ambiguity_suppressed (B7 speed-band boundary).</summary>
        public int SetupMinCornersPerClass { get; set; } = 3;

        /// <summary>Distinct advice items an evaluation may carry.</summary>
        public int SetupMaxAdvice { get; set; } = 3;

        // --- Asymmetric-weight regression (plan 35.12, B.6) --------------

        /// <summary>Number of clean laps before a change that qualify it as a
        /// documented A/B trial (preflight finding C).</summary>
        public int SetupVerifyLaps { get; set; } = 3;

        // --- Plan 8.9 comparative coaching inputs ------------------------------------

        /// <summary>Minimum excess in degrees above which entry understeer is confirmed
        /// (plan 8.9 rule 3).</summary>
        public double UndersteerExcessDeg { get; set; } = 1.0;

        /// <summary>Oversteer threshold for the entry-excess comparison (plan 8.9 rule 4).</summary>
        public double OversteerExcessDeg { get; set; } = 1.0;

        /// <summary>Plan J.6 tail classification: |yawRate| above this rate (deg/s) on the
        /// post-rotation approach before any correction = already_snap_oversteer, excluded.</summary>
        public double SnapOversteerRateDegS { get; set; } = 8.0;

        /// <summary>Plan J.6 rear-slip definition: corner-radius-conditioned high percentile.</summary>
        public double RearSlipPercentile { get; set; } = 95.0;

        /// <summary>Plan J.8 thresholds: rear-vs-front mean slip (deg) and yaw RMS during braking
        /// events for braking instability.</summary>
        public double BrakingInstabilitySlipDeg { get; set; } = 1.5;
        /// <summary>
        /// Read alongside BrakingInstabilitySlipDeg (1.5 degrees) for the same braking events. This
        /// value carries no unit in its name.
        /// </summary>
        public double BrakingInstabilityYawRms { get; set; } = 0.05;

        // --- Curve modeling (plan section 12) ------------------------

        /// <summary>Discrete brake-off anchor: throttle drop at least this percent (below the
        /// lap's mean entry throttle) qualifies as the driver's lift (section 12.9).</summary>
        public double LiftOffDropPct { get; set; } = 30.0;

        /// <summary>Search window (s) after a brake application for the continuous detectors;
        /// each detector's first candidate inside its window wins.</summary>
        public double LiftOffWindowSeconds { get; set; } = 0.6;

        /// <summary>Power oversteer (section 12.9): rear slip above this with negative longitudinal
        /// acceleration while the round-track distance advances within the lift window.</summary>
        public double PowerOversteerSlip { get; set; } = 0.10;

        // --- Gearing and aero (plan section 12.10) -------------------

        /// <summary>Gearing and aero advisor switches (plan section 12.10).</summary>
        public bool GearingAdvisorEnabled { get; set; } = true;
        /// <summary>
        /// Independent of GearingAdvisorEnabled, so either advisor can run alone.
        /// </summary>
        public bool AeroAdvisorEnabled { get; set; } = true;

        /// <summary>Longest-straight rev status (plan 12.10): "hitting the limiter" at or above the
        /// limiter threshold, "below target" when peak RPM is under this fraction of
        /// EngineMaxRpm (97 %).</summary>
        public double LongestStraightTargetRpmFraction { get; set; } = 0.97;

        /// <summary>Low RPM / power ratio threshold as a fraction of max RPM and peak driven speed.</summary>
        public double LowRevPowerFraction { get; set; } = 0.8;

        /// <summary>RPM drop needed to predict gear hunting / unstable drive (fraction of max RPM).</summary>
        public double RevDropPowerFraction { get; set; } = 0.9;

        /// <summary>Upshift-before-braking window: a new gear up to this many seconds before brake application (plan 12.10).</summary>
        public double UpshiftBeforeBrakingSeconds { get; set; } = 1.0;

        /// <summary>High-speed grip margin: event gripMarginFraction above this fraction of peak
        /// longitudinal acceleration advises more wing (plan 12.10).</summary>
        public double AeroGripMarginFraction { get; set; } = 0.9;

        /// <summary>Minimum share of lap time spent at high speed before the aero advisor speaks (plan 12.10).</summary>
        public double AeroHighSpeedTimeShare { get; set; } = 0.25;

        // --- Adaptive braking (plan 14, B.1) -----------------------------------

        /// <summary>Adaptive braking mode (plan H.7/H.17.b): Observe (events only, the default),
        /// Confirm (manual candidate acceptance), and Automatic (in-session).</summary>
        public AdaptiveBrakingMode AdaptiveBrakingMode { get; set; } = AdaptiveBrakingMode.Observe;

        /// <summary>Owner annotation surfaced with the adaptive context; empty = unset.</summary>
        public string AdaptiveContextTag { get; set; } = "";
        /// <summary>
        /// Adaptive tuning values. Units are in the names (metres, milliseconds, km/h), unlike the
        /// m/s thresholds elsewhere in this class.
        /// </summary>
        public int AdaptiveMinPasses { get; set; } = 3;
        /// <summary>
        /// With a 2 m step and the 10 m offset cap, an offset reaches its limit after five steps.
        /// </summary>
        public double AdaptiveStepM { get; set; } = 2.0;
        public double AdaptiveMaxOffsetM { get; set; } = 10.0;
        /// <summary>
        /// Milliseconds of gain, not metres.
        /// </summary>
        public double AdaptiveMinGainMs { get; set; } = 30.0;
        public double AdaptiveOnsetBandM { get; set; } = 3.0;
        /// <summary>
        /// In km/h: 5 km/h is about 1.39 m/s, so comparing it with an m/s value needs a conversion.
        /// </summary>
        public double AdaptiveEntrySpeedBandKmh { get; set; } = 5.0;
        public double AdaptiveExitToleranceKmh { get; set; } = 0.5;
        /// <summary>
        /// At the defaults this is twice AdaptiveMinPasses (6 against 3).
        /// </summary>
        public int AdaptiveMaxTestPasses { get; set; } = 6;

        // --- Invasive coaching journal (plan 15) ---

        /// <summary>Journal recording, with its retention caps in days and MB.</summary>
        public bool JournalEnabled { get; set; } = true;
        /// <summary>
        /// Two independent caps: the journal is held to 365 days and to 250 MB.
        /// </summary>
        public int JournalMaxAgeDays { get; set; } = 365;
        public int JournalMaxSizeMb { get; set; } = 250;

        /// <summary>Cue-event markers (plan 23.6): record a marker around a keypress. Master switch.</summary>
        public bool CueMarkerEnabled { get; set; } = true;

        /// <summary>Keep a rolling buffer for cue-event markers.</summary>
        public bool CueMarkerBufferEnabled { get; set; }

        /// <summary>Marker pre-roll for a timed press: this many seconds before the keypress.</summary>
        public int CueMarkerPreSeconds { get; set; } = 15;

        /// <summary>Marker post-roll after the keypress, clipped to the file end.</summary>
        public int CueMarkerPostSeconds { get; set; } = 10;

        /// <summary>Cap on markers written per run.</summary>
        public int CueMarkerMaxEvents { get; set; } = 20;

        /// <summary>Total cap on the dedicated marker files' bytes (plan 15.4 scale).</summary>
        public int CueMarkerMaxTotalMb { get; set; } = 250;

        /// <summary>Acknowledgement sound on success.</summary>
        public bool CueMarkerAckSound { get; set; } = true;

        // --- 3H second sweep ---

        /// <summary>Audio scheduler's hardware output lead (ms) at arm time: beep1 is armed this far
        /// early (H.5 offset correction).</summary>
        public double AudioLeadMs { get; set; }

        /// <summary>Diagnostics mode (plan H.3 evidence gathering): every phase-2 delay, arm and
        /// cue record lands in the SimHub console for field-log comparison.</summary>
        public bool DiagnosticsMode { get; set; }
    }
}
