/*
 * Each completed lap goes through OnLapCompleted. It drops laps recorded before the last session
 * reset, clears buffered state when the car or track changes, and sends only clean non-race laps
 * to Evaluate. Evaluate reads the grip envelope, symptom set, lap summary and corner metrics from
 * the lap's analysis bag and measures how much grip the fast corners use. It records trim and add
 * severities in a per-track symptom history and adds raised candidates to the shared symptom set.
 * UpdateAb buffers per-lap figures and, while a downforce journal entry is pending, compares laps
 * on either side of it and saves the calibrated step to the car profile. The status line, A/B text
 * and calibration text are then merged into the shared status board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core {
    /// <summary>
    /// Advisory aero line (Order 460). On every clean non-race lap it reads the grip
    /// envelope, the handling symptoms and the lap summary, flags a downforce trim or
    /// add candidate, and compares laps before and after a pending DownforceFront or
    /// DownforceRear setup-journal entry. The resulting grip and top-speed change per
    /// step towards more downforce is stored per car.
    /// </summary>
    public sealed class AeroAnalyzer : CoachAnalyzer {
        /// <summary>
        /// HighSpeedMps is 160 km/h, about 44.4 m/s; an AsmActive or Countersteer event starting
        /// above it marks the lap unstable. ShortStraightM is the longest-straight length below
        /// which fast corners at the grip limit can raise the add candidate.
        /// </summary>
        public const double HighSpeedMps = 160d / 3.6d, ShortStraightM = 600d;
        /// <summary>
        /// Caps both the before sample and the after sample of the downforce A/B comparison.
        /// </summary>
        public const int AbMaxLapsPerSide = 5;
        /// <summary>
        /// Size of the rolling lap buffer, which drops its oldest lap first. If a journal entry is
        /// older than the buffer, it has no before laps left to compare.
        /// </summary>
        private const int BufferLaps = 12;
        /// <summary>
        /// 200 km/h, about 55.6 m/s, the speed at which the B2 change is turned into a percentage
        /// grip change.
        /// </summary>
        private const double CalibrationSpeedMps = 200d / 3.6d;
        private const string PpNote = "Downforce changes PP; check the PP in Car Settings where a PP limit applies.";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Symptoms that mark the car unstable in Unstable. Every one of them must be measurable
        /// before the trim candidate counts as measured.
        /// </summary>
        private static readonly SetupSymptom[] TrimBlockers = { SetupSymptom.BrakingInstability, SetupSymptom.LiftOffOversteer, SetupSymptom.SnapOversteer, SetupSymptom.EntryOversteer, SetupSymptom.MidOversteer, SetupSymptom.PowerOversteer, SetupSymptom.HighSpeedOversteer };
        /// <summary>
        /// Symptoms that raise the add candidate when seen in the high speed band; AddReasonNames
        /// turns each into display text.
        /// </summary>
        private static readonly SetupSymptom[] AddReasons = { SetupSymptom.BrakingInstability, SetupSymptom.LiftOffOversteer, SetupSymptom.SnapOversteer, SetupSymptom.MidOversteer };

        private readonly CoachSettings _settings;
        /// <summary>
        /// Per-track history of candidate severities; cleared with the track state, so observations
        /// do not carry across cars or tracks.
        /// </summary>
        private readonly GaSymptomHistory _history = new GaSymptomHistory();
        /// <summary>
        /// Instability flags of the last three evaluated laps. Trim advice is held back while any
        /// flag is true, and trim is marked measured only once three flags exist.
        /// </summary>
        private readonly List<bool> _unstable = new List<bool>();
        private readonly SetupAdvisor _advisor;
        private readonly List<GaAeroLap> _laps = new List<GaAeroLap>();
        private StatusBoard _board;
        private CarIdentity _car;
        private TrackKey _track;
        /// <summary>
        /// Set to 1 by OnSessionReset and swapped back to 0 by the next processed lap, so each
        /// reset is applied once on the lap thread.
        /// </summary>
        private int _resetRequested;
        /// <summary>
        /// UTC ticks of the last session reset; laps recorded at or before this instant are treated
        /// as old.
        /// </summary>
        private long _sessionStartedUtcTicks;
        private CoachLog _log = CoachLog.Null;
        /// <summary>
        /// Advice id of the last journal entry whose A/B result was calibrated. It is loaded from
        /// the car profile, so the same entry is not calibrated twice.
        /// </summary>
        private string _calibratedAdviceId = "";
        private string _calibrationText = "";
        private string _abText = "";

        public AeroAnalyzer(CoachSettings settings, SetupAdvisor advisor) {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _advisor = advisor;
        }

        public override string Name => nameof(AeroAnalyzer);
        public override int Order => 460;

        public override void OnAttached(CoachServices services) {
            if (services == null) {
                return;
            }
            _board = services.Board;
            if (services.Log != null) {
                _log = services.Log;
            }
        }

        public override void OnSessionReset() {
            // The reset time is stored before the flag is raised, so a lap that sees the flag also
            // sees the new cutoff.
            Interlocked.Exchange(ref _sessionStartedUtcTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _resetRequested, 1);
        }

        /// <summary>
        /// Compares in UTC ticks; a lap recorded at exactly the reset instant also counts as old.
        /// </summary>
        private bool IsOldSession(LapRecord lap) => lap != null && lap.RecordedUtc.ToUniversalTime().Ticks <= Interlocked.Read(ref _sessionStartedUtcTicks);

        public override void OnLapCompleted(LapContext ctx) {
            if (ctx == null || ctx.Lap == null || ctx.Lap.Trace == null) {
                return;
            }
            if (IsOldSession(ctx.Lap)) {
                return;
            }
            if (ctx.Board != null) {
                _board = ctx.Board;
            }
            if (ctx.Log != null) {
                _log = ctx.Log;
            }
            // Exchange reads and clears the flag in one step, so a reset arriving on another
            // thread is consumed by exactly one lap.
            if (Interlocked.Exchange(ref _resetRequested, 0) != 0) {
                ClearTrackState();
                _track = null;
            }
            LapRecord lap = ctx.Lap;
            LapTrace trace = lap.Trace;
            CarIdentity car = lap.Car ?? CarIdentity.Unknown;
            TrackKey track = lap.Track ?? TrackKey.Unknown;
            // Captured before _car and _track are updated. When it is true, UpdateAb still buffers
            // the lap but skips the A/B comparison on that lap.
            bool contextChanged = !car.Equals(_car) || !track.Equals(_track);
            // A new car reloads its stored calibration and drops buffered laps, so A/B laps from
            // two cars are never mixed.
            if (!car.Equals(_car)) {
                _car = car;
                ClearTrackState();
                LoadCalibration(ctx.Profiles, car);
            }
            if (!track.Equals(_track)) {
                _track = track;
                ClearTrackState();
            }
            string status;
            // Unclean laps and race laps only produce a status line; they never reach the history
            // or the A/B buffer.
            if (!lap.IsClean) {
                status = "Waiting for a clean lap";
            } else if (trace.LapsInRace > 0) {
                status = "Race laps are ignored for aero advice (slipstream)";
            } else {
                status = Evaluate(ctx, lap, trace, car, contextChanged);
            }
            // Checked again because a reset on another thread may arrive during evaluation; a
            // status from the old session is then not published.
            if (!IsOldSession(lap)) {
                Publish(status);
            }
        }

        private string Evaluate(LapContext ctx, LapRecord lap, LapTrace trace, CarIdentity car, bool contextChanged) {
            AnalysisBag bag = ctx.Results;
            GripEnvelope grip = bag != null ? bag.Get<GripEnvelope>() : null;
            SymptomSet handling = bag != null ? bag.Get<SymptomSet>() : null;
            GaLapSummary summary = bag != null ? bag.Get<GaLapSummary>() : null;
            CornerMetricsSet metricsSet = bag != null ? bag.Get<CornerMetricsSet>() : null;
            // Uses the corner map from this lap's corner metrics when present, otherwise the one
            // held in persistent storage.
            CornerMap map = metricsSet != null ? metricsSet.Map : (ctx.Persistent != null ? ctx.Persistent.Get<CornerMap>() : null);
            GaStraightRun longest = GaLap.LongestStraight(trace);
            // Prefers the lap summary's value. It is NaN when neither source has one, and that
            // keeps lowMargin false, because NaN < ShortStraightM is false.
            double longestM = summary != null ? summary.LongestStraightM : (longest != null ? longest.LengthM : double.NaN);
            double topMs = GaLap.TopSpeedMs(trace);
            double share = GaLap.HighSpeedShare(trace, topMs);
            FastCornerRatios(trace, ctx.Aligned, map, metricsSet, grip, out int fastCount, out double minRatio, out double maxRatio);
            int highCornerCount = 0;
            if (map != null && map.Corners != null) {
                foreach (Corner corner in map.Corners) {
                    if (corner.SpeedClass == SpeedClass.High) {
                        highCornerCount += 1;
                    }
                }
            }
            // Requires every high-speed corner to have produced a finite ratio and every such
            // window to lie fully on the aligned trace. A corner that FastCornerRatios skips
            // leaves fastCount below highCornerCount.
            bool fastMeasured = fastCount > 0 && fastCount == highCornerCount && !double.IsNaN(minRatio) && !double.IsInfinity(minRatio) && !double.IsNaN(maxRatio) && !double.IsInfinity(maxRatio) && FastWindowsCovered(trace, ctx.Aligned, map);
            bool unstable = Unstable(handling, ctx.Events, trace);
            _unstable.Add(unstable);
            if (_unstable.Count > 3) {
                _unstable.RemoveAt(0);
            }
            bool unstableRun = _unstable.Contains(true);
            bool noRaceLaps = trace.LapsInRace < 0;
            SymptomSet downforceSet = null;
            bool? trim = null;
            // trim stays null, and nothing is recorded, unless the summary knows whether terminal
            // speed was reached and at least one fast corner was measured. It is true only with
            // terminal speed reached, the busiest fast corner under AeroGripMarginFraction, enough
            // of the lap near top speed, and this lap stable.
            if (summary != null && summary.TerminalSpeedReached.HasValue && fastCount > 0) {
                trim = summary.TerminalSpeedReached.Value && maxRatio < _settings.AeroGripMarginFraction && share >= _settings.AeroHighSpeedTimeShare && !unstable;
            }
            if (trim.HasValue) {
                // Severity is the grip left in the busiest fast corner; for example, maxRatio 0.8
                // gives 0.2. A lap that is not a candidate records 0.
                double trimSeverity = trim.Value ? 1d - maxRatio : 0d;
                _history.Record(SetupSymptom.DownforceTrimCandidate, -1, trimSeverity);
                bool trimMeasured = handling != null && ctx.Events != null;
                foreach (SetupSymptom blocker in TrimBlockers) {
                    if (handling == null || !handling.CanMeasure(blocker)) {
                        trimMeasured = false;
                    }
                }
                // Marks the candidate as measured even on laps that do not raise it. This happens
                // only when every blocker symptom is measurable, the fast windows are covered,
                // three stability flags exist and share is finite.
                if (_settings.AeroAdvisorEnabled && trimMeasured && fastMeasured && _unstable.Count == 3 && !double.IsNaN(share) && !double.IsInfinity(share)) {
                    // The shared symptom set is fetched only when first needed and reused by both
                    // candidate blocks below.
                    if (downforceSet == null) {
                        downforceSet = GearingAnalyzer.Symptoms(bag);
                    }
                    downforceSet.MarkMeasured(SetupSymptom.DownforceTrimCandidate);
                }
                // Raising advice needs all three buffered laps stable, which is stricter than the
                // single-lap check that sets trim.
                if (trim.Value && !unstableRun && _settings.AeroAdvisorEnabled) {
                    string text = string.Format(Inv, "Handling is stable and the fast corners have grip to spare (peak {0:0} % of the grip limit in {1} fast corner{2}); the car stops accelerating on the longest straight and spends {3:0} % of the lap above 95 % of its top speed.{4} {5}", 100d * maxRatio, fastCount, fastCount == 1 ? "" : "s", 100d * share, CalibrationSuffix(), PpNote);
                    if (downforceSet == null) {
                        downforceSet = GearingAnalyzer.Symptoms(bag);
                    }
                    // The last argument is true while fewer than three stability flags exist, or
                    // when trace.LapsInRace is negative.
                    downforceSet.Add(_history.Observe(SetupSymptom.DownforceTrimCandidate, -1, SetupPhase.Any, SpeedBand.High, trimSeverity, text, trace.Tier, noRaceLaps || _unstable.Count < 3));
                }
            }

            List<string> reasons = AddReasonNames(handling);
            // minRatio is the smallest corner peak, so this requires every fast corner to reach
            // AeroGripMarginFraction on a track whose longest straight is under 600 m.
            bool lowMargin = fastCount > 0 && minRatio >= _settings.AeroGripMarginFraction && longestM < ShortStraightM;
            // The add candidate is evaluated when symptoms exist, or when fast corners and a
            // straight length are both known.
            bool addCandidate = handling != null || (fastCount > 0 && !double.IsNaN(longestM));
            if (addCandidate) {
                bool addTrigger = reasons.Count > 0 || lowMargin;
                // Severity is 1 for any unstable-at-speed reason, otherwise minRatio for the
                // low-margin case (for example, 0.93), otherwise 0.
                double addSeverity = !addTrigger ? 0d : reasons.Count > 0 ? 1d : minRatio;
                _history.Record(SetupSymptom.DownforceAddCandidate, -1, addSeverity);
                bool addMeasured = handling != null;
                foreach (SetupSymptom reason in AddReasons) {
                    if (handling == null || !handling.CanMeasure(reason)) {
                        addMeasured = false;
                    }
                }
                // Counts as measured whenever it triggers. A lap that does not trigger counts only
                // if every add reason is measurable, the fast windows are covered and the straight
                // length is finite.
                if (_settings.AeroAdvisorEnabled && (addTrigger || (addMeasured && fastMeasured && !double.IsNaN(longestM) && !double.IsInfinity(longestM)))) {
                    if (downforceSet == null) {
                        downforceSet = GearingAnalyzer.Symptoms(bag);
                    }
                    downforceSet.MarkMeasured(SetupSymptom.DownforceAddCandidate);
                }
                if (addTrigger && _settings.AeroAdvisorEnabled) {
                    string text = reasons.Count > 0 ? string.Format(Inv, "Unstable at speed: {0} in the fast speed band.{1} {2}", string.Join(", ", reasons), CalibrationSuffix(), PpNote) : string.Format(Inv, "The fast corners are at the grip limit (at least {0:0} %) and the longest straight is only {1:N0} m.{2} {3}", 100d * minRatio, longestM, CalibrationSuffix(), PpNote);
                    if (downforceSet == null) {
                        downforceSet = GearingAnalyzer.Symptoms(bag);
                    }
                    downforceSet.Add(_history.Observe(SetupSymptom.DownforceAddCandidate, -1, SetupPhase.Any, SpeedBand.High, addSeverity, text, trace.Tier, noRaceLaps));
                }
            }

            string message;
            if (fastCount == 0) {
                // When no fast corner yields a ratio, the message names the first missing input:
                // the grip envelope, then the corner map. Otherwise it reports that there are no
                // fast corners.
                message = grip == null || !grip.IsValid ? "Aero checks need the handling analyzer's grip envelope" : (map == null ? "Aero checks need corner coaching" : "No fast corners on this track");
            } else {
                message = string.Format(Inv, "Fast corners at {0:0} to {1:0} % of the grip limit; {2:0} % of the lap above 95 % of top speed{3}", 100d * minRatio, 100d * maxRatio, 100d * share, unstable ? "; unstable at speed" : "");
            }
            // Runs on every evaluated lap whatever the advice outcome, so the A/B buffer keeps
            // filling.
            UpdateAb(ctx, lap, trace, map, grip, topMs, car, contextChanged);
            return message;
        }

        /// <summary>
        /// Peak lateral-acceleration to grip-limit ratio for every high-speed-class corner
        /// with valid (or missing) corner metrics, taken over the corner's entry->exit
        /// window on the aligned map; samples without a positive grip limit are skipped.
        /// </summary>
        private void FastCornerRatios(LapTrace trace, AlignedLap aligned, CornerMap map, CornerMetricsSet metrics, GripEnvelope grip, out int count, out double minRatio, out double maxRatio) {
            // Count stays 0 and both ratios stay NaN when any input is missing; Evaluate treats
            // that as having no fast-corner data.
            count = 0;
            minRatio = double.NaN;
            maxRatio = double.NaN;
            if (grip == null || !grip.IsValid || map == null || map.Corners == null || aligned == null || trace.LatAccMs2 == null || trace.SpeedMs == null) {
                return;
            }
            for (int c = 0; c < map.Corners.Length; c++) {
                Corner corner = map.Corners[c];
                if (corner.SpeedClass != SpeedClass.High) {
                    continue;
                }
                // Metrics are matched by corner index. A corner with no metrics is still measured;
                // only a corner flagged invalid is skipped.
                CornerMetrics cm = metrics != null && metrics.Lap != null && c < metrics.Lap.Length ? metrics.Lap[c] : null;
                if (cm != null && !cm.Valid) {
                    continue;
                }
                double ratio = 0d;
                bool any = false;
                foreach (int i in Indices(aligned, corner.EntryS, corner.ExitS, map.LapLength, trace.Count)) {
                    // Each sample's ratio is the absolute lateral acceleration over the
                    // speed-dependent limit; for example, 12 m/s² against a 15 m/s² limit gives
                    // 0.8. The corner keeps its highest sample.
                    double limit = grip.LimitAt(trace.SpeedMs[i]);
                    if (limit <= 0d) {
                        continue;
                    }
                    any = true;
                    ratio = Math.Max(ratio, Math.Abs(trace.LatAccMs2[i]) / limit);
                }
                // A corner with no sample of positive limit is left out of count, which in turn
                // makes fastMeasured false in Evaluate.
                if (!any) {
                    continue;
                }
                count += 1;
                minRatio = double.IsNaN(minRatio) ? ratio : Math.Min(minRatio, ratio);
                maxRatio = double.IsNaN(maxRatio) ? ratio : Math.Max(maxRatio, ratio);
            }
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// True when every high-speed corner window lies on this lap's aligned map: finite
        /// entry and exit times, every sample in the window located with finite distance,
        /// time, speed and lateral acceleration, and for a window wrapping the start/finish
        /// line finite times at both ends of the lap.
        /// </summary>
        private static bool FastWindowsCovered(LapTrace trace, AlignedLap aligned, CornerMap map) {
            if (aligned == null || map == null || trace.TimeS == null || trace.SpeedMs == null || trace.LatAccMs2 == null) {
                return false;
            }
            foreach (Corner corner in map.Corners) {
                if (corner.SpeedClass != SpeedClass.High) {
                    continue;
                }
                if (!Finite(corner.EntryS) || !Finite(corner.ExitS) || !Finite(aligned.TimeAtRefS(corner.EntryS)) || !Finite(aligned.TimeAtRefS(corner.ExitS))) {
                    return false;
                }
                // Entry after exit means the window wraps the start/finish line, so both lap ends
                // must map to finite times.
                if (corner.EntryS > corner.ExitS) {
                    if (!Finite(aligned.TimeAtRefS(0d)) || !Finite(aligned.TimeAtRefS(map.LapLength))) {
                        return false;
                    }
                }
                bool any = false;
                foreach (int i in Indices(aligned, corner.EntryS, corner.ExitS, map.LapLength, trace.Count)) {
                    // Any unlocated sample or non-finite channel value inside a window fails the
                    // whole check.
                    if (aligned.Located[i] == 0 || !Finite(aligned.RefS[i]) || !Finite(trace.TimeS[i]) || !Finite(trace.SpeedMs[i]) || !Finite(trace.LatAccMs2[i])) {
                        return false;
                    }
                    any = true;
                }
                // An empty window also fails, because no sample backs that corner.
                if (!any) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Yields trace indices from the entry position up to, but excluding, the exit position,
        /// capped at count. A wrapping window such as 4800 m to 200 m on a 5000 m lap yields from
        /// the 4800 m index to the end, then from 0 up to the 200 m index.
        /// </summary>
        private static IEnumerable<int> Indices(AlignedLap aligned, double fromS, double toS, double lapLength, int count) {
            if (fromS <= toS) {
                for (int i = aligned.IndexAtRefS(fromS); i < Math.Min(count, aligned.IndexAtRefS(toS)); i++) {
                    yield return i;
                }
                yield break;
            }
            for (int i = aligned.IndexAtRefS(fromS); i < count; i++) {
                yield return i;
            }
            for (int i = 0; i < Math.Min(count, aligned.IndexAtRefS(toS)); i++) {
                yield return i;
            }
        }

        /// <summary>
        /// The first piece of evidence found decides; severities are not weighed.
        /// </summary>
        private static bool Unstable(SymptomSet handling, LapEvent[] events, LapTrace trace) {
            if (handling != null) {
                foreach (SymptomObservation observation in handling.All) {
                    // Accepts the high band and SpeedBand.Any, while AddReasonNames accepts only
                    // the high band.
                    if (Array.IndexOf(TrimBlockers, observation.Symptom) >= 0 && (observation.SpeedBand == SpeedBand.High || observation.SpeedBand == SpeedBand.Any)) {
                        return true;
                    }
                }
            }
            if (events != null && trace.SpeedMs != null) {
                foreach (LapEvent evt in events) {
                    // Events whose start index falls outside the trace are ignored rather than
                    // read.
                    if ((evt.Kind == LapEventKind.AsmActive || evt.Kind == LapEventKind.Countersteer) && evt.StartIndex >= 0 && evt.StartIndex < trace.Count && trace.SpeedMs[evt.StartIndex] > HighSpeedMps) {
                        return true;
                    }
                }
            }
            return false;
        }

        private static List<string> AddReasonNames(SymptomSet handling) {
            List<string> names = new List<string>();
            if (handling == null) {
                return names;
            }
            foreach (SymptomObservation observation in handling.All) {
                // Skips observations outside the high band and those with NotApplicable
                // confidence.
                if (Array.IndexOf(AddReasons, observation.Symptom) < 0 || observation.SpeedBand != SpeedBand.High || observation.Confidence == AdviceConfidence.NotApplicable) {
                    continue;
                }
                // Any reason other than the first three in AddReasons is named mid-corner
                // oversteer; repeated symptoms collapse to one name.
                string name = observation.Symptom == SetupSymptom.BrakingInstability ? "braking instability" : (observation.Symptom == SetupSymptom.LiftOffOversteer ? "lift-off oversteer" : (observation.Symptom == SetupSymptom.SnapOversteer ? "snap oversteer" : "mid-corner oversteer"));
                if (!names.Contains(name)) {
                    names.Add(name);
                }
            }
            return names;
        }

        /// <summary>
        /// Buffers this lap's time, phase-group times, top speed and grip envelope
        /// coefficients, and once a pending DownforceFront/DownforceRear journal entry has
        /// enough clean laps on both sides (at most AbMaxLapsPerSide each) reports the
        /// mean lap and group deltas with their Welch t. The first completed comparison
        /// per advice id turns the B2 change into a grip change at CalibrationSpeedMps and
        /// stores it with the top-speed change per car under gear.aeroStep*.
        /// </summary>
        private void UpdateAb(LapContext ctx, LapRecord lap, LapTrace trace, CornerMap map, GripEnvelope grip, double topMs, CarIdentity car, bool contextChanged) {
            if (IsOldSession(lap)) {
                return;
            }
            // Laps without a positive lap time are neither buffered nor compared.
            if (lap.LapTimeMs <= 0) {
                return;
            }
            // B0 and B2 are NaN without a valid grip envelope. That NaN spreads through the means
            // and calibrated values, each of which is saved only when not NaN.
            GaAeroLap entry = new GaAeroLap { Utc = lap.RecordedUtc, LapTimeS = lap.LapTimeMs / 1000d, TopSpeedKmh = topMs * 3.6d, B0 = grip != null && grip.IsValid ? grip.B0 : double.NaN, B2 = grip != null && grip.IsValid ? grip.B2 : double.NaN };
            GroupTimes(ctx.Aligned, map, out entry.StraightsS, out entry.FastCornersS, out entry.OtherCornersS);
            _laps.Add(entry);
            if (_laps.Count > BufferLaps) {
                _laps.RemoveAt(0);
            }
            // A lap from a changed car or track stays in the buffer, but no comparison runs on
            // that lap.
            if (contextChanged) {
                return;
            }
            if (ctx.Persistent == null) return;
            SetupJournal journal = ctx.Persistent.Get<SetupJournal>();
            JournalEntry pending = journal != null ? journal.Pending : null;
            if (pending == null || (pending.Setting != SetupSetting.DownforceFront && pending.Setting != SetupSetting.DownforceRear)) {
                return;
            }
            List<GaAeroLap> after = new List<GaAeroLap>();
            List<GaAeroLap> before = new List<GaAeroLap>();
            // The before side takes the newest laps recorded before the journal entry, walking
            // back. The after side takes the earliest laps at or after it, walking forward. Each
            // side is capped at AbMaxLapsPerSide.
            for (int i = _laps.Count - 1; i >= 0 && before.Count < AbMaxLapsPerSide; i--) {
                if (_laps[i].Utc < pending.Utc) {
                    before.Add(_laps[i]);
                }
            }
            for (int i = 0; i < _laps.Count && after.Count < AbMaxLapsPerSide; i++) {
                if (_laps[i].Utc >= pending.Utc) {
                    after.Add(_laps[i]);
                }
            }
            // At least two laps per side are required, since the variance behind Welch t needs
            // two; for example, SetupVerifyLaps 3 requires three on each side.
            int needed = Math.Max(2, _settings.SetupVerifyLaps);
            if (before.Count < needed || after.Count < needed) {
                _abText = string.Format(Inv, "Downforce A/B: {0} of {1} clean laps after the change, {2} before", Math.Min(after.Count, needed), needed, before.Count);
                return;
            }
            double lapDelta = Delta(before, after, l => l.LapTimeS, out double tOverall);
            double straightsDelta = Delta(before, after, l => l.StraightsS, out double tStraights);
            double cornersDelta = Delta(before, after, l => l.FastCornersS, out double tCorners);
            double otherDelta = Delta(before, after, l => l.OtherCornersS, out double _);
            string basis = string.Format(Inv, "Downforce A/B ({0} vs {1} laps): {2} s per lap (t = {3}, {4})", after.Count, before.Count, Signed(lapDelta), TText(tOverall), Label(tOverall));
            // Group deltas are appended only when all three are known; one lap with NaN group
            // times makes that group's mean NaN.
            if (!double.IsNaN(straightsDelta) && !double.IsNaN(cornersDelta) && !double.IsNaN(otherDelta)) {
                basis += string.Format(Inv, ". Straights {0} s, fast corners {1} s, other corners {2} s", Signed(straightsDelta), Signed(cornersDelta), Signed(otherDelta));
            }
            _abText = basis + ".";
            if (IsOldSession(lap)) {
                return;
            }
            // The A/B text is refreshed on every lap, but calibration runs only once per journal
            // entry.
            if (pending.AdviceId == _calibratedAdviceId) {
                return;
            }
            // Multiplying by sign expresses a Decrease step as the matching change for an Increase
            // step. A direction that is neither leaves the entry uncalibrated and its id
            // unrecorded.
            int sign = pending.Direction == SetupDirection.Increase ? 1 : (pending.Direction == SetupDirection.Decrease ? -1 : 0);
            if (sign == 0) {
                return;
            }
            double gripDelta = (Mean(after, l => l.B2) - Mean(before, l => l.B2)) * sign;
            double speed = (Mean(after, l => l.TopSpeedKmh) - Mean(before, l => l.TopSpeedKmh)) * sign;
            double c0 = Mean(before, l => l.B0), c2 = Mean(before, l => l.B2);
            double ref2 = CalibrationSpeedMps * CalibrationSpeedMps;
            // Relative grip change at 200 km/h: the B2 change times v² over the before laps' c0 +
            // c2·v². For example, c0 10, c2 0.001 and gripDelta 0.0002 give 100 × 0.0002 × 3086.4
            // / 13.086 ≈ 4.7 %.
            double ratio = 100d * gripDelta * ref2 / (c0 + c2 * ref2);
            // Stored before the profile write, so the in-memory calibration holds even without a
            // profile store or with an unknown car.
            _calibratedAdviceId = pending.AdviceId;
            _calibrationText = CalibrationText(ratio, speed);
            if (ctx.Profiles == null || car.Equals(CarIdentity.Unknown)) {
                return;
            }
            KeyValueFile kv = ctx.Profiles.LoadCar(car);
            if (!double.IsNaN(gripDelta)) {
                kv.Set("gear.aeroStepB2", gripDelta);
            }
            if (!double.IsNaN(ratio)) {
                kv.Set("gear.aeroStepGripPct", ratio);
            }
            if (!double.IsNaN(speed)) {
                kv.Set("gear.aeroStepTopSpeedKmh", speed);
            }
            kv.Set("gear.aeroStepAdviceId", pending.AdviceId);
            kv.SetUtc("gear.aeroStepUtc", lap.RecordedUtc);
            // Checked again so that a reset during calibration stops the car file from being
            // written and the result from being logged.
            if (IsOldSession(lap)) {
                return;
            }
            ctx.Profiles.SaveCar(car, kv);
            _log.Info("GearingAero: downforce A/B complete; " + _calibrationText);
        }

        /// <summary>
        /// Whole-group lap times from aligned progress: each corner's segment start to exit
        /// counts towards fast corners or other corners by its speed class, and its exit to
        /// the next corner's segment start towards straights. All three stay NaN when any
        /// span is unavailable.
        /// </summary>
        private static void GroupTimes(AlignedLap aligned, CornerMap map, out double straights, out double fast, out double other) {
            straights = double.NaN;
            fast = double.NaN;
            other = double.NaN;
            if (aligned == null || map == null || map.Corners == null || map.Corners.Length == 0 || aligned.RefS.Length == 0) {
                return;
            }
            double straightsSpan = 0d, fastSpan = 0d, otherSpan = 0d;
            int count = map.Corners.Length;
            for (int i = 0; i < count; i++) {
                Corner corner = map.Corners[i];
                // The index wraps, so the last corner's straight runs to the first corner's
                // segment start.
                Corner next = map.Corners[(i + 1) % count];
                double inside = Span(aligned, corner.SegmentStartS, corner.ExitS, map.LapLength);
                double outside = Span(aligned, corner.ExitS, next.SegmentStartS, map.LapLength);
                if (corner.SpeedClass == SpeedClass.High) {
                    fastSpan += inside;
                } else {
                    otherSpan += inside;
                }
                straightsSpan += outside;
            }
            // One sum catches a NaN from any span, since NaN spreads through addition.
            if (double.IsNaN(straightsSpan + fastSpan + otherSpan)) {
                return;
            }
            straights = straightsSpan;
            fast = fastSpan;
            other = otherSpan;
        }

        private static double Span(AlignedLap aligned, double fromS, double toS, double lapLength) {
            if (fromS <= toS) {
                return TimeAt(aligned, toS) - TimeAt(aligned, fromS);
            }
            // A wrapping span is the time from fromS to the lap end plus the time from the lap
            // start to toS; for example, 4800 m to 200 m adds the 4800 m to lapLength time and the
            // 0 to 200 m time.
            return TimeAt(aligned, lapLength) - TimeAt(aligned, fromS) + (TimeAt(aligned, toS) - TimeAt(aligned, 0d));
        }

        /// <summary>
        /// Time at a reference distance, with the distance clamped to the first and last
        /// aligned reference points.
        /// </summary>
        private static double TimeAt(AlignedLap aligned, double s) {
            float[] refS = aligned.RefS;
            double clamped = Math.Max((double)refS[0], Math.Min((double)refS[refS.Length - 1], s));
            return aligned.TimeAtRefS(clamped);
        }

        /// <summary>Mean after-minus-before and its Welch t.</summary>
        private static double Delta(List<GaAeroLap> before, List<GaAeroLap> after, Func<GaAeroLap, double> value, out double t) {
            double beforeMean = Mean(before, value);
            double afterMean = Mean(after, value);
            t = Signal.WelchT(afterMean, Variance(after, value, afterMean), after.Count, beforeMean, Variance(before, value, beforeMean), before.Count);
            return afterMean - beforeMean;
        }

        private static double Mean(List<GaAeroLap> laps, Func<GaAeroLap, double> value) {
            double sum = 0d;
            foreach (GaAeroLap lap in laps) {
                sum += value(lap);
            }
            return laps.Count > 0 ? sum / laps.Count : double.NaN;
        }

        private static double Variance(List<GaAeroLap> laps, Func<GaAeroLap, double> value, double mean) {
            // With fewer than two laps the variance is NaN, and it is passed to Signal.WelchT as
            // is.
            if (laps.Count < 2) {
                return double.NaN;
            }
            double sum = 0d;
            foreach (GaAeroLap lap in laps) {
                double d = value(lap) - mean;
                sum += d * d;
            }
            // Sample variance, dividing by n − 1.
            return sum / (laps.Count - 1);
        }

        /// <summary>
        /// Three decimals with an explicit sign, for example +0.412 or -0.087; zero is shown
        /// unsigned.
        /// </summary>
        private static string Signed(double seconds) => double.IsNaN(seconds) ? "n/a" : seconds.ToString("+0.000;-0.000;0.000", Inv);

        private static string TText(double t) => double.IsNaN(t) || double.IsInfinity(t) ? "n/a" : t.ToString("0.0", Inv);

        /// <summary>
        /// |t| under 2, or NaN, gives Low; 2 to 4 gives Medium; above 4 gives High. For example, t
        /// = −3.1 is Medium.
        /// </summary>
        private static string Label(double t) {
            double absolute = Math.Abs(t);
            if (double.IsNaN(absolute) || absolute < 2d) {
                return "Low";
            }
            return absolute <= 4d ? "Medium" : "High";
        }

        private static string CalibrationText(double gripPct, double topSpeedKmh) {
            if (double.IsNaN(gripPct) && double.IsNaN(topSpeedKmh)) {
                return "";
            }
            return string.Format(Inv, "Last downforce A/B on this car (per change towards more downforce, from the grip envelope): grip at 200 km/h {0} %, top speed {1} km/h.", double.IsNaN(gripPct) ? "n/a" : gripPct.ToString("+0.0;-0.0;0.0", Inv), double.IsNaN(topSpeedKmh) ? "n/a" : topSpeedKmh.ToString("+0.0;-0.0;0.0", Inv));
        }

        private string CalibrationSuffix() => _calibrationText.Length > 0 ? " " + _calibrationText : "";

        private void LoadCalibration(ProfileStore profiles, CarIdentity car) {
            // Cleared first, so a car without a stored result shows no calibration. The stored
            // advice id stops an entry that was already calibrated from being redone.
            _calibratedAdviceId = "";
            _calibrationText = "";
            if (profiles == null || car.Equals(CarIdentity.Unknown)) {
                return;
            }
            KeyValueFile kv = profiles.LoadCar(car);
            _calibratedAdviceId = kv.GetString("gear.aeroStepAdviceId", "");
            _calibrationText = CalibrationText(kv.GetDouble("gear.aeroStepGripPct", double.NaN), kv.GetDouble("gear.aeroStepTopSpeedKmh", double.NaN));
        }

        /// <summary>
        /// Calibration text and advice id are kept, since they belong to the car rather than the
        /// track.
        /// </summary>
        private void ClearTrackState() {
            _history.Clear();
            _unstable.Clear();
            _laps.Clear();
            _abText = "";
        }

        /// <summary>
        /// Copies the existing status and overwrites only the aero texts and the two top-advice
        /// slots, so fields set elsewhere are carried forward.
        /// </summary>
        private void Publish(string text) {
            StatusBoard board = _board;
            if (board == null) {
                return;
            }
            GearingAeroStatus existing = board.Get<GearingAeroStatus>();
            GearingAeroStatus next = existing != null ? existing.Copy() : new GearingAeroStatus();
            next.AeroText = text;
            next.AeroAbText = _abText;
            next.AeroCalibrationText = _calibrationText;
            SetupAdvice[] advice = _advisor != null ? _advisor.Current : null;
            next.GearingAdvice = GearingAeroStatus.TopAdvice(advice, false);
            next.AeroAdvice = GearingAeroStatus.TopAdvice(advice, true);
            board.Publish(next);
        }
    }

    /// <summary>Per-lap phase times, top speed and grip envelope values feeding the aero A/B evidence.</summary>
    internal sealed class GaAeroLap {
        public DateTime Utc;
        public double LapTimeS;
        /// <summary>
        /// The group times default to NaN, so a lap without an aligned map or corners leaves them
        /// unknown.
        /// </summary>
        public double StraightsS = double.NaN;
        public double FastCornersS = double.NaN;
        public double OtherCornersS = double.NaN;
        public double B0 = double.NaN;
        public double B2 = double.NaN;
        public double TopSpeedKmh = double.NaN;
    }

    internal sealed class BalanceLap {
        public bool Available;
        public TelemetryTier Tier;
        public float[] ExcessRad;
        public string Note = "";
        public double ThresholdScale = 1d;
        public double KLin = double.NaN;
    }
}
