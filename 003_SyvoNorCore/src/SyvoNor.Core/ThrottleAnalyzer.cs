/*
 * Turns each completed lap's throttle trace into per-corner metrics, sets them against the
 * reference lap's own metrics, and speaks coaching only when the same exit problem repeats on
 * recent clean laps. OnSessionReset and OnReferenceChanged only bump counters. OnLapCompleted
 * applies those counters under _sessionGate before it touches history, so a reset takes effect on
 * the next lap pass. A session generation plus a start tick guard every publish, so a lap from a
 * superseded session is dropped. The TCS cut direction is learned from running totals over clean
 * laps, and a sign change clears history. Speak needs three agreeing laps per corner, and Diagnose
 * then returns the first rule that matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Reads applied throttle as a corner-exit signal and runs the shared producer contract.
    /// Exit loss comes from the aligned lap and reference traces; the corner's segment delta is the
    /// fallback if aligned evidence is unavailable.
    /// </summary>
    public sealed class ThrottleAnalyzer : CoachAnalyzer
    {
        /// <summary>
        /// Remember trims each corner's history to this many entries, and Speak needs exactly this
        /// many, so a corner is spoken about only after three valid clean laps.
        /// </summary>
        internal const int ConfirmLaps = 3;
        /// <summary>
        /// Only this many of the confirming laps need wheelspin events, not all of them.
        /// </summary>
        internal const int WheelspinLapsNeeded = 2;
        /// <summary>
        /// Speak returns once this many messages were enqueued for one lap, so lower-ranked
        /// candidates are dropped.
        /// </summary>
        internal const int MessagesPerLapCap = 2;
        /// <summary>
        /// Same corner and same text stay silent while the lap gap is at most this: spoken on lap
        /// 5, it is skipped on laps 6 and 7 and allowed again on lap 8.
        /// </summary>
        internal const int RepeatWithinLaps = 2;
        /// <summary>
        /// Full throttle counts as late only when the lap is this much further down the corner than the
        /// reference.
        /// </summary>
        internal const double LateFullThrottleM = 15.0;
        /// <summary>How much slower, in km/h, the lap must leave the corner than the reference.</summary>
        internal const double ExitSpeedLowerKmh = 2.0;
        /// <summary>
        /// TcsExitShare must be strictly above this on every confirming lap.
        /// </summary>
        internal const double HeavyTcsShare = 0.30;
        /// <summary>Reversals, with smoothness no better than this, read as pumping.</summary>
        internal const int PumpingMinReversals = 2;
        /// <summary>
        /// Smoothness must be strictly below this on every confirming lap.
        /// </summary>
        internal const double PumpingMaxSmoothness = 0.6;
        /// <summary>
        /// HesitationDeltaS must be at least this, in seconds, on every confirming lap.
        /// </summary>
        internal const double HesitationLongerS = 0.30;
        internal const double MinRobustT = 2.0;
        /// <summary>
        /// Zero until learned; history is cleared only when the learned direction crosses between
        /// negative and non-negative.
        /// </summary>
        internal const int InitialTcsDirection = 0;

        private readonly CoachSettings _settings;
        /// <summary>
        /// Optional hook, null from the public constructor, run after each TCS learning step
        /// outside the lock.
        /// </summary>
        private readonly Action _afterTcsLearning;

        /// <summary>
        /// The direction TCS cut throttle in, once learned from the record so far.
        /// </summary>
        private int _tcsDirection = InitialTcsDirection;
        /// <summary>
        /// Generation counter raised by OnSessionReset; ApplyResets compares it with
        /// _seenSessionResets to clean up once per reset.
        /// </summary>
        private int _sessionResets;
        /// <summary>
        /// UTC ticks of the latest reset; IsCurrent rejects laps recorded at or before it.
        /// </summary>
        private long _sessionStartedUtcTicks;
        /// <summary>
        /// Counts null reference notifications; ApplyResets handles each new count once via
        /// _seenReferenceDrops.
        /// </summary>
        private int _referenceDrops;
        private int _seenSessionResets;
        private int _seenReferenceDrops;
        /// <summary>
        /// NaN until the first frame; Speak then stamps messages with 0.
        /// </summary>
        private double _lastWallMs = double.NaN;
        private readonly object _sessionGate = new object();
        /// <summary>
        /// Running totals fed to LearnTcsDirection on every lap pass.
        /// </summary>
        private long _tcsInputHigher;
        private long _tcsAppliedHigher;
        /// <summary>
        /// Track, car and map version joined with "|"; a change clears history and the reference
        /// cache.
        /// </summary>
        private string _historyKey = "";
        /// <summary>
        /// int.MinValue sentinels force the first ReferenceMetrics call to compute.
        /// </summary>
        private int _referenceMapVersion = int.MinValue;
        private int _referenceDirection = int.MinValue;
        /// <summary>
        /// Identity of the reference record, or of the aligned reference lap when there is no
        /// record; compared by reference, not value.
        /// </summary>
        private object _referenceKey;
        private AlignedLap _referenceAligned;
        private ThrottleMetrics[] _referenceMetrics;
        /// <summary>
        /// Prepared reference throttle signal, used to check whether the reference stayed full
        /// through a lift.
        /// </summary>
        private float[] _referenceHeld;
        /// <summary>
        /// Corner id to its most recent valid metrics, oldest first, at most ConfirmLaps long.
        /// </summary>
        private readonly Dictionary<int, List<ThrottleMetrics>> _history = new Dictionary<int, List<ThrottleMetrics>>();
        /// <summary>
        /// Speak topic to the lap and text last spoken for it, used to hold back repeats.
        /// </summary>
        private readonly Dictionary<string, SpokenEntry> _spoken = new Dictionary<string, SpokenEntry>();

        public ThrottleAnalyzer(CoachSettings settings) : this(settings, null) { }

        internal ThrottleAnalyzer(CoachSettings settings, Action afterTcsLearning)
        {
            // Null settings throw here; these settings are the fallback when a lap context has
            // none.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _afterTcsLearning = afterTcsLearning;
        }

        public override string Name => "Throttle";
        public override int Order => 300;
        public override TelemetryChannels RequiredChannels => TelemetryChannels.Throttle;
        /// <summary>
        /// Volatile read lets callers on other threads see the learned direction without taking the
        /// lock.
        /// </summary>
        public int TcsCutDirection => Volatile.Read(ref _tcsDirection);

        public override void OnSessionReset()
        {
            // The tick and the counter change together under the gate that IsCurrent is checked
            // under, so a lap pass never sees one without the other.
            lock (_sessionGate)
            {
                System.Threading.Interlocked.Exchange(ref _sessionStartedUtcTicks, DateTime.UtcNow.Ticks);
                System.Threading.Interlocked.Increment(ref _sessionResets);
            }
        }

        public override void OnReferenceChanged(ReferenceRecord reference)
        {
            if (reference == null)
            {
                // Only dropped references are counted; a swap to another non-null reference is
                // caught by identity in ReferenceMetrics.
                System.Threading.Interlocked.Increment(ref _referenceDrops);
            }
        }

        public override void OnFrame(FrameContext ctx)
        {
            // Latest frame wall time, read later by Speak as the message timestamp.
            Volatile.Write(ref _lastWallMs, ctx.WallTimeMs);
        }

        public override void OnLapCompleted(LapContext ctx)
        {
            int generation;
            // Check, apply pending resets, then check again, since a reset may have landed between
            // OnSessionReset and this pass.
            lock (_sessionGate)
            {
                generation = System.Threading.Volatile.Read(ref _sessionResets);
                if (!IsCurrent(ctx, generation)) return;
                ApplyResets();
                if (!IsCurrent(ctx, generation)) return;
            }
            // Settings on the lap context win over the constructor's.
            var s = ctx.Settings ?? _settings;
            var status = new ThrottleStatus { LapNumber = ctx.Lap.LapNumber, TcsCutDirection = TcsCutDirection };
            if (!s.ThrottleCoachingEnabled)
            {
                status.State = "Off";
                PublishIfCurrent(ctx, status, generation);
                return;
            }

            var t = ctx.Lap.Trace;
            int higher = 0, applied = 0;
            // Only clean laps add TCS evidence; others add zero but still go through
            // LearnTcsDirection.
            if (ctx.Lap.IsClean) ThrottleMetrics.CountTcsEvidence(t, out higher, out applied);
            int direction;
            lock (_sessionGate)
            {
                if (!IsCurrent(ctx, generation)) return;
                int previous = TcsCutDirection;
                _tcsInputHigher += higher;
                _tcsAppliedHigher += applied;
                direction = ThrottleMetrics.LearnTcsDirection(previous, _tcsInputHigher, _tcsAppliedHigher);
                Volatile.Write(ref _tcsDirection, direction);
                // Stored metrics were built with the old direction, so a sign change makes them
                // incomparable and they are dropped.
                if ((direction < 0) != (previous < 0))
                {
                    _history.Clear();
                }
            }
            _afterTcsLearning?.Invoke();
            status.TcsCutDirection = direction;
            status.TcsCutMeanPct = ThrottleMetrics.MeanTcsCutPct(t, direction);
            // A null signal means no usable throttle; flagsValid false marks the shape metrics as
            // low confidence.
            var signal = ThrottleMetrics.PrepareSignal(t, direction,
                out var flags, out bool usesInput, out bool flagsValid);
            status.ShapeLowConfidence = !flagsValid;
            status.SignalText = SignalText(signal != null, usesInput, flagsValid);

            if (signal == null)
            {
                status.State = "No throttle data";
                PublishIfCurrent(ctx, status, generation);
                return;
            }

            ThrottleMetrics.ComputeLapShares(t, signal, flagsValid, s, out double tcs, out double coast, out double full);
            status.TcsActivePct = tcs;
            status.CoastingPct = coast;
            status.FullThrottlePct = full;
            // Without kinematics the axle falls back to the enum's zero value.
            var axle = (DrivenAxle)(ctx.Kinematics != null ? (int)ctx.Kinematics.DrivenAxle : 0);
            status.WheelspinEvents = ThrottleMetrics.CountWheelspin(ctx.Events, null, -1, axle);

            var set = ctx.Results?.Get<CornerMetricsSet>();
            // Corner coaching needs the corner map and the aligned lap; status still carries the
            // lap-wide shares.
            if (set == null || set.Map == null || ctx.Aligned == null)
            {
                status.State = "Waiting for corners";
                PublishIfCurrent(ctx, status, generation);
                return;
            }

            // History belongs to one track, car and corner map version.
            string track = ctx.Lap.Track != null ? ctx.Lap.Track.Value : "";
            string car = ctx.Lap.Car != null ? ctx.Lap.Car.Key : "";
            // For example "TrackA|CarB|7" for map version 7; invariant culture keeps the number's
            // text the same on every locale.
            var key = track + "|" + car + "|" + set.Map.Version.ToString(CultureInfo.InvariantCulture);
            // A new key means corner ids may refer to other corners, so history and the cached
            // reference metrics go.
            if (key != _historyKey) { _historyKey = key; _history.Clear(); _referenceKey = null; _referenceMetrics = null; }

            var lap = ThrottleMetrics.ComputeCorners(ctx.Aligned, set.Map, set.Lap, signal, flags,
                usesInput, flagsValid, ctx.Events, axle, s);

            // The reference lap's own throttle metrics, for comparison corner by corner.
            var refMetrics = ReferenceMetrics(ctx, set, direction, axle, s);
            for (int i = 0; i < lap.Length; i++)
            {
                var m = lap[i];
                // Reference metrics are indexed by corner position; a missing entry compares
                // against null.
                m.CompareWith(refMetrics != null && i < refMetrics.Length ? refMetrics[i] : null);
                m.Evidence = EvidenceSnapshots.Lap(ctx.Lap, eligible: true);
                EvidenceSnapshots.Throttle(m.Evidence.ReferenceObservations,
                    refMetrics != null && i < refMetrics.Length ? refMetrics[i] : null);
                // Exit loss runs from the corner's apex to the end of its exit phase on the two
                // aligned traces.
                m.ExitLossMs = ThrottleMetrics.ComputeExitLossMs(ctx.Aligned, ctx.ReferenceAligned,
                    set.Map.Corners[i].ApexS, ThrottleMetrics.ExitPhaseEndS(set.Map, i));
                // Aligned was checked above, so this is the case of no aligned reference: the
                // segment delta is used instead, e.g. 0.12 s becomes 120 ms.
                if ((ctx.Aligned == null || ctx.ReferenceAligned == null) && set.Lap != null && i < set.Lap.Length && set.Lap[i] != null)
                {
                    m.ExitLossMs = set.Lap[i].SegmentDeltaS * 1000.0;
                }
                // _referenceHeld was just filled by ReferenceMetrics and is null when there is no
                // reference signal.
                if (m.Lifts > 0 && _referenceHeld != null)
                {
                    // Held throughout the lift, not flat on average.
                    m.ReferenceFlatAtLift = m.ReferenceShapeReliable && ThrottleMetrics.ReferenceFullThroughout(
                        ctx.ReferenceAligned, _referenceHeld, m.LiftStartS, m.LiftEndS, s.FullThrottlePct);
                }
            }

            // Observations are taken only now, after ExitLossMs and ReferenceFlatAtLift are set,
            // so the snapshot includes them.
            foreach (var m in lap)
            {
                EvidenceSnapshots.Throttle(m.Evidence.Observations, m);
                m.Evidence.DecisionInputsVersion = 1;
            }
            status.Corners = lap;
            status.State = "Coaching";
            FillLastCorner(status, ctx.Board, lap);

            // History, spoken records and publishing happen under the reset gate, after a final
            // currency check.
            lock (_sessionGate)
            {
                if (!IsCurrent(ctx, generation)) return;
                // Only clean laps enter history; Speak also returns early on a lap that is not
                // clean.
                if (ctx.Lap.IsClean)
                {
                    Remember(lap);
                }
                Speak(ctx, lap, s, status);
                ctx.Board.Publish(status);
            }
        }

        /// <summary>
        /// Both must hold: no reset since the pass began, and the lap recorded strictly after the
        /// latest reset; a lap recorded at the reset tick itself is rejected.
        /// </summary>
        private bool IsCurrent(LapContext ctx, int generation)
        {
            if (generation != Volatile.Read(ref _sessionResets)) return false;
            return ctx.Lap.RecordedUtc.ToUniversalTime().Ticks > Volatile.Read(ref _sessionStartedUtcTicks);
        }

        private void PublishIfCurrent(LapContext ctx, ThrottleStatus status, int generation)
        {
            lock (_sessionGate)
            {
                if (IsCurrent(ctx, generation)) ctx.Board.Publish(status);
            }
        }

        /// <summary>
        /// Caller holds _sessionGate. A session reset clears everything including spoken records; a
        /// reference drop keeps spoken records and the cached aligned reference and held signal.
        /// </summary>
        private void ApplyResets()
        {
            var generation = Volatile.Read(ref _sessionResets);
            if (generation != _seenSessionResets)
            {
                _seenSessionResets = generation;
                _history.Clear();
                _spoken.Clear();
                _referenceKey = null;
                _referenceMetrics = null;
                _referenceAligned = null;
                _referenceHeld = null;
            }
            var drops = Volatile.Read(ref _referenceDrops);
            if (drops != _seenReferenceDrops)
            {
                _seenReferenceDrops = drops;
                _history.Clear();
                _referenceKey = null;
                _referenceMetrics = null;
            }
        }

        /// <summary>
        /// The reference lap's own throttle metrics, cached against the reference snapshot and the map
        /// version so the pass runs once per reference rather than once per driver lap. The reference's
        /// applied throttle uses the same direction this driver does.
        /// </summary>
        private ThrottleMetrics[] ReferenceMetrics(LapContext ctx, CornerMetricsSet set, int direction, DrivenAxle axle, CoachSettings s)
        {
            // With no reference, history is cleared only if a reference had been cached, since
            // stored comparisons were made against it.
            if (ctx.ReferenceAligned == null)
            {
                if (_referenceAligned != null) _history.Clear();
                _referenceKey = null;
                _referenceAligned = null;
                _referenceMetrics = null;
                _referenceHeld = null;
                return null;
            }
            // The record is the key when present; otherwise the aligned reference lap stands as
            // its own key.
            var key = (object)ctx.Reference ?? ctx.ReferenceAligned;
            if (!ReferenceEquals(key, _referenceKey) || !ReferenceEquals(_referenceAligned, ctx.ReferenceAligned))
            {
                // Switching references clears history, except when nothing was cached before.
                if (_referenceKey != null || _referenceAligned != null) _history.Clear();
                _referenceKey = key;
                _referenceMetrics = null;
            }
            // Recompute when the map version, the learned direction or the aligned reference
            // object changed, not just on a new key.
            if (_referenceMetrics == null || _referenceMapVersion != set.Map.Version
                || _referenceDirection != direction || !ReferenceEquals(_referenceAligned, ctx.ReferenceAligned))
            {
                var sig = ThrottleMetrics.PrepareSignal(ctx.ReferenceAligned.Trace, direction,
                    out var refFlags, out bool refInput, out bool refFlagsValid);
                _referenceHeld = sig;
                _referenceMetrics = sig == null ? null : ThrottleMetrics.ComputeCorners(
                    ctx.ReferenceAligned, set.Map, set.Reference, sig, refFlags, refInput, refFlagsValid,
                    new LapEvent[0], axle, s);
                _referenceMapVersion = set.Map.Version;
                _referenceDirection = direction;
                _referenceAligned = ctx.ReferenceAligned;
            }
            return _referenceMetrics;
        }

        /// <summary>
        /// Only valid metrics are kept; adding a fourth lap drops the oldest, so the window slides
        /// one lap at a time.
        /// </summary>
        private void Remember(ThrottleMetrics[] lap)
        {
            foreach (var m in lap)
            {
                if (!m.Valid) continue;
                if (!_history.TryGetValue(m.CornerId, out var keep))
                {
                    keep = new List<ThrottleMetrics>();
                    _history[m.CornerId] = keep;
                }
                keep.Add(m);
                while (keep.Count > ConfirmLaps) keep.RemoveAt(0);
            }
        }

        /// <summary>
        /// A corner becomes a candidate only if this lap is its newest history entry, every
        /// confirming lap lost at least CornerMinLossMs, and the exit-loss robust t exceeds 2.
        /// </summary>
        private void Speak(LapContext ctx, ThrottleMetrics[] lap, CoachSettings s, ThrottleStatus status)
        {
            if (!ctx.Lap.IsClean || ctx.Feedback == null) return;

            var candidates = new List<Candidate>();
            foreach (var m in lap)
            {
                if (!m.Valid || m.CornerId < 1) continue;
                // The last entry must be this very lap's object, so a corner invalid on this lap
                // is not spoken about from older laps.
                if (!_history.TryGetValue(m.CornerId, out var h) || h.Count < ConfirmLaps || !ReferenceEquals(h[h.Count - 1], m)) continue;
                if (!All(h, v => v.ExitLossMs >= s.CornerMinLossMs)) continue;
                // Written as a negated comparison so a NaN t rejects the corner.
                if (!(RobustT(h, v => v.ExitLossMs) > 2.0)) continue;

                double loss = Median(h, v => v.ExitLossMs);
                var d = Diagnose(m.CornerId, h, loss, s);
                if (d != null) candidates.Add(d);
            }
            // Largest loss first; ties go to the lower priority value, then the lower corner id.
            candidates.Sort((a, c) =>
            {
                int byLoss = c.LossMs.CompareTo(a.LossMs);
                if (byLoss != 0) return byLoss;
                int byPriority = a.Priority.CompareTo(c.Priority);
                return byPriority != 0 ? byPriority : a.CornerId.CompareTo(c.CornerId);
            });

            double now = Volatile.Read(ref _lastWallMs);
            if (double.IsNaN(now)) now = 0;
            int given = 0;
            foreach (var c in candidates)
            {
                if (given >= MessagesPerLapCap) return;
                var topic = "throttle:c" + c.CornerId.ToString(CultureInfo.InvariantCulture);
                // Repeats are held back only when the text matches too; new advice for the same
                // corner still goes out.
                if (_spoken.TryGetValue(topic, out var previous)
                    && ctx.Lap.LapNumber - previous.LapNumber <= RepeatWithinLaps
                    && previous.Text == c.Text)
                {
                    continue;
                }
                ctx.Feedback.Enqueue(new FeedbackMessage(topic, c.Topic, c.Priority,
                    c.Priority == FeedbackPriority.Correction, c.CornerId, ctx.Lap.LapNumber,
                    c.Text, c.Text, now, s.MessageMaxAgeMs, FeedbackWindow.DrivingGap, Earcon.None, true,
                    ctx.Lap.SessionGeneration, EvidenceSnapshots.SourceId(ctx.Lap)));
                // The same confirming window that produced the candidate is published as evidence.
                var recent = _history[c.CornerId];
                ProducerEvidenceWindows.Publish(ctx, topic, recent.ConvertAll(r => r.Evidence));
                ProducerEvidenceWindows.Decision(ctx, topic,
                    new List<EvidenceMetric>
                    {
                        new EvidenceMetric("confirming laps", ConfirmLaps, "laps"),
                        new EvidenceMetric("wheelspin laps needed", WheelspinLapsNeeded, "laps"),
                        new EvidenceMetric("minimum exit loss", s.CornerMinLossMs, "ms"),
                        new EvidenceMetric("minimum robust t", 2.0, "t"),
                        new EvidenceMetric("minimum pickup delta", s.ThrottleMinDeltaM, "m"),
                        new EvidenceMetric("late full throttle", LateFullThrottleM, "m"),
                        new EvidenceMetric("exit speed lower", 2.0, "km/h"),
                        new EvidenceMetric("heavy TCS share", HeavyTcsShare, "share"),
                        new EvidenceMetric("pumping minimum reversals", PumpingMinReversals, "count"),
                        new EvidenceMetric("pumping maximum smoothness", PumpingMaxSmoothness, "0..1"),
                        new EvidenceMetric("hesitation longer", HesitationLongerS, "s")
                    },
                    new List<EvidenceMetric>
                    {
                        new EvidenceMetric("median exit loss", Median(recent, v => v.ExitLossMs), "ms"),
                        new EvidenceMetric("exit loss robust t", RobustT(recent, v => v.ExitLossMs), "t"),
                        new EvidenceMetric("wheelspin laps", recent.FindAll(v => v.WheelspinEvents > 0).Count, "laps"),
                        new EvidenceMetric("pickup robust t", RobustT(recent, v => v.PickupDeltaM), "t"),
                        new EvidenceMetric("full throttle robust t", RobustT(recent, v => v.FullDeltaM), "t"),
                        new EvidenceMetric("hesitation robust t", RobustT(recent, v => v.HesitationDeltaS), "t")
                    }, 0L);
                // Recorded after enqueueing so the repeat check on later laps sees this lap and
                // text.
                _spoken[topic] = new SpokenEntry { LapNumber = ctx.Lap.LapNumber, Text = c.Text };
                given++;
                status.LastMessage = c.Text;
                status.LastMessageConfidence = c.Confidence;
            }
        }

        private sealed class Candidate
        {
            public Candidate(int cornerId, double lossMs, FeedbackTopic topic, FeedbackPriority priority, string text, string confidence)
            {
                CornerId = cornerId; LossMs = lossMs; Topic = topic; Priority = priority; Text = text; Confidence = confidence;
            }

            public int CornerId { get; }
            public double LossMs { get; }
            public FeedbackTopic Topic { get; }
            public FeedbackPriority Priority { get; }
            public string Text { get; }
            public string Confidence { get; }
        }

        private sealed class SpokenEntry
        {
            public int LapNumber;
            public string Text;
        }

        /// <summary>
        /// Diagnoses from a corner's recent laps, most actionable first.
        /// </summary>
        private static Candidate Diagnose(int id, List<ThrottleMetrics> h, double loss, CoachSettings s)
        {
            string where = PhraseBook.Corner(id);
            string confidence = TLabel(RobustT(h, v => v.ExitLossMs));

            int wheelspunLaps = 0;
            foreach (var v in h) if (v.WheelspinEvents > 0) wheelspunLaps++;
            // Two of the three confirming laps with wheelspin are enough, e.g. counts 1, 0, 3 give
            // two laps and match.
            if (wheelspunLaps >= WheelspinLapsNeeded)
            {
                return new Candidate(id, loss, FeedbackTopic.Throttle, FeedbackPriority.Correction,
                    PhraseBook.Join(where, "wheelspin on exit, squeeze the throttle"), confidence);
            }

            double pickup = RobustT(h, v => v.PickupDeltaM);
            // Every lap must pick up late by at least ThrottleMinDeltaM and leave at least 2 km/h
            // slower: a -3 km/h delta passes, -1 km/h fails.
            if (All(h, v => v.PickupDeltaM >= s.ThrottleMinDeltaM && v.ExitSpeedDeltaKmh <= -ExitSpeedLowerKmh)
                && pickup > 2.0)
            {
                return new Candidate(id, loss, FeedbackTopic.CornerExit, FeedbackPriority.Correction,
                    PhraseBook.Join(where, "back on the throttle earlier", "about " + PhraseBook.Metres(Median(h, v => v.PickupDeltaM))),
                    TLabel(pickup));
            }

            double full = RobustT(h, v => v.FullDeltaM);
            // Any lap with wheelspin fails this rule, which leaves late full throttle for laps
            // where wheelspin did not hold it back.
            if (All(h, v => v.FullDeltaM >= LateFullThrottleM && v.WheelspinEvents == 0) && full > 2.0)
            {
                return new Candidate(id, loss, FeedbackTopic.CornerExit, FeedbackPriority.Correction,
                    PhraseBook.Join(where, "full throttle sooner"),
                    TLabel(full));
            }

            // No t-test here; every lap must simply exceed the share.
            if (All(h, v => v.TcsExitShare > HeavyTcsShare))
            {
                return new Candidate(id, loss, FeedbackTopic.Throttle, FeedbackPriority.Advice,
                    PhraseBook.Join(where, "traction control is cutting in, feed the throttle in"), confidence);
            }

            // Pumping: repeated reversals on a trace that is not smooth.
            if (All(h, v => !v.ShapeLowConfidence && v.Reversals >= PumpingMinReversals && v.Smoothness < PumpingMaxSmoothness))
            {
                return new Candidate(id, loss, FeedbackTopic.Throttle, FeedbackPriority.Advice,
                    PhraseBook.Join(where, "smoother on the throttle"), confidence);
            }

            double hesitation = RobustT(h, v => v.HesitationDeltaS);
            if (All(h, v => !v.ShapeLowConfidence && v.ReferenceShapeReliable && v.HesitationDeltaS >= HesitationLongerS) && hesitation > 2.0)
            {
                return new Candidate(id, loss, FeedbackTopic.Throttle, FeedbackPriority.Advice,
                    PhraseBook.Join(where, "commit to the throttle"), TLabel(hesitation));
            }

            // This lap lifted while the reference held full throttle through the same stretch.
            if (All(h, v => !v.ShapeLowConfidence && v.ReferenceShapeReliable
                && v.Lifts > 0 && v.ReferenceLifts == 0 && v.ReferenceFlatAtLift))
            {
                return new Candidate(id, loss, FeedbackTopic.Throttle, FeedbackPriority.Advice,
                    PhraseBook.Join(where, "the reference is flat here"), confidence);
            }
            return null;
        }

        /// <summary>
        /// t above 4 reads High and anything else Medium; a NaN t also gives Medium.
        /// </summary>
        private static string TLabel(double t)
        {
            if (t > 4.0) return "High";
            return "Medium";
        }

        /// <summary>
        /// Takes the last corner from the corner status on the board; an id below 1 leaves the
        /// per-corner deltas unset.
        /// </summary>
        private static void FillLastCorner(ThrottleStatus status, StatusBoard board, ThrottleMetrics[] lap)
        {
            var corner = board.Get<CornerStatus>();
            int id = corner != null ? corner.LastCornerId : -1;
            status.CornerId = id;
            if (id < 1) return;
            foreach (var m in lap)
            {
                if (m.CornerId != id) continue;
                status.PickupDeltaM = m.PickupDeltaM;
                status.FullDeltaM = m.FullDeltaM;
                status.Smoothness = m.Smoothness;
                return;
            }
        }

        private static string SignalText(bool hasSignal, bool usesInput, bool flags)
        {
            if (!hasSignal) return "No throttle channel";
            if (usesInput)
                return flags ? "Driver input (packet ~ or C)" : "Driver input, no flags: shape metrics low confidence";
            return flags ? "Applied throttle: gear changes and TCS masked"
                         : "Applied throttle, no flags: shape metrics low confidence";
        }

        /// <summary>
        /// True on an empty list; callers pass histories of ConfirmLaps entries.
        /// </summary>
        private static bool All(List<ThrottleMetrics> h, Func<ThrottleMetrics, bool> test)
        {
            foreach (var v in h) if (!test(v)) return false;
            return true;
        }

        private static double[] Values(List<ThrottleMetrics> h, Func<ThrottleMetrics, double> f)
        {
            var v = new double[h.Count];
            for (int i = 0; i < v.Length; i++) v[i] = f(h[i]);
            return v;
        }

        /// <summary>
        /// Any NaN value makes the result NaN instead of being skipped.
        /// </summary>
        private static double Median(List<ThrottleMetrics> h, Func<ThrottleMetrics, double> f)
        {
            var v = Values(h, f);
            foreach (var d in v) if (double.IsNaN(d)) return double.NaN;
            return Signal.Median(v, v.Length);
        }

        /// <summary>
        /// As with Median, one NaN makes the whole t NaN, which every &gt; 2.0 test then rejects.
        /// </summary>
        private static double RobustT(List<ThrottleMetrics> h, Func<ThrottleMetrics, double> f)
        {
            var v = Values(h, f);
            foreach (var d in v) if (double.IsNaN(d)) return double.NaN;
            return Signal.RobustT(v, v.Length);
        }
    }
}
