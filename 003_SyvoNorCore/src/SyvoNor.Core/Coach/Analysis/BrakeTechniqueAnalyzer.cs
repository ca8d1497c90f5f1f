/*
 * Turns each completed lap into at most one brake-technique advice and a status board entry. For
 * every mapped corner it measures braking on the lap and on the reference lap, and keeps clean,
 * valid samples in a short history for each corner. It then tests each corner that was remembered
 * this lap against ordered rules: lock-up, early release, slow application, low peak, long trail.
 * The best candidate is queued as feedback with its evidence windows and decision metrics.
 * History, repeat blocking and last advice are cleared when the session, the track or car, or the
 * corner map version changes; OnSessionReset only sets a flag, and the next lap from the new
 * session acts on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>The earned brake-technique coach. Validated lap evidence recognises a repeated lock-up,
    /// a release far earlier or slow application, a materially lower peak, or a much longer trail.</summary>
    /// <example>Two of the last three laps show a front lock-up in a corner, so it then says that
    /// corner with "front lock-up, ease the first pressure".</example>
    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "FrameContext and LapContext are non-null by construction in CoachEngine")]
    public sealed class BrakeTechniqueAnalyzer : CoachAnalyzer
    {
        /// <summary>
        /// Each corner's history holds at most max(HistoryLaps, BrakeTechniqueMinLaps) samples, and
        /// the oldest is dropped first.
        /// </summary>
        private const int HistoryLaps = 5;
        // A topic stays silent until evidence repeats, is large enough and is not session noise.
        private const double MinRobustT = 2.0;
        /// <summary>
        /// A robust t above this gives "High" confidence, otherwise "Medium"; windows under three
        /// laps skip the MinRobustT gate entirely.
        /// </summary>
        private const double HighConfidenceT = 4.0;
        /// <summary>
        /// Lock-ups are counted over the last min(3, history) samples, including those older than
        /// the confirming window, and one axle must lock on at least LockupMinLaps of them.
        /// </summary>
        private const int LockupWindowLaps = 3;
        private const int LockupMinLaps = 2;
        /// <summary>
        /// These thresholds apply to every lap in the window, not to the median: one lap below the
        /// threshold silences the rule.
        /// </summary>
        private const double EarlyReleaseMinM = 20.0;
        private const double SlowApplicationMinS = 0.15;
        private const double LowPeakMinPoints = 15.0;
        private const double LowPeakReferenceMinPct = 90.0;
        /// <summary>
        /// The same spoken text for the same corner is suppressed while the lap gap since it was
        /// said is 0 to 2.
        /// </summary>
        private const int RepeatBlockLaps = 2;

        private readonly CoachSettings _settings;
        /// <summary>
        /// Keyed by corner id; ids are only comparable within one map version, track and car.
        /// </summary>
        private readonly Dictionary<int, List<ZoneSample>> _history = new Dictionary<int, List<ZoneSample>>();
        /// <summary>
        /// Keyed by the feedback topic "bt:c&lt;corner id&gt;" and used only for repeat blocking.
        /// </summary>
        private readonly Dictionary<string, SaidMessage> _said = new Dictionary<string, SaidMessage>(StringComparer.Ordinal);
        private TrackKey _track;
        private CarIdentity _car;
        /// <summary>
        /// Starts at int.MinValue so a real map version normally differs from it and is adopted on
        /// the first evaluated lap.
        /// </summary>
        private int _mapVersion = int.MinValue;
        /// <summary>
        /// Set to 1 by OnSessionReset and cleared atomically by the next accepted lap, which then
        /// clears history on the lap path.
        /// </summary>
        private int _resetRequested;
        /// <summary>
        /// UTC ticks of the last reset; laps recorded at or before this instant belong to the old
        /// session and are ignored.
        /// </summary>
        private long _sessionStartedUtcTicks;
        /// <summary>
        /// Frame wall time is stored as the bit pattern of a double so Interlocked can write and
        /// read it as one long.
        /// </summary>
        private long _lastWallMsBits;
        /// <summary>
        /// Carried into every status built by NewStatus until ForgetHistory empties it.
        /// </summary>
        private string _lastAdvice = "";

        public BrakeTechniqueAnalyzer(CoachSettings settings)
        {
            _settings = settings;
        }

        public override string Name
        {
            get { return "BrakeTechnique"; }
        }

        public override int Order
        {
            get { return 350; }
        }

        public override void OnSessionReset()
        {
            // The start time is written before the flag, so by the time a lap sees the flag the
            // new session boundary is already in place.
            Interlocked.Exchange(ref _sessionStartedUtcTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _resetRequested, 1);
        }

        public override void OnFrame(FrameContext ctx)
        {
            // Only the latest frame time is kept; it stamps the next queued feedback message.
            Interlocked.Exchange(ref _lastWallMsBits, BitConverter.DoubleToInt64Bits(ctx.WallTimeMs));
        }

        public override void OnLapCompleted(LapContext ctx)
        {
            LapRecord lap = ctx.Lap;
            // Old-session laps return before the reset flag is read, so the flag stays pending
            // until a lap from the new session arrives.
            if (IsOldSession(lap)) return;
            // Per-lap settings win; the constructor settings are only a fallback.
            CoachSettings settings = ctx.Settings ?? _settings;
            if (Interlocked.Exchange(ref _resetRequested, 0) != 0) ForgetHistory();
            // A null lap is reported as lap -1 in the status.
            int lapNumber = lap != null ? lap.LapNumber : -1;
            if (!settings.BrakeTechniqueEnabled)
            {
                // "Off" is published even when the lap or its trace is missing.
                Publish(ctx, NewStatus(lapNumber, "Off", -1));
                return;
            }
            if (lap == null || lap.Trace == null) return;

            // Static Equals tolerates nulls, so a first lap with a set track or car also clears
            // the (empty) history.
            if (!Equals(lap.Track, _track) || !Equals(lap.Car, _car))
            {
                ForgetHistory();
                _track = lap.Track;
                _car = lap.Car;
            }

            // Gives -1 when the trace cannot show lock-ups, otherwise the lock-up event count for
            // the lap.
            int lockups = CountLockups(lap.Trace, ctx.Events);
            if (ctx.Aligned == null)
            {
                Publish(ctx, NewStatus(lapNumber, "Waiting for a reference lap", lockups));
                return;
            }
            // Corner metrics come from another producer's results for this lap; without them no
            // zone can be located.
            CornerMetricsSet set = ctx.Results != null ? ctx.Results.Get<CornerMetricsSet>() : null;
            if (set == null || set.Map == null || set.Map.Corners == null || set.Lap == null)
            {
                Publish(ctx, NewStatus(lapNumber, "Needs corner coaching", lockups));
                return;
            }
            // A re-detected track changes ids and alignment, so earlier corners cannot be compared.
            if (set.Map.Version != _mapVersion)
            {
                ForgetHistory();
                _mapVersion = set.Map.Version;
            }

            // Unclean laps are still measured for the status but never enter history.
            bool remember = lap.IsClean;
            AlignedLap reference = ctx.ReferenceAligned;
            // The reference lap gets derivatives only when its sample rate reaches
            // MinHzForDerivatives; the current lap uses the context's own flag.
            bool referenceDerivatives = reference != null && reference.Trace != null &&
                                        reference.Trace.SampleHz >= settings.MinHzForDerivatives;
            Corner[] corners = set.Map.Corners;
            var zones = new List<BrakeTechniqueMetrics>();
            var referenceZones = new List<BrakeTechniqueMetrics>();
            var rememberedCorners = new List<int>();
            for (int index = 0; index < corners.Length; index++)
            {
                Corner corner = corners[index];
                // set.Lap may be shorter than the corner list; corners past its end count as
                // unmeasured.
                CornerMetrics measured = index < set.Lap.Length ? set.Lap[index] : null;
                // A NaN brake onset means no braking zone at this corner, so it yields no zone and
                // no sample.
                if (corner == null || measured == null || double.IsNaN(measured.BrakeOnS)) continue;
                // The next corner's brake onset bounds the trail so a following braking zone is
                // not counted as trail.
                BrakeTechniqueMetrics zone = BrakeTechniqueMetrics.Measure(
                    ctx.Aligned, corner, measured, ctx.Events, ctx.DerivativesAllowed, settings,
                    NextBrakeOnS(set.Lap, index, measured.BrakeOffS));
                CornerMetrics expected = set.Reference != null && index < set.Reference.Length ?
                    set.Reference[index] : null;
                BrakeTechniqueMetrics referenceZone = BrakeTechniqueMetrics.Measure(
                    reference, corner, expected, null, referenceDerivatives, settings,
                    expected != null ? NextBrakeOnS(set.Reference, index, expected.BrakeOffS) : double.NaN);
                zones.Add(zone);
                referenceZones.Add(referenceZone);
                // IsOldSession is checked again because a reset can land while corners are still
                // being measured.
                if (remember && measured.Valid && zone.Valid && !IsOldSession(lap))
                {
                    Remember(corner.Id, new ZoneSample(lap, zone, referenceZone, measured.SegmentDeltaS), settings.BrakeTechniqueMinLaps);
                    rememberedCorners.Add(corner.Id);
                }
            }

            // Only corners remembered on this lap can produce advice, so a corner skipped this lap
            // stays silent even with old history.
            Candidate best = null;
            foreach (int id in rememberedCorners)
            {
                Candidate candidate = Evaluate(id, _history[id], settings);
                // A recently said candidate is dropped before comparison, letting a different
                // corner or phrase speak instead.
                if (candidate == null || RecentlySaid(candidate, lapNumber)) continue;
                if (best == null || candidate.Beats(best)) best = candidate;
            }
            if (best != null && ctx.Feedback != null && !IsOldSession(lap))
            {
                double wallNow = BitConverter.Int64BitsToDouble(Interlocked.Read(ref _lastWallMsBits));
                string topic = "bt:c" + best.CornerId.ToString(CultureInfo.InvariantCulture);
                ctx.Feedback.Enqueue(new FeedbackMessage(
                    topic, FeedbackTopic.BrakeTechnique, best.Priority, best.IsKeyCorrection, best.CornerId,
                    lapNumber, best.Spoken, best.Display, wallNow, settings.MessageMaxAgeMs, FeedbackWindow.DrivingGap, Earcon.None, true,
                    lap.SessionGeneration, EvidenceSnapshots.SourceId(lap)));
                // Evaluate returned a candidate, so the history holds at least the confirming laps
                // and the ranges below stay in bounds.
                var history = _history[best.CornerId];
                int evidenceLaps = Math.Max(1, settings.BrakeTechniqueMinLaps);
                // Lock-up advice extends the evidence to the lock-up window; for example min laps
                // 2 and history 5 give max(2, min(3, 5)) = 3 laps.
                if (best.Spoken.IndexOf("lock-up", StringComparison.OrdinalIgnoreCase) >= 0)
                    evidenceLaps = Math.Max(evidenceLaps, Math.Min(LockupWindowLaps, history.Count));
                List<ZoneSample> given = history.GetRange(history.Count - evidenceLaps, evidenceLaps);
                ProducerEvidenceWindows.Publish(ctx, topic, given.ConvertAll(x => x.Evidence));
                // Same window Evaluate used for the non-lock-up rules, so the reported statistics
                // match the decision.
                List<ZoneSample> effective = history.GetRange(history.Count - Math.Max(1, settings.BrakeTechniqueMinLaps), Math.Max(1, settings.BrakeTechniqueMinLaps));
                // Same lock-up window as Evaluate; the statistics below are computed for every
                // rule, whichever one fired.
                List<ZoneSample> lockupLaps = history.GetRange(history.Count - Math.Min(3, history.Count), Math.Min(3, history.Count));
                ProducerEvidenceWindows.Decision(ctx, topic,
                    new List<EvidenceMetric>
                    {
                        new EvidenceMetric("confirming laps", Math.Max(1, settings.BrakeTechniqueMinLaps), "laps"),
                        new EvidenceMetric("lockup window", LockupWindowLaps, "laps"),
                        new EvidenceMetric("lockup laps needed", LockupMinLaps, "laps"),
                        new EvidenceMetric("early release", EarlyReleaseMinM, "m"),
                        new EvidenceMetric("slow application", SlowApplicationMinS, "s"),
                        new EvidenceMetric("low peak difference", LowPeakMinPoints, "%"),
                        new EvidenceMetric("low peak reference minimum", LowPeakReferenceMinPct, "%"),
                        new EvidenceMetric("trail minimum delta", settings.TrailMinDeltaM, "m"),
                        new EvidenceMetric("minimum robust t", MinRobustT, "t"),
                        new EvidenceMetric("high confidence robust t", HighConfidenceT, "t"),
                    },
                    new List<EvidenceMetric>
                    {
                        new EvidenceMetric("median segment delta", Median(effective,x=>x.SegmentDeltaS), "s"),
                        new EvidenceMetric("front lockup laps", lockupLaps.FindAll(x=>x.Lap.LockupsFront>0).Count, "laps"),
                        new EvidenceMetric("rear lockup laps", lockupLaps.FindAll(x=>x.Lap.LockupsRear>0).Count, "laps"),
                        new EvidenceMetric("early release robust t", RobustT(effective,x=>x.Ref.BrakeOffS-x.Lap.BrakeOffS), "t"),
                        new EvidenceMetric("application robust t", RobustT(effective,x=>x.Lap.TimeToPeakS-x.Ref.TimeToPeakS), "t"),
                        new EvidenceMetric("peak robust t", RobustT(effective,x=>x.Ref.PeakPct-x.Lap.PeakPct), "t"),
                        new EvidenceMetric("trail robust t", RobustT(effective,x=>x.Lap.TrailM-x.Ref.TrailM), "t"),
                    }, 0L);
                // Keyed by topic, so only the latest text per corner is remembered for repeat
                // blocking.
                _said[topic] = new SaidMessage(lapNumber, best.Spoken);
                _lastAdvice = best.Display;
            }

            // StateText reads history after this lap's samples were added, so the lap just driven
            // counts toward "Ready".
            BrakeTechniqueStatus status = NewStatus(lapNumber, StateText(lap.IsClean, zones.Count, settings), lockups);
            status.Zones = zones.ToArray();
            status.ReferenceZones = referenceZones.ToArray();
            // Scans from the end, so the status shows the last valid zone in corner order.
            for (int index = zones.Count - 1; index >= 0; index--)
            {
                BrakeTechniqueMetrics zone = zones[index];
                if (!zone.Valid) continue;
                status.LastCornerId = zone.CornerId;
                status.TrailM = zone.TrailM;
                status.PeakPct = zone.PeakPct;
                status.TimeToPeakS = zone.TimeToPeakS;
                status.ReleaseSmoothness = zone.ReleaseSmoothness;
                break;
            }
            // Skipped when a reset arrived during processing, so a stale status cannot overwrite
            // the new session's.
            if (!IsOldSession(lap)) Publish(ctx, status);
        }

        private bool IsOldSession(LapRecord lap)
        {
            // The lap time is converted to UTC ticks; a lap stamped exactly at the reset instant
            // counts as old.
            return lap != null && lap.RecordedUtc.ToUniversalTime().Ticks <= Interlocked.Read(ref _sessionStartedUtcTicks);
        }

        private Candidate Evaluate(int cornerId, List<ZoneSample> h, CoachSettings s)
        {
            // A setting of 0 or less still requires one lap.
            int required = Math.Max(1, s.BrakeTechniqueMinLaps);
            if (h.Count < required) return null;
            List<ZoneSample> last = h.GetRange(h.Count - required, required);
            // The median segment delta, ignoring NaN, is the time loss that ranks candidates
            // across corners.
            double loss = Median(last, z => z.SegmentDeltaS);
            string confidence;

            // 1 — a repeated lock-up is always the first advice to give.
            int recent = Math.Min(LockupWindowLaps, h.Count);
            int front = 0;
            int rear = 0;
            for (int index = h.Count - recent; index < h.Count; index++)
            {
                if (h[index].Lap.LockupsFront > 0) front++;
                if (h[index].Lap.LockupsRear > 0) rear++;
            }
            if (front >= LockupMinLaps || rear >= LockupMinLaps)
            {
                bool isFront = front >= rear;
                int repeated = isFront ? front : rear;
                confidence = repeated == recent ? "High" : "Medium";
                string prose = string.Format(CultureInfo.InvariantCulture, "lock-up on {0} of the last {1} laps", repeated, recent);
                return new Candidate(cornerId, FeedbackPriority.Correction, true,
                    isFront ? "front lock-up, ease the first pressure" : "rear lock-up", prose, confidence, loss);
            }

            // 2 — a release much earlier than the reference where the car is slower.
            if (AllAndConsistent(last, z => z.Ref.BrakeOffS - z.Lap.BrakeOffS, EarlyReleaseMinM,
                    z => z.Lap.MinSpeedMs < z.Ref.MinSpeedMs, out confidence))
            {
                string prose = string.Format(CultureInfo.InvariantCulture, "released {0:0} m before the reference", Median(last, z => z.Ref.BrakeOffS - z.Lap.BrakeOffS));
                return new Candidate(cornerId, FeedbackPriority.Advice, false,
                    "hold the brake a little longer into the turn", prose, confidence, loss);
            }

            // 3 — slower pressure build-up rather than a late release.
            if (AllAndConsistent(last, z => z.Lap.TimeToPeakS - z.Ref.TimeToPeakS, SlowApplicationMinS, z => true, out confidence))
            {
                string prose = string.Format(CultureInfo.InvariantCulture, "{0:0.00} s slower to peak pressure", Median(last, z => z.Lap.TimeToPeakS - z.Ref.TimeToPeakS));
                return new Candidate(cornerId, FeedbackPriority.Advice, false,
                    "squeeze harder at the start", prose, confidence, loss);
            }

            // 4 — the reference reached much more pressure while slowing.
            if (AllAndConsistent(last, z => z.Ref.PeakPct - z.Lap.PeakPct, LowPeakMinPoints, z => z.Ref.PeakPct >= LowPeakReferenceMinPct, out confidence))
            {
                string prose = string.Format(CultureInfo.InvariantCulture, "peak {0:0} % against {1:0} %", Median(last, z => z.Lap.PeakPct), Median(last, z => z.Ref.PeakPct));
                return new Candidate(cornerId, FeedbackPriority.Advice, false,
                    "brake harder at the start", prose, confidence, loss);
            }

            // 5 — within the earned and configurable trail threshold, still much longer.
            if (AllAndConsistent(last, z => z.Lap.TrailM - z.Ref.TrailM, s.TrailMinDeltaM, z => z.Lap.MinSpeedMs < z.Ref.MinSpeedMs, out confidence))
            {
                string prose = string.Format(CultureInfo.InvariantCulture, "trail {0:0} m longer than the reference", Median(last, z => z.Lap.TrailM - z.Ref.TrailM));
                return new Candidate(cornerId, FeedbackPriority.Advice, false,
                    "release the brake earlier", prose, confidence, loss);
            }
            return null;
        }

        private static double RobustT(List<ZoneSample> samples, Func<ZoneSample, double> value)
        {
            double[] values = samples.ConvertAll(x => value(x)).ToArray();
            // Unlike Median, NaN values are passed through unchanged to the robust t.
            return Signal.RobustT(values, values.Length);
        }

        // "Confidence" is a t-like noise ratio, never a probability. Enough laps and sufficient size
        // are required before the app earns medium or high confidence.
        private static bool AllAndConsistent(List<ZoneSample> last, Func<ZoneSample, double> delta,
            double threshold, Func<ZoneSample, bool> condition, out string confidence)
        {
            // Confidence stays empty whenever the method returns false.
            confidence = "";
            double[] values = new double[last.Count];
            for (int index = 0; index < last.Count; index++)
            {
                double value = delta(last[index]);
                // The negated comparison makes a NaN delta fail the rule as well as a small one.
                if (!(value >= threshold) || !condition(last[index])) return false;
                values[index] = value;
            }
            // One lap gives t = NaN and so "Medium"; two laps compute t but do not gate on it;
            // three or more must exceed MinRobustT.
            double t = values.Length >= 2 ? Signal.RobustT(values, values.Length) : double.NaN;
            if (values.Length >= 3 && !(t > MinRobustT)) return false;
            // For example deltas of 25, 30 and 28 m with t = 5 pass the gate and give "High".
            confidence = t > HighConfidenceT ? "High" : "Medium";
            return true;
        }

        private static double Median(List<ZoneSample> samples, Func<ZoneSample, double> value)
        {
            double[] values = new double[samples.Count];
            int count = 0;
            foreach (ZoneSample sample in samples)
            {
                double measured = value(sample);
                // NaN values are skipped and count tracks how many valid values Signal.Median
                // should read.
                if (!double.IsNaN(measured)) values[count++] = measured;
            }
            // An all-NaN or empty input yields NaN, which Candidate turns into the lowest possible
            // loss.
            return count > 0 ? Signal.Median(values, count) : double.NaN;
        }

        /// <summary>A hairpin's low speed must not be read as braking into it. The trail ends where the
        /// next distinct braking zone begins, as the trail detector does.</summary>
        private static double NextBrakeOnS(CornerMetrics[] metrics, int index, double brakeOffS)
        {
            if (metrics == null) return double.NaN;
            // Returns the first later corner whose brake onset lies beyond this release, skipping
            // corners without braking or whose onset falls inside this zone; NaN if none.
            for (int candidate = index + 1; candidate < metrics.Length; candidate++)
            {
                CornerMetrics next = metrics[candidate];
                if (next != null && !double.IsNaN(next.BrakeOnS) && next.BrakeOnS > brakeOffS) return next.BrakeOnS;
            }
            return double.NaN;
        }

        private bool RecentlySaid(Candidate c, int lapNumber)
        {
            SaidMessage last;
            if (!_said.TryGetValue("bt:c" + c.CornerId.ToString(CultureInfo.InvariantCulture), out last)) return false;
            // Said on lap 7 blocks laps 7 to 9 and allows lap 10; a negative gap or different
            // wording never blocks.
            int gap = lapNumber - last.LapNumber;
            return gap >= 0 && gap <= RepeatBlockLaps && string.Equals(last.SpokenText, c.Spoken, StringComparison.Ordinal);
        }

        private void Remember(int cornerId, ZoneSample sample, int requiredLaps)
        {
            List<ZoneSample> samples;
            if (!_history.TryGetValue(cornerId, out samples))
            {
                // Capacity of HistoryLaps + 1 covers the brief overshoot before trimming.
                samples = new List<ZoneSample>(HistoryLaps + 1);
                _history[cornerId] = samples;
            }
            samples.Add(sample);
            while (samples.Count > Math.Max(HistoryLaps, requiredLaps)) samples.RemoveAt(0);
        }

        private string StateText(bool clean, int zoneCount, CoachSettings s)
        {
            if (!clean) return "Last lap not clean: not counted";
            if (zoneCount == 0) return "No braking zones found";
            int required = Math.Max(1, s.BrakeTechniqueMinLaps);
            int accumulated = 0;
            // Progress is the longest history of any corner, so one well-covered corner can report
            // "Ready".
            foreach (List<ZoneSample> samples in _history.Values)
            {
                if (samples.Count > accumulated) accumulated = samples.Count;
            }
            // With 2 of 3 required laps this gives "Collecting 2/3 laps".
            return accumulated >= required ? "Ready" : string.Format(CultureInfo.InvariantCulture, "Collecting {0}/{1} laps", accumulated, required);
        }

        private BrakeTechniqueStatus NewStatus(int lapNumber, string state, int lockupEvents)
        {
            // LastAdvice is the display text of the last queued advice, not necessarily advice
            // from this lap.
            return new BrakeTechniqueStatus { LapNumber = lapNumber, State = state, LockupEvents = lockupEvents, LastAdvice = _lastAdvice };
        }

        private static void Publish(LapContext ctx, BrakeTechniqueStatus status)
        {
            // Without a board the status is dropped silently.
            if (ctx.Board != null) ctx.Board.Publish(status);
        }

        private static int CountLockups(LapTrace trace, LapEvent[] events)
        {
            // -1 tells the status that lock-ups cannot be detected, as distinct from zero
            // lock-ups.
            if (!BrakeTechniqueMetrics.LockupsCanBeDetected(trace)) return -1;
            int count = 0;
            if (events != null)
            {
                foreach (LapEvent item in events)
                {
                    if (item != null && item.Kind == LapEventKind.Lockup) count++;
                }
            }
            return count;
        }

        private void ForgetHistory()
        {
            // Called on session reset, track or car change and map version change; the map version
            // itself is kept.
            _history.Clear();
            _said.Clear();
            _lastAdvice = "";
        }

        /// <summary>
        /// One corner's lap and reference metrics plus an evidence snapshot built once when the
        /// sample is stored.
        /// </summary>
        private sealed class ZoneSample
        {
            public ZoneSample(LapRecord source, BrakeTechniqueMetrics lap,
                BrakeTechniqueMetrics reference, double segmentDeltaS)
            {
                LapNumber = source.LapNumber;
                Evidence = EvidenceSnapshots.Lap(source, true);
                // Marks the format of the decision inputs recorded in this snapshot.
                Evidence.DecisionInputsVersion = 1;
                EvidenceSnapshots.Technique(Evidence.Observations, lap);
                EvidenceSnapshots.Technique(Evidence.ReferenceObservations, reference);
                EvidenceSnapshots.Add(Evidence.Observations, "segment delta", segmentDeltaS, "s");
                Lap = lap;
                Ref = reference;
                SegmentDeltaS = segmentDeltaS;
            }
            public EvidenceSample Evidence { get; }
            public int LapNumber { get; }
            public BrakeTechniqueMetrics Lap { get; }
            public BrakeTechniqueMetrics Ref { get; }
            public double SegmentDeltaS { get; }
        }

        /// <summary>
        /// The lap number and exact spoken text of the last advice for one topic, used by
        /// RecentlySaid.
        /// </summary>
        private sealed class SaidMessage
        {
            public SaidMessage(int lapNumber, string spokenText)
            {
                LapNumber = lapNumber;
                SpokenText = spokenText;
            }

            public int LapNumber { get; }
            public string SpokenText { get; }
        }

        /// <summary>A validated advice and whether it outweighs another: the larger median time loss,
        /// then the higher priority, then the earlier corner.</summary>
        private sealed class Candidate
        {
            /// <summary>
            /// The spoken phrase is prefixed with the corner's name; Display adds the evidence and
            /// confidence for the screen.
            /// </summary>
            public Candidate(int cornerId, FeedbackPriority priority, bool isKeyCorrection,
                string phrase, string evidence, string confidence, double loss)
            {
                CornerId = cornerId;
                Priority = priority;
                IsKeyCorrection = isKeyCorrection;
                Spoken = PhraseBook.Join(PhraseBook.Corner(cornerId), phrase);
                Display = Spoken + " (" + evidence + "; confidence " + confidence + ")";
                // A NaN loss becomes negative infinity so it loses to any candidate with a
                // measured loss.
                Loss = double.IsNaN(loss) ? double.NegativeInfinity : loss;
            }

            public int CornerId { get; }

            public FeedbackPriority Priority { get; }

            public bool IsKeyCorrection { get; }

            public string Spoken { get; }

            public string Display { get; }

            public double Loss { get; }

            public bool Beats(Candidate other)
            {
                // Greater loss wins first, then the smaller FeedbackPriority value, then the lower
                // corner id.
                if (Loss != other.Loss) return Loss > other.Loss;
                if (Priority != other.Priority) return Priority < other.Priority;
                return CornerId < other.CornerId;
            }
        }
    }
}
