/*
 * Turns each completed lap into gearing feedback. OnLapCompleted checks the session and the car,
 * learns the gear table, rev limiter and power curve from the trace, measures the longest
 * straight, runs the symptom detectors and publishes a GearingAeroStatus on the status board.
 * Learning is kept per car: LoadCar restores it from the profile store when the car changes, and
 * Finish saves it when the lap taught something. A change in the telemetry gear-ratio hash
 * restarts the gear table, limiter and symptom history, and can mark an open gearing advice as
 * applied in the setup journal. OnSessionReset only sets interlocked values, and the reset takes
 * effect at the next lap. Symptoms go both into a per-track history and into the lap's shared
 * SymptomSet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Gearing and aero advice.  After a clean lap it learns the gear table, the rev limiter
    /// and the power curve, persists them per car, and records gearing symptoms for the setup
    /// advisor.  Race laps are ignored for learning the power curve and for advice.  It
    /// changes nothing in the game.
    /// </summary>
    public sealed class GearingAnalyzer : CoachAnalyzer
    {
        // --- straight-end measurement ----------------------------------------------------

        /// <summary>Acceleration below this counts as no longer accelerating: 0.3 m/s².</summary>
        public const double TerminalAccelMps2 = 0.3;

        /// <summary>Time without acceleration before the end of the straight that counts as
        /// terminal speed: 1 s.</summary>
        public const double TerminalSeconds = 1.0;

        /// <summary>Terminal speed below this fraction of the limiter rpm means top gear is too long.</summary>
        public const double TopGearRpmFraction = 0.95;

        // --- corner-exit checks ------------------------------------------------------------

        /// <summary>Throttle above this counts as full throttle on corner exit: &gt; 90 %.</summary>
        public const double ExitThrottlePct = 90.0;

        /// <summary>Driven-wheel slip counts as traction loss when its magnitude reaches 5 %.</summary>
        public const double ExitMaxSlip = 0.05;

        /// <summary>A below-power run on corner exit longer than this is reported.</summary>
        public const double ExitLowRevSeconds = 0.7;

        /// <summary>The lower gear counts as usable when its rpm at the apex speed stays below
        /// this fraction of the limiter.</summary>
        public const double LowerGearRpmFraction = 0.95;

        /// <summary>An upshift counts as made at the limiter from this fraction of the limiter rpm.</summary>
        public const double ShiftNearLimiterFraction = 0.95;

        /// <summary>Distance past the corner exit that is checked for low revs.</summary>
        public const double ExitWindowM = 100.0;

        /// <summary>Throttle needed before an upshift for the rev-drop check.</summary>
        private const double UpshiftThrottlePct = 90.0;
        /// <summary>
        /// Number of samples searched before an upshift for the peak rpm and throttle in the source
        /// gear (DetectRevDrop).
        /// </summary>
        private const int ShiftLookBack = 6;
        /// <summary>
        /// Number of samples searched after an upshift for the first engaged sample in the new
        /// gear; a shift with no such sample in this range is not counted.
        /// </summary>
        private const int ShiftLookAhead = 30;

        /// <summary>
        /// Appended to every advice message and to the top-gear evidence text.
        /// </summary>
        private const string PpNote = "Gear ratios are reported not to change PP; check the PP in "
                                      + "Car Settings where a PP limit applies.";

        /// <summary>
        /// Thresholds, limiter fractions, brake-onset parameters and the advisor switch all come
        /// from these settings, which are read on every lap.
        /// </summary>
        private readonly CoachSettings _settings;
        private readonly SetupAdvisor _advisor;
        /// <summary>
        /// Set at attach time and replaced by a lap context's board when one is given. While it is
        /// null, nothing is published and NextStatus starts from an empty status.
        /// </summary>
        private StatusBoard _board;
        /// <summary>
        /// The car that the learned gear, limiter and curve state belongs to. It is null until the
        /// first lap, so the first lap always goes through LoadCar.
        /// </summary>
        private CarIdentity _car;
        /// <summary>
        /// Set to null by a session reset, so the lap after a reset never counts as the same car
        /// and track.
        /// </summary>
        private TrackKey _track;
        // A session reset is consumed at the next lap; both the flag and the session stamp
        // are interlocked because they are touched from different threads.
        private int _resetRequested;
        /// <summary>
        /// Zero until the first reset, so until then no lap with a positive timestamp counts as
        /// old.
        /// </summary>
        private long _sessionStartedUtcTicks;
        private readonly GearTable _gears = new GearTable();
        private readonly PowerCurve _engine = new PowerCurve();
        /// <summary>
        /// The symptom history is cleared on a track change, a transmission change, a car change
        /// and a session reset.
        /// </summary>
        private readonly GaSymptomHistory _history = new GaSymptomHistory();
        private CoachLog _log = CoachLog.Null;
        private string _storedHash = ""; // gear.lastRatiosHash — the hash the learning is consistent with

        public GearingAnalyzer(CoachSettings settings, SetupAdvisor advisor)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // the advisor is optional; the status is still built without it
            _advisor = advisor;
        }

        /// <summary>
        /// Only the two listed channels are required. OnLapCompleted checks that both are live
        /// before it learns anything.
        /// </summary>
        public override string Name => "GearingAnalyzer";
        public override int Order => 450;
        public override TelemetryChannels RequiredChannels => TelemetryChannels.Rpm | TelemetryChannels.Gear;

        /// <summary>The learned gear table (exposed for diagnostics and tests).</summary>
        public GearTable Gears => _gears;

        /// <summary>The learned power curve and rev limiter (exposed for diagnostics and tests).</summary>
        public PowerCurve Engine => _engine;

        /// <summary>
        /// Takes the board and log at attach time. A null log keeps CoachLog.Null, and each lap
        /// context can replace both later.
        /// </summary>
        public override void OnAttached(CoachServices services)
        {
            if (services == null)
            {
                return;
            }
            _board = services.Board;
            if (services.Log != null)
            {
                _log = services.Log;
            }
        }

        /// <summary>
        /// Only stamps the session start and raises the flag; ConsumeSessionReset does the clearing
        /// at the next lap. The stamp is written before the flag is raised.
        /// </summary>
        public override void OnSessionReset()
        {
            Interlocked.Exchange(ref _sessionStartedUtcTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _resetRequested, 1);
        }

        // A lap recorded before the last session reset belongs to the old session and is ignored.
        private bool IsOldSession(LapRecord lap)
        {
            // Compares UTC ticks, and a lap stamped exactly at the reset tick counts as old. A
            // null lap is never old.
            return lap != null && lap.RecordedUtc.ToUniversalTime().Ticks <=
                Interlocked.Read(ref _sessionStartedUtcTicks);
        }

        // A reset requested by OnSessionReset is consumed here, at the next lap.
        private void ConsumeSessionReset()
        {
            // Exchange reads and clears the flag in one step, so several resets raised before a
            // lap are consumed once.
            if (Interlocked.Exchange(ref _resetRequested, 0) == 0)
            {
                return;
            }
            // The limiter is engine knowledge and is kept across the reset.
            double kept = _engine.LimiterRpm;
            // The rpm is read before ResetLimiter, so RestoreLimiter can put the same value back
            // afterwards.
            _engine.ResetLimiter();
            _engine.RestoreLimiter(kept);
            _engine.MarkTransmissionChange();
            _history.Clear();
            // With the track cleared, the next lap's sameCarAndTrack is false, so a ratio change
            // seen on that lap confirms no advice.
            _track = null;
            // Publishes an empty status so the board stops showing the previous session's values.
            _board?.Publish(new GearingAeroStatus());
        }

        /// <summary>
        /// Drops unusable or pre-reset laps, applies a pending reset and switches car and track
        /// state, then checks the ratio hash. Without rpm and gear telemetry, or on an unclean lap,
        /// it publishes only the ratio table. Otherwise it learns, measures and detects, and Finish
        /// saves and publishes.
        /// </summary>
        public override void OnLapCompleted(LapContext ctx)
        {
            if (ctx == null || ctx.Lap == null || ctx.Lap.Trace == null)
            {
                return;
            }
            if (IsOldSession(ctx.Lap))
            {
                return;
            }
            if (ctx.Board != null)
            {
                _board = ctx.Board;
            }
            if (ctx.Log != null)
            {
                _log = ctx.Log;
            }
            // Consumed after the old-session check, so a stale lap never clears state. It also
            // runs before the car and track comparisons, which rely on the _track it clears.
            ConsumeSessionReset();

            var lap = ctx.Lap;
            var trace = lap.Trace;
            var car = lap.Car ?? CarIdentity.Unknown;
            var track = lap.Track ?? TrackKey.Unknown;
            // Computed before LoadCar and the track update change _car and _track, so it says
            // whether this lap continues the previous lap's car and track.
            bool sameCarAndTrack = car.Equals(_car) && track.Equals(_track);
            // LoadCar replaces _storedHash with the hash saved for this car, so the check below
            // compares against that car's stored gearing and not the previous car's.
            if (!car.Equals(_car))
            {
                LoadCar(ctx.Profiles, car);
            }
            if (!track.Equals(_track))
            {
                // Symptom history restarts per track.
                _history.Clear();
                _track = track;
            }

            bool dirty = false; // lap evidence to persist with the car record
            // An empty hash never counts as a change. With an empty stored hash, for example a car
            // seen for the first time, the new hash is adopted without restarting anything. Only a
            // switch from one known hash to another restarts learning.
            string hash = GearTable.RatioHash(trace.GearRatios, trace.CalculatedMaxSpeedKmh);
            if (hash.Length > 0 && hash != _storedHash)
            {
                if (_storedHash.Length > 0)
                {
                    OnTransmissionChanged(ctx, lap, sameCarAndTrack);
                }
                _storedHash = hash;
                // The new hash must be saved even when the lap teaches nothing else.
                dirty = true;
            }

            // Starts from a copy of the published status, so fields this lap does not set keep
            // their last values.
            var status = NextStatus();
            status.LapNumber = lap.LapNumber;
            // The telemetry ratios are set on every path, including both early returns, so the
            // ratio table stays current.
            _gears.SetTelemetryRatios(trace.GearRatios);

            if ((ctx.LiveChannels & RequiredChannels) != RequiredChannels || trace.Rpm == null || trace.Gear == null)
            {
                // No rpm/gear telemetry: the gear table, limiter and power curve stay empty;
                // the telemetry ratios still fill the gear-ratio table.
                _gears.Recompute();
                FillTable(status, trace);
                status.StatusText = "Needs engine rpm and gear telemetry";
                Finish(ctx, car, dirty, status);
                return;
            }
            if (!lap.IsClean)
            {
                // A lap that did not count is not learned from.
                _gears.Recompute();
                FillTable(status, trace);
                status.StatusText = "Waiting for a clean lap (the last lap did not count)";
                Finish(ctx, car, dirty, status);
                return;
            }

            // Without kinematics the cast yields the DrivenAxle value whose underlying number is
            // 0.
            var axle = (DrivenAxle)(ctx.Kinematics == null ? 0 : (int)ctx.Kinematics.DrivenAxle);
            bool raceLap = trace.LapsInRace > 0; // slipstream can boost top speed

            // The gear table learns first, then the limiter. A moved limiter discards the power
            // curve before the curve learns from this lap, so old and new engine data are not
            // mixed.
            _gears.Learn(trace, axle);
            _gears.Recompute();
            if (_engine.LearnLimiter(trace, _settings))
            {
                _engine.ResetCurve();
                _log.Info("GearingAero: the rev limiter moved (ECU change?); relearning the power curve");
            }
            // The power curve needs derivatives and is never learned on race laps, matching the
            // slipstream reason above.
            if (ctx.DerivativesAllowed && !raceLap)
            {
                _engine.Learn(trace, _settings, axle);
                _engine.Rebuild();
            }
            // Every clean lap that has rpm and gear telemetry marks the car record for saving.
            dirty = true;

            // Without derivatives, accel is null and EvaluateStraight returns null, so the
            // terminal-speed and top-gear tests are skipped for this lap.
            float[] accel = ctx.DerivativesAllowed ? GaDynamics.GradeCorrectedAcceleration(trace) : null;
            var straight = GaLap.LongestStraight(trace);
            double topSpeed = GaLap.TopSpeedMs(trace);
            // NaN when there is neither a learned limiter nor a shift-light rpm. The straight
            // evaluation and the exit checks then produce nothing.
            double limiterBound = LimiterBound(trace);
            var st = EvaluateStraight(trace, straight, accel, limiterBound);

            var summary = new GaLapSummary
            {
                LongestStraightM = straight == null ? double.NaN : straight.LengthM,
                TerminalSpeedReached = st == null ? (bool?)null : st.Terminal,
                TopSpeedKmh = topSpeed * 3.6,
                HighSpeedShare = GaLap.HighSpeedShare(trace, topSpeed),
                TopGear = _gears.TopGear,
            };
            if (ctx.Results != null)
            {
                // The summary is shared with other analyzers through the lap's result bag.
                ctx.Results.Set(summary);
            }

            FillMeasurements(status, ctx, trace, summary, straight, st, limiterBound);

            // Measurements are filled in for race laps and with advice off as well; only detection
            // is skipped.
            if (raceLap)
            {
                status.StatusText = "Race laps are ignored for gearing and aero advice (slipstream)";
            }
            else if (!_settings.GearingAdvisorEnabled)
            {
                status.StatusText = "Gearing advice is off";
            }
            else
            {
                status.StatusText = Detect(ctx, trace, straight, st, limiterBound, axle);
            }
            Finish(ctx, car, dirty, status);
        }

        // --- setup-journal confirmation ---------------------------------------------------

        /// <summary>
        /// The gear ratios changed: the gear table, the rev limiter and the symptom history
        /// restart, and on the same car and track an open gearing advice is confirmed as applied.
        /// </summary>
        private void OnTransmissionChanged(LapContext ctx, LapRecord lap, bool sameCarAndTrack)
        {
            // Unlike a session reset, the limiter rpm is not restored here, so it is learned again
            // from the following laps.
            _gears.Reset();
            _engine.ResetLimiter();
            _engine.MarkTransmissionChange();
            _history.Clear();
            _log.Info("GearingAero: transmission settings changed (gear-ratio hash); " +
                      "relearning the gear table and the limiter");
            // Only on the same car and track does a new hash mean the driver changed the ratios
            // during the session. A car or track switch loads a different stored hash and is only
            // logged.
            if (sameCarAndTrack)
            {
                ConfirmGearingAdvice(ctx, lap);
            }
            else
            {
                _log.Info("GearingAero: first lap of this car or track in the session; " +
                          "the stored gearing differs, nothing is confirmed");
            }
        }

        /// <summary>
        /// Marks the first proposed advice about top speed, final gear or an individual gear as
        /// applied. At most one advice is confirmed per ratio change, and only when a journal is
        /// available and no other change is pending.
        /// </summary>
        private void ConfirmGearingAdvice(LapContext ctx, LapRecord lap)
        {
            if (IsOldSession(lap))
            {
                return; // recorded before the session reset - see IsOldSession
            }
            if (_advisor == null)
            {
                return;
            }
            SetupAdvice[] current = _advisor.Current;
            if (current == null)
            {
                return;
            }
            SetupAdvice target = null;
            foreach (SetupAdvice advice in current)
            {
                // Advice already applied, rejected or otherwise not in the Proposed state is never
                // picked.
                if (advice == null || advice.Rule == null || advice.Status != AdviceStatus.Proposed)
                {
                    continue;
                }
                SetupSetting setting = advice.Rule.Setting;
                if (setting == SetupSetting.TopSpeedAuto || setting == SetupSetting.FinalGear ||
                    setting == SetupSetting.IndividualGear)
                {
                    target = advice;
                    break;
                }
            }
            if (target == null)
            {
                return;
            }
            // Prefers the journal held in the persistent bag. One is loaded from the store only
            // when the bag has none.
            SetupJournal journal = ctx.Persistent == null ? null : ctx.Persistent.Get<SetupJournal>();
            if (journal == null && ctx.Store != null)
            {
                journal = SetupJournal.Load(ctx.Store, lap.Track ?? TrackKey.Unknown,
                                            lap.Car ?? CarIdentity.Unknown);
            }
            if (journal == null)
            {
                // No journal to record the confirmation in.
                return;
            }
            if (journal.Pending != null)
            {
                // Another change is still being verified; confirming now would overwrite it.
                _log.Info("GearingAero: the gearing changed while another setup change is being " +
                          "verified; not confirmed automatically");
                return;
            }
            // The change was made before the lap started.
            DateTime at = lap.RecordedUtc.AddSeconds(-lap.Trace.DurationS);
            // Example: with a 90 s trace, the change is dated 90 s before the lap was recorded.
            _advisor.MarkApplied(target.Id, at, journal);
            _log.Info("GearingAero: " + target.Rule.RuleId + " confirmed automatically by the " +
                      "transmission change");
        }

        /// <summary>Republishes the gearing and aero advice in the status without a new lap.</summary>
        public void RefreshAdviceStatus()
        {
            if (Volatile.Read(ref _resetRequested) != 0)
            {
                return; // the pending lap consumes the reset first; republishing it would undo it
            }
            // The field is read once into a local, so the whole method works with one board.
            StatusBoard board = _board;
            if (board == null)
            {
                return;
            }
            GearingAeroStatus prior = board.Get<GearingAeroStatus>();
            // Only the two advice fields change. Every measurement in the copied status is
            // republished as it was.
            GearingAeroStatus next = prior == null ? new GearingAeroStatus() : prior.Copy();
            SetupAdvice[] current = _advisor == null ? null : _advisor.Current;
            next.GearingAdvice = GearingAeroStatus.TopAdvice(current, false);
            next.AeroAdvice = GearingAeroStatus.TopAdvice(current, true);
            board.Publish(next);
        }

        // --- detection -------------------------------------------------------------------

        /// <summary>
        /// Checks the lap for the gearing symptoms — rev limiter on the longest straight, top
        /// gear too long, corner exits in too long a gear or between gears, upshifts just before
        /// braking and too large a rev drop after upshifts — records them in the symptom history
        /// and returns the status text.
        /// </summary>
        private string Detect(LapContext ctx, LapTrace trace, GaStraightRun straight, GaStraightResult st,
                              double limiterBound, DrivenAxle axle)
        {
            // Uses the shared SymptomSet from the result bag, creating and storing one if it is
            // absent. Without a bag, a set is created that nobody else sees.
            SymptomSet set = Symptoms(ctx.Results);
            bool capLow = trace.LapsInRace < 0; // race-lap counter unknown — caps the confidence
            var notes = new List<string>();
            int topGear = _gears.TopGear;
            // Example: a learned top gear of 6 gives "top gear (6th)". Without a learned top gear
            // it is just "top gear".
            string top = topGear > 0 ? "top gear (" + Ordinal(topGear) + ")" : "top gear";

            // At the rev limiter in top gear on the longest straight; only once the limiter
            // and a longest straight are known.
            if (straight != null && _engine.LimiterSamples > 0 && topGear > 0)
            {
                // Sums the durations of limiter events that start inside the longest straight in
                // top gear and are not below the configured fraction of the learned limiter rpm.
                double limiterDuration = 0.0;
                if (ctx.Events != null)
                {
                    foreach (LapEvent e in ctx.Events)
                    {
                        if (e.Kind == LapEventKind.RevLimiter && straight.Contains(e.StartIndex) &&
                            trace.Gear[e.StartIndex] == topGear &&
                            !(e.Severity < _settings.LimiterRpmFraction * _engine.LimiterRpm))
                        {
                            limiterDuration += e.DurationS(trace);
                        }
                    }
                }
                // Recorded even when zero, so a lap without limiter time counts against the
                // symptom in the history.
                _history.Record(SetupSymptom.RevLimiterOnStraight, -1, limiterDuration);
                // Counts as measured only when events were supplied and rpm, speed and throttle
                // are complete over the whole lap.
                if (ctx.Events != null && CompleteTrace(trace, trace.Rpm, trace.SpeedMs,
                                                        GaSignals.Throttle(trace)))
                {
                    set.MarkMeasured(SetupSymptom.RevLimiterOnStraight);
                }
                if (limiterDuration > 0.0)
                {
                    string detail = string.Format(Inv,
                        "On the rev limiter for {0:0.0} s in {1} before braking at the end of the " +
                        "longest straight ({2:N0} m). {3}",
                        limiterDuration, top, straight.LengthM, PpNote);
                    set.Add(_history.Observe(SetupSymptom.RevLimiterOnStraight, -1, SetupPhase.Straight,
                        SpeedBand.Any, limiterDuration, detail, trace.Tier, capLow));
                }
            }
            else if (_engine.LimiterSamples == 0)
            {
                notes.Add("rev limiter not seen in this session yet");
            }

            // Top gear too long on the longest straight.
            if (st != null)
            {
                // Only a result that passed the terminal test in top gear records its headroom.
                // Every other straight records zero for this symptom.
                double headroom = st.TopGearTooLong ? st.Headroom : 0.0;
                _history.Record(SetupSymptom.TopGearTooLong, -1, headroom);
                // Measured needs a learned top gear, a driving gear at the end, finite end values
                // and a complete trace. A symptom can still be recorded without being marked
                // measured.
                if (_gears.TopGear > 0 && st.GearAtEnd >= 1 && Finite(st.EndRpm) && Finite(st.SecondsFlat) &&
                    CompleteTrace(trace, trace.Rpm, trace.SpeedMs, GaSignals.Throttle(trace)))
                {
                    set.MarkMeasured(SetupSymptom.TopGearTooLong);
                }
                if (headroom > 0.0)
                {
                    set.Add(_history.Observe(SetupSymptom.TopGearTooLong, -1, SetupPhase.Straight,
                        SpeedBand.Any, headroom, TopGearEvidence(st, top, limiterBound), trace.Tier, capLow));
                }
            }
            else if (!ctx.DerivativesAllowed)
            {
                notes.Add("terminal-speed test needs a higher update rate");
            }

            // The corner checks need the corner map and the lap aligned to it.
            CornerMetricsSet metrics = ctx.Results == null ? null : ctx.Results.Get<CornerMetricsSet>();
            // Takes the map from this lap's corner metrics, or from the persistent bag when no
            // metrics were computed.
            CornerMap map = metrics != null ? metrics.Map
                : ctx.Persistent != null ? ctx.Persistent.Get<CornerMap>() : null;
            if (map == null || map.Corners == null || map.Corners.Length == 0 || ctx.Aligned == null)
            {
                notes.Add("per-corner checks need corner coaching");
            }
            else
            {
                // False means there is no rpm threshold or limiter bound yet. Nothing is recorded
                // for the exits then.
                if (!DetectExits(set, trace, ctx.Aligned, map, metrics, limiterBound, axle, capLow))
                {
                    notes.Add("power curve not ready for corner exits");
                }
                // Braking-zone upshifts need the map to attribute each braking start to a corner,
                // so they share the corner guard.
                DetectUpshiftBeforeBraking(set, trace, ctx.Aligned, map, capLow);
            }

            // Rev drop needs no corner map, so it runs on every checked lap.
            DetectRevDrop(set, trace, capLow);

            if (capLow)
            {
                notes.Add("race-lap counter unavailable, advice held back");
            }
            // Example result: "Checked lap 12 (rev limiter not seen in this session yet; race-lap
            // counter unavailable, advice held back)".
            return "Checked lap " + ctx.Lap.LapNumber.ToString(Inv) +
                   (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : "");
        }

        /// <summary>
        /// Builds the message for a too-long top gear and, when the numbers allow, adds how much
        /// lower the top speed setting should be.
        /// </summary>
        private string TopGearEvidence(GaStraightResult st, string top, double limiterBound)
        {
            double target = _settings.LongestStraightTargetRpmFraction;
            string text = string.Format(Inv,
                "{0} reached {1:0} % of the {2} at the end of the longest straight and stopped " +
                "accelerating {3:0.0} s before braking",
                Capitalise(top), ExitWindowM * st.EndRpm / limiterBound,
                st.BoundFromAlert ? "shift-light rpm (limiter not seen in this session yet)"
                                  : "limiter",
                st.SecondsFlat);
            // change of the top speed setting that would put the end rpm at the target fraction
            double wheelSettingDelta = st.EndSpeedKmh * (1.0 / target - limiterBound / st.EndRpm);
            // Example: ending at 250 km/h and 7000 rpm against an 8000 rpm limiter with a 0.97
            // target gives 250 × (1/0.97 − 8000/7000) ≈ −28 km/h, reported as about 28 km/h lower.
            // Only a lowering is suggested, and infinite values from a zero end rpm are dropped.
            if (!double.IsNaN(wheelSettingDelta) && !double.IsInfinity(wheelSettingDelta) && wheelSettingDelta < 0.0)
            {
                text += string.Format(Inv, "; a top speed setting about {0:0} km/h lower would put about {1:0} % there",
                    -wheelSettingDelta, ExitWindowM * target);
            }
            return text + ". " + PpNote;
        }

        // --- corner exits: too long in the gear / falls between gears ---------------------

        private bool DetectExits(SymptomSet set, LapTrace trace, AlignedLap aligned, CornerMap map,
                                 CornerMetricsSet metrics, double limiterBound, DrivenAxle axle, bool capLow)
        {
            // The rpm below which the engine gives less than the configured share of power. It is
            // NaN until the power curve can answer.
            double rpmLow = _engine.RpmBelowFraction(_settings.LowRevPowerFraction);
            float[] throttle = GaSignals.Throttle(trace);
            if (double.IsNaN(rpmLow) || throttle == null || double.IsNaN(limiterBound))
            {
                return false;
            }

            // A low-confidence power curve also caps the confidence of the exit symptoms.
            capLow = capLow || _engine.LowConfidence;
            // The exit symptoms count as measured only when the whole lap has finite rpm, speed,
            // throttle and driven-wheel slip, and every corner's window is valid and covered.
            bool drivablePass = CompleteTrace(trace, trace.Rpm, trace.SpeedMs, throttle);
            if (drivablePass)
            {
                for (int i = 0; i < trace.Count; i++)
                {
                    if (!Finite(GaSignals.DrivenSlip(trace, i, axle)))
                    {
                        drivablePass = false;
                        break;
                    }
                }
            }

            int n = map.Corners.Length;
            for (int ci = 0; ci < n; ci++)
            {
                Corner corner = map.Corners[ci];
                CornerMetrics cm = metrics != null && metrics.Lap != null && ci < metrics.Lap.Length
                    ? metrics.Lap[ci] : null;
                // An invalid corner is skipped without recording anything, and it also stops the
                // symptoms from counting as measured.
                if (cm != null && !cm.Valid)
                {
                    drivablePass = false;
                    continue;
                }
                // The window runs from the apex to the exit plus ExitWindowM, capped at the
                // start of the next corner's segment.
                if (!Finite(map.LapLength) || map.LapLength <= 0.0 || !Finite(corner.ApexS) ||
                    !Finite(corner.ExitS))
                {
                    drivablePass = false;
                    continue;
                }
                // The modulo makes the last corner look ahead to the first one.
                Corner next = map.Corners[(ci + 1) % n];
                if (!Finite(next.SegmentStartS))
                {
                    drivablePass = false;
                    continue;
                }
                // Example: on a 5000 m lap with the apex at 4800, the exit at 4900 and the next
                // segment starting at 50, exitGhostS is 4900, nextSegment is 5050 and windowEnd is
                // min(5000, 5050) = 5000. Positions past the lap length wrap through
                // CircularIndices.
                double exitGhostS = corner.ApexS + Forward(corner.ApexS, corner.ExitS, map.LapLength);
                double toNext = Forward(corner.ApexS, next.SegmentStartS, map.LapLength);
                // If the next segment starts exactly at this apex (toNext is 0), a whole lap is
                // used as the cap.
                double nextSegment = corner.ApexS + (toNext > 0.0 ? toNext : map.LapLength);
                double windowEnd = Math.Min(exitGhostS + ExitWindowM, nextSegment);
                // An uncovered window is still evaluated, but it stops the symptoms from counting
                // as measured.
                if (!WindowCovered(aligned, corner.ApexS, windowEnd, map.LapLength))
                {
                    drivablePass = false;
                }

                int runStart;
                double lowRev = LowRevRun(trace, throttle, aligned, corner.ApexS, windowEnd, map.LapLength,
                    rpmLow, axle, out runStart);

                bool tooLong = false, between = false;
                string tooLongMsg = "";
                // Example: a 0.9 s run exceeds the 0.7 s threshold and is evaluated. A 0.5 s run
                // records zero for both symptoms at this corner.
                if (lowRev > ExitLowRevSeconds)
                {
                    // The gear at the run's first sample. LowRevRun breaks a run on a gear change,
                    // so the whole run is in this gear.
                    int gear = trace.Gear[runStart];
                    // Uses the apex speed from the corner metrics when it is positive and finite.
                    // Otherwise it uses the lowest located speed between entry and apex.
                    double apexSpeed = cm != null && Finite(cm.MinSpeedMs) && cm.MinSpeedMs > 0.0
                        ? cm.MinSpeedMs : CircularMinSpeed(trace, aligned, corner.EntryS, corner.ApexS,
                            map.LapLength);
                    // The rpm the next lower gear would turn at the apex speed; NaN in 1st.
                    double lower = gear >= 2 ? _gears.RpmAtSpeed(gear - 1, apexSpeed) : double.NaN;
                    if (gear >= 2 && double.IsNaN(lower))
                    {
                        // the lower gear's rpm is unknown: a hole, not evidence
                        drivablePass = false;
                        // This skips the history records for the corner as well, so an unknown
                        // lower gear leaves the corner's history untouched.
                        continue;
                    }
                    string where = PhraseBook.Corner(corner.Id);
                    string note = string.Format(Inv,
                        "{0}: {1:0.0} s below {2:N0} rpm (under {3:0} % power) in {4} gear after the apex",
                        where, lowRev, rpmLow, ExitWindowM * _settings.LowRevPowerFraction, Ordinal(gear));
                    // If the lower gear stays under 95 % of the bound, the advice is to take that
                    // gear. Otherwise the lower gear would run into the limiter, so neither gear
                    // fits and the corner counts as falling between gears. 1st gear always lands
                    // here.
                    if (gear >= 2 && lower < LowerGearRpmFraction * limiterBound)
                    {
                        tooLong = true;
                        tooLongMsg = string.Format(Inv,
                            "{0}; {1} gear would turn about {2:N0} rpm at the apex speed ({3} about {4:N0} rpm), " +
                            "so take one gear lower. {5}",
                            note, Ordinal(gear - 1), lower, LimiterWord(), limiterBound, PpNote);
                    }
                    else
                    {
                        between = true;
                        tooLongMsg = gear >= 2
                            ? string.Format(Inv,
                                "{0}, but {1} gear would turn about {2:N0} rpm at the apex speed, too close to " +
                                "the {3} ({4:N0} rpm): the corner falls between {1} and {5} gear. {6}",
                                note, Ordinal(gear - 1), lower, LimiterWord(), limiterBound, Ordinal(gear), PpNote)
                            : string.Format(Inv,
                                "{0}, and 1st is the lowest gear: the corner falls between gears. {1}",
                                note, PpNote);
                    }
                }

                // Both symptoms are recorded for every evaluated corner, with zero when not seen,
                // so the history also sees corners that are now fine.
                _history.Record(SetupSymptom.GearTooLongOnExit, corner.Id, tooLong ? lowRev : 0.0);
                _history.Record(SetupSymptom.CornerBetweenGears, corner.Id, between ? lowRev : 0.0);
                // Medium and Low map directly. Any other speed class falls into the High band.
                SpeedBand band = Band(corner.SpeedClass);
                if (tooLong)
                {
                    set.Add(_history.Observe(SetupSymptom.GearTooLongOnExit, corner.Id, SetupPhase.Exit, band,
                        lowRev, tooLongMsg, trace.Tier, capLow));
                }
                if (between)
                {
                    set.Add(_history.Observe(SetupSymptom.CornerBetweenGears, corner.Id, SetupPhase.Exit, band,
                        lowRev, tooLongMsg, trace.Tier, capLow));
                }
            }
            if (drivablePass)
            {
                set.MarkMeasured(SetupSymptom.GearTooLongOnExit);
                set.MarkMeasured(SetupSymptom.CornerBetweenGears);
            }
            // True even when no corner showed a symptom; it only means the rpm threshold and the
            // bound were available.
            return true;
        }

        // --- upshifting before the braking zone -------------------------------------------

        private void DetectUpshiftBeforeBraking(SymptomSet set, LapTrace trace, AlignedLap aligned, CornerMap map,
                                                bool capLow)
        {
            // Braking starts and upshifts are each found once for the lap, then paired by time
            // below.
            var onsets = BrakeOnsets(trace);
            var shifts = Upshifts(trace);
            double beforeB = _settings.UpshiftBeforeBrakingSeconds;
            // the worst margin per corner and the note behind it
            var worst = new Dictionary<int, double>();
            var worstNote = new Dictionary<int, string>();
            // The braking check needs brake and speed complete. Throttle is not required here.
            bool drivablePass = CompleteTrace(trace, trace.BrakePct, trace.SpeedMs);

            foreach (int onset in onsets)
            {
                // A braking start beyond the aligned positions cannot be placed on the map.
                if (onset >= aligned.RefS.Length)
                {
                    continue;
                }
                int ci = map.IndexAt(aligned.RefS[onset]);
                if (ci < 0)
                {
                    drivablePass = false;
                    continue; // a braking start outside any corner is a hole
                }
                Corner corner = map.Corners[ci];
                double margin = 0.0;
                string note = null;
                foreach (int s in shifts)
                {
                    // Example: with a 1.0 s setting, an upshift 0.3 s before the braking start
                    // gives a margin of 0.7. Upshifts at or after the start, or 1.0 s or more
                    // before it, are ignored. The largest margin per braking start wins.
                    double dt = trace.TimeS[onset] - trace.TimeS[s];
                    if (dt <= 0.0 || dt >= beforeB)
                    {
                        continue;
                    }
                    double fails = beforeB - dt;
                    if (fails > margin)
                    {
                        margin = fails;
                        note = string.Format(Inv,
                            "{0}: shifted up to {1} gear {2:0.0} s before braking; hold the gear into the " +
                            "braking zone. {3}", PhraseBook.Corner(corner.Id), Ordinal(trace.Gear[s]), dt, PpNote);
                    }
                }
                double prior;
                // Several braking starts in one corner keep the largest margin and its note. A
                // braking start without a qualifying shift still enters zero for its corner.
                if (!worst.TryGetValue(corner.Id, out prior) || margin > prior)
                {
                    worst[corner.Id] = margin;
                    worstNote[corner.Id] = note;
                }
            }
            // Every corner is recorded, so a clean lap clears what it does not show.
            foreach (Corner corner in map.Corners)
            {
                if (!worst.ContainsKey(corner.Id))
                {
                    worst[corner.Id] = 0.0;
                }
            }
            foreach (KeyValuePair<int, double> kv in worst)
            {
                _history.Record(SetupSymptom.UpshiftBeforeBraking, kv.Key, kv.Value);
                if (kv.Value > 0.0)
                {
                    // The note is set together with any positive margin, so it is never null when
                    // an advice is added.
                    set.Add(_history.Observe(SetupSymptom.UpshiftBeforeBraking, kv.Key, SetupPhase.Straight,
                        SpeedBand.Any, kv.Value, worstNote[kv.Key], trace.Tier, capLow));
                }
            }
            if (drivablePass)
            {
                set.MarkMeasured(SetupSymptom.UpshiftBeforeBraking);
            }
        }

        // --- upshift rev drop too large ---------------------------------------------------

        private void DetectRevDrop(SymptomSet set, LapTrace trace, bool capLow)
        {
            if (_engine.LimiterSamples == 0)
            {
                return; // no limiter knowledge yet: the item stays unmeasured
            }
            // A post-shift rpm under this threshold counts as a drop below the configured share of
            // power.
            double rpmLow = _engine.RpmBelowFraction(_settings.RevDropPowerFraction);
            float[] throttle = GaSignals.Throttle(trace);
            if (double.IsNaN(rpmLow) || throttle == null)
            {
                return;
            }
            int window = ShiftLookBack; // samples before the shift
            // rpm after the shift, per source gear
            var dropsByGear = new SortedDictionary<int, List<double>>();
            foreach (int s in Upshifts(trace))
            {
                // Upshifts starts at index 1, so s - 1 is always a valid index.
                int fromGear = trace.Gear[s - 1];
                int toGear = trace.Gear[s];
                // only shifts made near the limiter at full throttle
                double peak = 0.0;
                double peakThrottle = 0.0;
                // Only samples still in the source gear count towards the peak rpm and throttle.
                for (int i = Math.Max(0, s - window); i < s; i++)
                {
                    if (trace.Gear[i] == fromGear)
                    {
                        peak = Math.Max(peak, trace.Rpm[i]);
                        peakThrottle = Math.Max(peakThrottle, throttle[i]);
                    }
                }
                // Example: with an 8000 rpm limiter, a shift qualifies only if the source gear
                // reached 7600 rpm and 90 % throttle within the six samples before it.
                if (peak < ShiftNearLimiterFraction * _engine.LimiterRpm || peakThrottle < UpshiftThrottlePct)
                {
                    continue;
                }
                double rpm = double.NaN;
                for (int i = s; i < Math.Min(trace.Count, s + ShiftLookAhead); i++)
                {
                    // Takes the first sample in the new gear that GaSignals.Engaged accepts, so
                    // the rpm is read once the clutch has taken up and not during the change.
                    if (trace.Gear[i] == toGear && GaSignals.Engaged(trace, i, GearTable.MinEngagement))
                    {
                        rpm = trace.Rpm[i];
                        break;
                    }
                }
                if (double.IsNaN(rpm))
                {
                    continue;
                }
                List<double> bucket;
                if (!dropsByGear.TryGetValue(fromGear, out bucket))
                {
                    bucket = new List<double>();
                    dropsByGear[fromGear] = bucket;
                }
                bucket.Add(rpm);
            }
            double maxDrop = 0.0;
            int worstGear = 0;
            double worstRpm = double.NaN;
            // Per source gear, the median post-shift rpm is compared with rpmLow, and the gear
            // with the largest shortfall wins. The SortedDictionary makes the lowest gear win a
            // tie.
            foreach (KeyValuePair<int, List<double>> kv in dropsByGear)
            {
                double[] rpms = kv.Value.ToArray();
                double median = Signal.Median(rpms, rpms.Length);
                // Example: with rpmLow at 6000 and a median of 5400, the drop is 0.1. A median at
                // or above rpmLow gives zero or less and is never reported.
                double dropFraction = 1.0 - median / rpmLow;
                if (dropFraction > maxDrop)
                {
                    maxDrop = dropFraction;
                    worstGear = kv.Key;
                    worstRpm = median;
                }
            }
            // Zero is recorded when no shift qualifies or every median stays at or above rpmLow.
            _history.Record(SetupSymptom.RevDropTooLarge, -1, maxDrop);
            if (CompleteTrace(trace, trace.Rpm, throttle))
            {
                set.MarkMeasured(SetupSymptom.RevDropTooLarge);
            }
            if (maxDrop > 0.0)
            {
                string detail = string.Format(Inv,
                    "After upshifts from {0} to {1} gear at the limiter the engine drops to {2:N0} rpm, " +
                    "below {3:0} % power (from {4:N0} rpm): close up the two gears. {5}",
                    Ordinal(worstGear), Ordinal(worstGear + 1), worstRpm,
                    ExitWindowM * _settings.RevDropPowerFraction, rpmLow, PpNote);
                set.Add(_history.Observe(SetupSymptom.RevDropTooLarge, -1, SetupPhase.Straight, SpeedBand.Any,
                    maxDrop, detail, trace.Tier, capLow || _engine.LowConfidence));
            }
        }

        // --- the measurement at the end of the longest straight ---------------------------

        private GaStraightResult EvaluateStraight(LapTrace t, GaStraightRun straight, float[] accel,
                                                  double limiterBound)
        {
            // Any missing input or an unusable limiter bound gives no result, which skips the
            // top-gear test.
            if (straight == null || accel == null || !Finite(limiterBound) || limiterBound <= 0.0 ||
                t.SpeedMs == null || t.TimeS == null || t.Rpm == null || t.Gear == null)
            {
                return null;
            }
            int end = straight.EndIndex;
            if (straight.StartIndex < 0 || end < straight.StartIndex || end >= accel.Length ||
                end >= t.SpeedMs.Length || end >= t.TimeS.Length || end >= t.Rpm.Length ||
                end >= t.Gear.Length || !Finite(t.Rpm[end]))
            {
                return null;
            }
            // A single non-finite acceleration, speed or time on the straight discards the
            // measurement.
            for (int i = straight.StartIndex; i <= end; i++)
            {
                if (!Finite(accel[i]) || !Finite(t.SpeedMs[i]) || !Finite(t.TimeS[i]))
                {
                    return null;
                }
            }
            // Walks back from the last sample while acceleration stays under 0.3 m/s², so flat
            // ends at the last sample that still accelerated, or before the start when none did.
            int flat = end;
            while (flat >= straight.StartIndex && accel[flat] < TerminalAccelMps2)
            {
                flat--;
            }
            // Example: if the last accelerating sample is at 10.2 s, the next at 10.4 s and the
            // straight ends at 12.0 s, SecondsFlat is 1.6. A last sample that still accelerates
            // gives 0.
            var result = new GaStraightResult
            {
                EndRpm = t.Rpm[end],
                EndSpeedKmh = t.SpeedMs[end] * 3.6,
                GearAtEnd = t.Gear[end],
                SecondsFlat = flat >= end ? 0f : t.TimeS[end] - t.TimeS[flat + 1],
                BoundFromAlert = _engine.LimiterSamples == 0,
            };
            // Terminal needs more than 1 s without acceleration and an end rpm under 95 % of the
            // bound, so the car stopped gaining speed well short of the limiter.
            result.Terminal = result.SecondsFlat > TerminalSeconds && result.EndRpm < TopGearRpmFraction * limiterBound;
            result.TopGearTooLong = result.Terminal && _gears.TopGear > 0 && result.GearAtEnd == _gears.TopGear;
            // Example: ending at 7200 rpm against 8000 gives a headroom of 0.1. The headroom is
            // used only when TopGearTooLong holds.
            result.Headroom = 1.0 - result.EndRpm / limiterBound;
            return result;
        }

        // --- shared pieces ----------------------------------------------------------------

        private double LimiterBound(LapTrace trace)
        {
            // Prefers the learned limiter. Before one is seen, the trace's MaxAlertRpm is used
            // when positive, otherwise NaN.
            if (_engine.LimiterSamples > 0)
            {
                return _engine.LimiterRpm;
            }
            return trace.MaxAlertRpm > 0 ? trace.MaxAlertRpm : double.NaN;
        }

        /// <summary>
        /// Names the same source that LimiterBound chose, so the messages match the number shown.
        /// </summary>
        private string LimiterWord()
        {
            return _engine.LimiterSamples > 0 ? "limiter" : "shift-light rpm";
        }

        /// <summary>Whether sample <paramref name="i"/> is below power: in gear, throttle &gt; 90 %,
        /// rpm below <paramref name="rpmLow"/> and driven-wheel slip under 5 %.</summary>
        private bool IsLowRev(LapTrace t, float[] thr, int i, double rpmLow, DrivenAxle axle)
        {
            // The throttle must be strictly above 90 and the slip magnitude strictly below 0.05. A
            // non-driving gear (below 1) never counts.
            return t.Gear[i] >= 1 && thr[i] > ExitThrottlePct && t.Rpm[i] < rpmLow &&
                   Math.Abs(GaSignals.DrivenSlip(t, i, axle)) < ExitMaxSlip;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>Whether time is finite and increasing with no step over two sample periods,
        /// and every given column is finite in every sample.</summary>
        private static bool CompleteTrace(LapTrace trace, params float[][] columns)
        {
            // Fewer than two samples, or a missing time or gear column, fails at once. A null
            // column in the list fails too.
            if (trace.Count < 2 || trace.TimeS == null || trace.Gear == null)
            {
                return false;
            }
            double step = GaDynamics.StepSeconds(trace);
            for (int i = 0; i < trace.Count; i++)
            {
                if (!Finite(trace.TimeS[i]))
                {
                    return false;
                }
                // Example: with a 0.1 s step, a repeated timestamp or a 0.25 s gap fails the whole
                // trace.
                if (i > 0 && (!(trace.TimeS[i] > trace.TimeS[i - 1]) ||
                              trace.TimeS[i] - trace.TimeS[i - 1] > 2.0 * step))
                {
                    return false;
                }
                foreach (float[] col in columns)
                {
                    if (col == null || !Finite(col[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Whether the reference-position window [from, end] is measured: its ends
        /// (and, for a window past the lap end, both lap ends) have a finite time, and every
        /// sample inside it is located with a finite time.  An empty window is not covered.</summary>
        private static bool WindowCovered(AlignedLap aligned, double from, double end, double length)
        {
            if (!(end > from) || !Finite(aligned.TimeAtRefS(from)))
            {
                return false;
            }
            // Example: a window from 4900 to 5100 on a 5000 m lap checks the times at 4900 and
            // 100, and because it passes the lap end, also at 0 and 5000.
            double modEnd = end > length ? end - length : end;
            if (!Finite(aligned.TimeAtRefS(modEnd)))
            {
                return false;
            }
            if (end > length)
            {
                if (!Finite(aligned.TimeAtRefS(0.0)) || !Finite(aligned.TimeAtRefS(length)))
                {
                    return false;
                }
            }
            // Any window with no sample inside it is reported as not covered, even when its ends
            // have times.
            bool any = false;
            foreach (int i in CircularIndices(aligned, from, end, length))
            {
                if (aligned.Located[i] == 0 || !Finite(aligned.Trace.TimeS[i]))
                {
                    return false;
                }
                any = true;
            }
            return any;
        }

        /// <summary>Forward distance along the lap from <paramref name="from"/> to <paramref name="to"/>.</summary>
        private static double Forward(double from, double to, double length)
        {
            // Example: on a 5000 m lap, from 4800 to 50 gives 250 m. Equal positions give 0.
            double d = to - from;
            return d < 0.0 ? d + length : d;
        }

        /// <summary>Sample indices whose reference position falls in [from, end]; a window past
        /// the lap end is searched a second time with the positions shifted by one lap.</summary>
        private static IEnumerable<int> CircularIndices(AlignedLap aligned, double from, double end, double length)
        {
            int count = aligned.RefS.Length;
            // Example: for a window from 4900 to 5100 on a 5000 m lap, the first pass finds
            // samples at 4900 to 5000 and the second finds samples at 0 to 100 as 5000 to 5100.
            // Results are yielded lazily, in pass order.
            for (int pass = 0; pass < (end > length ? 2 : 1); pass++)
            {
                for (int i = 0; i < count; i++)
                {
                    double s = aligned.RefS[i] + pass * length;
                    if (Finite(s) && s >= from && s <= end)
                    {
                        yield return i;
                    }
                }
            }
        }

        /// <summary>The longest run, in seconds, of consecutive below-power samples in the window
        /// [from, end].  A run breaks on a time gap over two sample periods or a gear change,
        /// and may continue across the lap wrap.</summary>
        private double LowRevRun(LapTrace trace, float[] throttle, AlignedLap aligned, double from, double end,
                                 double length, double rpmLow, DrivenAxle axle, out int bestStart)
        {
            // bestStart stays -1 when no run longer than 0 s is found, and then 0 is returned.
            bestStart = -1;
            if (trace.TimeS == null || !(end > from))
            {
                return 0.0;
            }
            double best = 0.0, runSeconds = 0.0;
            int runStart = -1;
            int prev = -1;
            double stepSeconds = GaDynamics.StepSeconds(trace);
            int last = trace.Count - 1;
            // the lap's first and last samples join across the wrap
            bool wraps = last >= 0 &&
                          Finite(aligned.RefS[0]) && Finite(aligned.RefS[last]) &&
                          aligned.RefS[0] <= 0f && aligned.RefS[last] >= length &&
                          aligned.Located[0] != 0 && aligned.Located[last] != 0 &&
                          Finite(trace.TimeS[0]) && Finite(trace.TimeS[last]);
            // Samples come in position order within each pass, and a skipped index breaks
            // adjacency.
            foreach (int i in CircularIndices(aligned, from, end, length))
            {
                bool low = aligned.Located[i] != 0 && Finite(trace.TimeS[i]) && Finite(trace.Rpm[i]) &&
                           Finite(throttle[i]) && IsLowRev(trace, throttle, i, rpmLow, axle);
                // Joins the lap's last sample to sample 0 in the second pass. Their time gap is
                // taken as zero, because the lap's clock restarts there.
                bool wrapPair = prev == last && i == 0 && wraps;
                double gap = prev >= 0
                    ? (wrapPair ? 0.0 : trace.TimeS[i] - trace.TimeS[prev])
                    : double.NaN;
                bool adjacent = prev >= 0 &&
                                (i == prev + 1 || wrapPair) && Finite(gap) && gap >= 0.0 &&
                                gap <= 2.0 * stepSeconds && trace.Gear[i] == trace.Gear[prev];
                // A sample that is not low ends the run. A low sample that is not adjacent (gap
                // over two periods, gear change or skipped index) starts a new run at zero
                // seconds.
                if (!low || !adjacent || runStart < 0)
                {
                    runStart = low ? i : -1;
                    runSeconds = 0.0;
                }
                else
                {
                    // Example: five adjacent low samples 0.1 s apart give a 0.4 s run. A single
                    // low sample alone gives 0.
                    runSeconds += gap;
                }
                if (runSeconds > best)
                {
                    best = runSeconds;
                    bestStart = runStart;
                }
                prev = i;
            }
            return best;
        }

        /// <summary>
        /// Lowest located, finite speed between entry and apex, followed forward across the lap
        /// wrap; NaN when there is none.
        /// </summary>
        private static double CircularMinSpeed(LapTrace trace, AlignedLap aligned, double entry, double apex,
                                               double length)
        {
            if (trace.SpeedMs == null || !Finite(entry) || !Finite(apex))
            {
                return double.NaN;
            }
            double best = double.NaN;
            foreach (int i in CircularIndices(aligned, entry, entry + Forward(entry, apex, length), length))
            {
                if (aligned.Located[i] != 0 && Finite(trace.SpeedMs[i]) &&
                    (double.IsNaN(best) || trace.SpeedMs[i] < best))
                {
                    best = trace.SpeedMs[i];
                }
            }
            return best;
        }

        /// <summary>Indices of braking starts: the first sample at or above the onset threshold
        /// after the brake has rested below the released threshold for the release window,
        /// at or above the minimum onset speed.</summary>
        private List<int> BrakeOnsets(LapTrace t)
        {
            var onsets = new List<int>();
            if (t.BrakePct == null || t.SpeedMs == null)
            {
                return onsets;
            }
            double beginAt = _settings.BrakeOnsetPct;
            double restAt = _settings.BrakeReleasedPct;
            double restSeconds = _settings.BrakeReleasedWindowMs / 1000.0;
            double moving = _settings.MinOnsetSpeedKmh / 3.6;
            // releasing marks an ongoing release, releaseStart its first time, and restSettled
            // whether it has lasted the whole window.
            bool releasing = false;
            bool restSettled = false;
            double releaseStart = double.NaN;
            for (int i = 0; i < t.Count; i++)
            {
                double b = t.BrakePct[i];
                if (b < restAt) // a release sample
                {
                    if (!releasing)
                    {
                        releaseStart = t.TimeS[i];
                        releasing = true;
                    }
                    // Example: with a 5 % released threshold and a 200 ms window, the brake must
                    // read under 5 % over samples spanning at least 0.2 s before a press that
                    // reaches the onset threshold counts.
                    restSettled = t.TimeS[i] - releaseStart >= restSeconds;
                }
                else // a brake sample
                {
                    releasing = false;
                    if (b >= beginAt)
                    {
                        if (restSettled && t.SpeedMs[i] >= moving)
                        {
                            onsets.Add(i);
                        }
                        // Any press at the onset threshold uses up the settled rest, moving or
                        // not, so the next braking start needs a new release. A press between the
                        // two thresholds leaves restSettled alone, but the next release sample
                        // restarts the rest timing.
                        restSettled = false;
                    }
                }
            }
            return onsets;
        }

        /// <summary>Indices of samples where the gear rose from a driving gear.</summary>
        private static List<int> Upshifts(LapTrace t)
        {
            var shifts = new List<int>();
            for (int i = 1; i < t.Count; i++)
            {
                // A rise out of a gear below 1 is not an upshift. Example: gears 3, 3, 4 give
                // index 2.
                if (t.Gear[i - 1] >= 1 && t.Gear[i] > t.Gear[i - 1])
                {
                    shifts.Add(i);
                }
            }
            return shifts;
        }

        private static double MinSpeed(LapTrace t, int from, int to)
        {
            double min = double.NaN;
            for (int i = Math.Max(0, from); i < Math.Min(t.Count, to); i++)
            {
                if (double.IsNaN(min) || t.SpeedMs[i] < min)
                {
                    min = t.SpeedMs[i];
                }
            }
            return min;
        }

        // --- status building --------------------------------------------------------------

        private void FillMeasurements(GearingAeroStatus status, LapContext ctx, LapTrace trace, GaLapSummary summary,
                                      GaStraightRun straight, GaStraightResult st, double limiterBound)
        {
            // Counts every limiter event on the lap, not only the ones on the longest straight.
            int limiterHits = 0;
            if (ctx.Events != null)
            {
                foreach (LapEvent e in ctx.Events)
                {
                    if (e.Kind == LapEventKind.RevLimiter)
                    {
                        limiterHits++;
                    }
                }
            }
            status.RevLimiterHits = limiterHits;
            status.TopSpeedKmh = summary.TopSpeedKmh;
            FillTable(status, trace);

            status.LongestStraightM = summary.LongestStraightM;
            // No straight gives empty text. A straight without a measurement shows only its
            // length. A measured straight adds the gear, the rpm share of the bound, any flat time
            // over 1 s and the target share.
            if (straight == null)
            {
                status.LongestStraightText = "";
            }
            else if (st == null)
            {
                status.LongestStraightText = string.Format(Inv, "Longest straight {0:N0} m",
                    straight.LengthM);
            }
            else
            {
                status.LongestStraightText = string.Format(Inv,
                    "Longest straight {0:N0} m: {1} gear, {2:0} % of the {3} at the end{4}; aim for about {5:0} %",
                    straight.LengthM, Ordinal(st.GearAtEnd), ExitWindowM * st.EndRpm / limiterBound,
                    st.BoundFromAlert ? "shift-light rpm" : "limiter",
                    st.SecondsFlat > TerminalSeconds
                        ? string.Format(Inv, ", no acceleration for the last {0:0.0} s", st.SecondsFlat) : "",
                    ExitWindowM * _settings.LongestStraightTargetRpmFraction);
            }
        }

        private void FillTable(GearingAeroStatus status, LapTrace trace)
        {
            status.FinalDrive = _gears.FinalDrive;
            status.LimiterRpm = _engine.LimiterRpm;
            status.TopGear = _gears.TopGear;
            status.RatiosConsistent = _gears.RatiosConsistent;
            status.GearNote = _gears.Note;

            // One entry per gear up to the learned top gear. A top gear of zero or less gives
            // empty arrays.
            int n = Math.Max(0, status.TopGear);
            var ratios = new double[n];
            var measured = new bool[n];
            var tel = new double[n];
            var limiter = new double[n];
            var upshift = new double[n];
            for (int gear = 1; gear <= n; gear++)
            {
                ratios[gear - 1] = _gears.OverallRatio(gear);
                measured[gear - 1] = _gears.IsMeasured(gear);
                tel[gear - 1] = _gears.TelemetryRatio(gear);
                limiter[gear - 1] = _gears.LimiterSpeedKmh(gear, _engine.LimiterRpm);
                // Top gear has no next gear to shift into, so its entry is NaN. The m/s value
                // becomes km/h by × 3.6.
                upshift[gear - 1] = gear < n ? _engine.OptimalUpshiftSpeedMs(gear) * 3.6 : double.NaN;
            }
            status.OverallRatios = ratios;
            status.RatioMeasured = measured;
            status.TelemetryRatios = tel;
            status.LimiterSpeedKmh = limiter;
            status.OptimalUpshiftKmh = upshift;
            status.PowerPeakRpm = _engine.PeakRpm;
            status.PowerCurveLowConfidence = _engine.LowConfidence;
            status.LimiterFlagSharePct = _engine.LimiterFlagSharePct;
            status.LimiterSeenThisSession = _engine.LimiterSamples > 0;
            status.MaxAlertRpm = trace.MaxAlertRpm;
            status.CalculatedMaxSpeedKmh = trace.CalculatedMaxSpeedKmh;
        }

        private GearingAeroStatus NextStatus()
        {
            // Copies, rather than edits, the published status, so the board's instance is never
            // changed in place.
            GearingAeroStatus prior = _board == null ? null : _board.Get<GearingAeroStatus>();
            return prior == null ? new GearingAeroStatus() : prior.Copy();
        }

        private void Finish(LapContext ctx, CarIdentity car, bool dirty, GearingAeroStatus status)
        {
            // Checked again because a reset can arrive while the lap is being processed. In that
            // case nothing is saved or published.
            if (IsOldSession(ctx.Lap))
            {
                return; // a lap recorded before the session reset - see IsOldSession
            }
            if (dirty)
            {
                Persist(ctx.Profiles, car);
            }
            // The advice fields are refreshed from the advisor on every publish: false selects the
            // gearing advice and true the aero advice, as in RefreshAdviceStatus.
            SetupAdvice[] current = _advisor == null ? null : _advisor.Current;
            status.GearingAdvice = GearingAeroStatus.TopAdvice(current, false);
            status.AeroAdvice = GearingAeroStatus.TopAdvice(current, true);
            if (_board != null)
            {
                _board.Publish(status);
            }
        }

        // --- per-car learning (persist what the lap teaches) ------------------------------

        private void LoadCar(ProfileStore profiles, CarIdentity car)
        {
            // Switching cars first drops all learned state, so nothing from the previous car
            // survives. No store or an unknown car leaves that state empty, with an empty stored
            // hash.
            _car = car;
            _gears.Reset();
            _engine.Reset();
            _history.Clear();
            _storedHash = "";
            if (profiles == null || car.Equals(CarIdentity.Unknown))
            {
                return;
            }
            KeyValueFile c = profiles.LoadCar(car);
            // Missing keys give NaN or an empty string, which are passed as they are to the
            // restore methods.
            _gears.RestoreFinalDrive(c.GetDouble("gear.finalDrive", double.NaN));
            _engine.RestoreLimiter(c.GetDouble("gear.limiterRpm", double.NaN));
            _engine.Restore(c.GetString("gear.powerCurve", ""), c.GetDouble("gear.powerPeakRpm", double.NaN));
            _storedHash = c.GetString("gear.lastRatiosHash", "");
            // Recomputes the derived gear values from the restored final drive before the lap's
            // learning runs.
            _gears.Recompute();
        }

        private void Persist(ProfileStore profiles, CarIdentity car)
        {
            if (profiles == null || car == null || car.Equals(CarIdentity.Unknown))
            {
                return;
            }
            // Loads the existing record first, so keys this class does not write are kept when it
            // is saved.
            KeyValueFile c = profiles.LoadCar(car);
            SetOrRemove(c, "gear.finalDrive", _gears.FinalDrive);
            SetOrRemove(c, "gear.limiterRpm", _engine.LimiterRpm);
            SetOrRemove(c, "gear.powerPeakRpm", _engine.PeakRpm);
            string curve = _engine.ToText();
            if (curve.Length > 0)
            {
                c.Set("gear.powerCurve", curve);
            }
            else
            {
                c.Remove("gear.powerCurve");
            }
            // The hash is written only when known. An empty hash leaves any saved value in place.
            if (_storedHash.Length > 0)
            {
                c.Set("gear.lastRatiosHash", _storedHash);
            }
            profiles.SaveCar(car, c);
        }

        private static void SetOrRemove(KeyValueFile kv, string key, double value)
        {
            // A NaN or infinite value removes the key, so an unlearned value is never saved and
            // reloaded.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                kv.Remove(key);
            }
            else
            {
                kv.Set(key, value);
            }
        }

        // --- shared static helpers --------------------------------------------------------

        internal static SymptomSet Symptoms(AnalysisBag results)
        {
            // Without a bag, a new set is returned that no other analyzer sees. Otherwise the
            // bag's set is reused, or created and stored once.
            if (results == null)
            {
                return new SymptomSet();
            }
            var symptoms = results.Get<SymptomSet>();
            if (symptoms == null)
            {
                symptoms = new SymptomSet();
                results.Set(symptoms);
            }
            return symptoms;
        }

        internal static SpeedBand Band(SpeedClass speedClass)
        {
            switch (speedClass)
            {
                case SpeedClass.Medium: return SpeedBand.Medium;
                case SpeedClass.Low: return SpeedBand.Low;
                default: return SpeedBand.High;
            }
        }

        internal static string Ordinal(int gear)
        {
            string n = gear.ToString(Inv);
            // Example: 1 gives "1st", 2 gives "2nd", 3 gives "3rd" and 4 gives "4th".
            return gear == 1 ? n + "st" : gear == 2 ? n + "nd" : gear == 3 ? n + "rd" : n + "th";
        }

        private static string Capitalise(string s)
        {
            // An empty string is returned unchanged. Only the first character changes, using the
            // invariant culture.
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// All number formatting uses this culture, so messages do not depend on the machine's
        /// regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
