/*
 * Turns frame, reference and lap notices into a corner map, per-lap corner metrics, spoken
 * coaching and board status. OnFrame and OnReferenceChanged compare what they saw last, bump
 * _noticeEpoch and post map drops or builds to the worker, where superseded work abandons itself.
 * OnLapCompleted makes sure the map matches the lap's reference and computes metrics for the lap
 * and the cached reference. On clean laps it records per-corner samples into _history and, when
 * coaching is enabled, picks corrections and later praise. The shared state is _map,
 * _baseReference, the reference-metrics cache, _history, _coached and _spoken; map resets and
 * session resets reach it through interlocked counters and ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Turns completed, aligned laps into corner metrics. Runs in the coach worker, normalises
    /// against the reference lap of the same track, and keeps per-corner history for coaching
    /// and status.
    /// </summary>
    public sealed class CornerAnalyzer : CoachAnalyzer
    {
        public override string Name { get { return "CornerAnalyzer"; } }
        public override int Order { get { return 110; } }

        /// <summary>
        /// A median entry-speed delta at or above this, together with a minimum-speed loss, selects
        /// the "entry" diagnosis ahead of "minspeed".
        /// </summary>
        private const double EntryOverspeedKmh = 3.0;
        /// <summary>
        /// A median apex shift at or below minus this many metres selects the "apex later" advice.
        /// </summary>
        private const double EarlyApexM = 15.0;
        /// <summary>
        /// Each lap after a correction must beat the coached median loss by at least this many
        /// seconds to count towards praise.
        /// </summary>
        private const double ImprovementS = 0.1;
        /// <summary>
        /// Signal.RobustT must exceed this to confirm losses and gains when three or more laps are
        /// needed; it is also the floor for Medium confidence.
        /// </summary>
        private const double RobustTMin = 2.0;
        private const double RobustTHigh = 4.0;
        /// <summary>
        /// At most this many of the largest-loss corners are considered for corrections on one lap.
        /// </summary>
        private const int CandidateCorners = 3;
        /// <summary>
        /// Window of recent samples for the worst-corner median, and the sample count below which
        /// confidence is always Low.
        /// </summary>
        private const int WorstCornerLaps = 3;
        private const int RepeatLaps = 2;
        /// <summary>
        /// A brake-point shift smaller than this many metres is left out of the status summary.
        /// </summary>
        private const double SummaryBrakeM = 5.0;

        /// <summary>
        /// Keys, log lines and summaries are formatted with the invariant culture, so their decimal
        /// and number formats do not depend on the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly CoachSettings _settings;
        private readonly CornerTracker _tracker;
        private readonly Func<TrackKey, IList<SurveyedCorner>> _surveyed;
        /// <summary>
        /// Per-corner samples from clean laps only; it is cleared whenever the map changes, the map
        /// is dropped or a session reset is consumed.
        /// </summary>
        private readonly CornerHistory _history = new CornerHistory();
        /// <summary>
        /// Corners that received a correction, keyed by corner id, holding the baseline used to
        /// detect later improvement; an entry is removed once praise is sent or the corner leaves
        /// the map.
        /// </summary>
        private readonly Dictionary<int, Coaching> _coached = new Dictionary<int, Coaching>();
        /// <summary>
        /// Last enqueued lap number and wording per event key, read by Enqueue to suppress repeats.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<int, string>> _spoken =
            new Dictionary<string, KeyValuePair<int, string>>();

        /// <summary>
        /// These four services are set in OnAttached; until then PostDrop, PostBuild and
        /// PublishMapOnly do nothing.
        /// </summary>
        private WorkQueue _worker;
        private FileStore _store;
        private StatusBoard _board;
        private CoachLog _log = CoachLog.Null;

        /// <summary>Wall clock of the latest frame, used to stamp feedback messages.</summary>
        private long _wallMs;
        /// <summary>
        /// Incremented from any thread by RequestMapReset. EnsureMap copies it into
        /// _appliedMapReset, so a difference between the two means a reset is still pending.
        /// </summary>
        private long _requestedMapReset;
        private long _appliedMapReset;
        /// <summary>
        /// UTC ticks of the last session reset; laps recorded at or before this instant are
        /// ignored. It is zero until the first reset.
        /// </summary>
        private long _sessionStartedUtcTicks;
        /// <summary>
        /// Set by OnSessionReset and consumed by the next accepted lap, which clears the coaching
        /// state on the lap path.
        /// </summary>
        private volatile bool _sessionResetRequested;
        private ReferenceRecord _lastSeenReference;
        private TrackKey _lastSeenTrack;
        private ReferenceLap _lastSeenCue;
        private bool _hasSeenFrame;
        /// <summary>
        /// Incremented by every notice; queued worker jobs capture its value and give up when it
        /// has moved on.
        /// </summary>
        private long _noticeEpoch;
        private long _lastSeenMapReset;

        private CornerMap _map;
        /// <summary>
        /// The reference record the current map was built for; MapIsCurrent compares it by
        /// identity.
        /// </summary>
        private ReferenceRecord _baseReference;
        /// <summary>
        /// Aligned reference lap that _referenceMetrics was computed from, used as an identity
        /// cache key.
        /// </summary>
        private AlignedLap _metricsReference;
        private CornerMetrics[] _referenceMetrics;

        /// <summary>
        /// Only settings is required; tracker and surveyedCorners may be null, and every use checks
        /// for that.
        /// </summary>
        public CornerAnalyzer(CoachSettings settings, CornerTracker tracker,
                              Func<TrackKey, IList<SurveyedCorner>> surveyedCorners)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _settings = settings;
            _tracker = tracker;
            _surveyed = surveyedCorners;
        }

        /// <summary>Queues a map reset for the next frame or accepted lap.</summary>
        public void RequestMapReset()
        {
            // Bumping the requested counter makes the next OnFrame see a change and MapIsCurrent
            // report false. Bumping the epoch cancels any build already queued.
            Interlocked.Increment(ref _requestedMapReset);
            Interlocked.Increment(ref _noticeEpoch);
        }

        public override void OnAttached(CoachServices services)
        {
            _worker = services.Worker;
            _store = services.Store;
            _board = services.Board;
            // Falling back to CoachLog.Null lets _log be called without null checks.
            _log = services.Log ?? CoachLog.Null;
        }

        /// <summary>
        /// Clearing the last-seen values and _hasSeenFrame makes the next frame count as a change,
        /// so a map is built again after the drop posted here.
        /// </summary>
        public override void OnSessionReset()
        {
            Interlocked.Exchange(ref _sessionStartedUtcTicks, DateTime.UtcNow.Ticks);
            _sessionResetRequested = true;
            _lastSeenReference = null;
            _lastSeenTrack = null;
            _lastSeenCue = null;
            _hasSeenFrame = false;
            Interlocked.Increment(ref _noticeEpoch);
            PostDrop(TrackKey.Unknown);
        }

        public override void OnFrame(FrameContext ctx)
        {
            // Kept so Enqueue can stamp messages without a frame at hand.
            Interlocked.Exchange(ref _wallMs, (long)ctx.WallTimeMs);
            // An unknown live track falls back to the reference's track.
            var liveTrack = LiveTrack(ctx.Track, ctx.Reference);
            var requestedReset = Interlocked.Read(ref _requestedMapReset);

            // These are the same objects the frame just read, so an identity compare covers every
            // "did anything change" case without doing per-frame work.
            bool changed = !_hasSeenFrame ||
                           !ReferenceEquals(ctx.Reference, _lastSeenReference) ||
                           !Equals(liveTrack, _lastSeenTrack) ||
                           !ReferenceEquals(ctx.CueReference, _lastSeenCue) ||
                           requestedReset != _lastSeenMapReset;
            // Set before the early return, so from now on OnReferenceChanged leaves change
            // detection to this method.
            _hasSeenFrame = true;
            if (!changed) return;

            _lastSeenReference = ctx.Reference;
            _lastSeenTrack = liveTrack;
            _lastSeenCue = ctx.CueReference;
            _lastSeenMapReset = requestedReset;
            // Taking a new epoch supersedes any build or drop still queued from an earlier notice.
            long epoch = Interlocked.Increment(ref _noticeEpoch);

            if (ctx.Reference == null)
            {
                PostDrop(liveTrack);
                return;
            }

            PostBuild(ctx.Reference, liveTrack, ctx.CueReference, epoch);
        }

        /// <summary>
        /// Acts only before the first frame; after that, OnFrame notices reference changes through
        /// its identity compare. The track comes from the reference, and no cue is passed.
        /// </summary>
        public override void OnReferenceChanged(ReferenceRecord reference)
        {
            if (_hasSeenFrame) return;
            long epoch = Interlocked.Increment(ref _noticeEpoch);
            if (reference == null)
            {
                PostDrop(TrackKey.Unknown);
                return;
            }
            PostBuild(reference, LiveTrack(null, reference), null, epoch);
        }

        private static TrackKey LiveTrack(TrackKey track, ReferenceRecord reference)
        {
            // Example: with an unknown frame track and a reference on track X, the result is X;
            // with neither, it is TrackKey.Unknown.
            return track == null || track.IsUnknown ? reference?.Track ?? TrackKey.Unknown : track;
        }

        private void PostDrop(TrackKey track)
        {
            if (_worker == null) return;
            // Runs on the worker, so the map fields are only changed on the worker thread and
            // never from the frame thread.
            _worker.Post(delegate
            {
                DropMap();
                PublishMapOnly(track);
            });
        }

        private void DropMap()
        {
            _map = null;
            _baseReference = null;
            _referenceMetrics = null;
            _metricsReference = null;
            ClearCoaching();
            // The tracker is told there is no map, so it stops matching against stale corners.
            if (_tracker != null) _tracker.Offer((CornerMap)null);
        }

        private void PostBuild(ReferenceRecord record, TrackKey track, ReferenceLap cue, long epoch)
        {
            // A build needs the store to load or save the map, so without a worker or a store the
            // notice is dropped.
            if (_worker == null || _store == null) return;
            _worker.Post(delegate
            {
                // A newer notice (frame, reference, or session reset) supersedes this one.
                if (epoch != Interlocked.Read(ref _noticeEpoch)) return;
                // A rebuild happens only when the cached map no longer matches this reference,
                // track and reset state.
                bool fresh = !MapIsCurrent(record, track);
                if (fresh)
                {
                    // Passing the epoch lets EnsureMap discard its result if another notice
                    // arrived while the map was being resolved.
                    EnsureMap(record, null, track, _store, DateTime.UtcNow, epoch);
                }
                // Checked again because EnsureMap may have returned early without installing a
                // map; offering the tracker a stale map would undo the newer notice.
                if (epoch != Interlocked.Read(ref _noticeEpoch)) return;
                var tracker = _tracker;
                if (tracker != null)
                {
                    // When the frame supplied a cue lap, it is offered to the tracker together
                    // with the map.
                    if (cue != null) tracker.Offer(_map, cue);
                    else tracker.Offer(_map);
                }
                // Status is republished only when the map was rebuilt; an unchanged map keeps the
                // status already on the board.
                if (fresh) PublishMapOnly(track);
            });
        }

        /// <summary>
        /// Filters out laps from before the session reset, makes sure the map matches the lap's
        /// reference, computes metrics for the lap and the reference, and then records, coaches and
        /// publishes. IsOldSession is checked again at each stage because a session reset can
        /// arrive from another thread while the lap is being processed.
        /// </summary>
        public override void OnLapCompleted(LapContext ctx)
        {
            if (IsOldSession(ctx.Lap)) return;
            if (_sessionResetRequested)
            {
                _sessionResetRequested = false;
                // Coaching from the previous session is cleared once, on the first accepted lap
                // after the reset.
                ClearCoaching();
            }
            // Track choice: the lap's own track if it is known, otherwise the reference's track,
            // otherwise Unknown.
            var track = ctx.Lap.Track != null && !ctx.Lap.Track.IsUnknown
                ? ctx.Lap.Track
                : ctx.Reference != null && ctx.Reference.Track != null
                    ? ctx.Reference.Track : TrackKey.Unknown;
            var store = ctx.Store ?? _store;

            if (ctx.Reference != null && store != null)
            {
                // No epoch is passed here, so a map resolved on the lap path is always installed.
                EnsureMap(ctx.Reference, ctx.ReferenceAligned, track, store, ctx.Lap.RecordedUtc);
            }

            CornerMetricsSet set = null;
            // Without a reference, any cached map is ignored and then dropped below.
            var map = ctx.Reference != null ? _map : null;
            if (map != null)
            {
                if (ctx.Persistent != null) ctx.Persistent.Set<CornerMap>(map);

                if (ctx.Aligned != null)
                {
                    // Reference metrics are recomputed only when the aligned reference object
                    // changes. They are computed with no events and filled with deltas against
                    // themselves.
                    if (_referenceMetrics == null || !ReferenceEquals(_metricsReference, ctx.ReferenceAligned))
                    {
                        _metricsReference = ctx.ReferenceAligned;
                        _referenceMetrics = CornerMetricsCalculator.Compute(ctx.ReferenceAligned, map, new LapEvent[0], _settings);
                        CornerMetricsCalculator.FillDeltas(_referenceMetrics, _referenceMetrics);
                    }
                    // The lap's metrics get their deltas against the cached reference metrics,
                    // corner by corner.
                    var metrics = CornerMetricsCalculator.Compute(ctx.Aligned, map, ctx.Events, _settings);
                    CornerMetricsCalculator.FillDeltas(metrics, _referenceMetrics);
                    set = new CornerMetricsSet(ctx.Lap.LapNumber, map, metrics, _referenceMetrics);
                    if (ctx.Results != null) ctx.Results.Set<CornerMetricsSet>(set);

                    // Only clean laps feed the history and coaching; other laps still reach the
                    // results and the status board.
                    if (ctx.Lap.IsClean)
                    {
                        if (IsOldSession(ctx.Lap)) return;
                        Record(set, ctx.Lap);
                        if (_settings.CornerCoachingEnabled && !IsOldSession(ctx.Lap)) Speak(set, ctx);
                    }
                }
            }
            else
            {
                // With no map, the persisted map is removed as well, so later consumers of the lap
                // do not read a stale one.
                if (ctx.Persistent != null) ctx.Persistent.Remove<CornerMap>();
                DropMap();
            }

            if (!IsOldSession(ctx.Lap)) Publish(ctx, set, map, track);
        }

        /// <summary>
        /// A null lap is never treated as old. A lap stamped exactly at the reset instant counts as
        /// old because the comparison uses "at or before".
        /// </summary>
        private bool IsOldSession(LapRecord lap)
        {
            return lap != null && lap.RecordedUtc.ToUniversalTime().Ticks <=
                Interlocked.Read(ref _sessionStartedUtcTicks);
        }

        /// <summary>True when the cached map already answers this reference and live track and no
        /// reset is pending.</summary>
        private bool MapIsCurrent(ReferenceRecord reference, TrackKey track)
        {
            var requested = Interlocked.Read(ref _requestedMapReset);
            return requested == _appliedMapReset && _map != null && _map.Track.Equals(track) &&
                   ReferenceEquals(reference, _baseReference);
        }

        /// <summary>
        /// The epoch defaults to -1 for the lap path, which skips the supersede check.
        /// </summary>
        private void EnsureMap(ReferenceRecord reference, AlignedLap referenceSelf, TrackKey track,
                               FileStore store, DateTime utc, long epoch = -1)
        {
            if (MapIsCurrent(reference, track)) return;
            // The reference is aligned against its own lap to give Resolve a self-aligned trace;
            // without a trace, null is passed.
            referenceSelf = reference.Trace == null ? null
                : LapAligner.Align(reference.Trace, reference.ToReferenceLap(), _settings);
            var requested = Interlocked.Read(ref _requestedMapReset);
            // A pending reset deletes the stored map for this track before resolving, and tells
            // Resolve to rebuild.
            var resetDisk = requested != _appliedMapReset;
            var mapStore = new CornerMapStore(store);
            if (resetDisk) mapStore.Delete(track);
            // Resolve also receives the current map and the surveyed corners for the track.
            var map = mapStore.Resolve(track, reference, referenceSelf, _map, SurveyedFor(track),
                                       _settings, utc, resetDisk);
            // If a newer notice arrived while resolving, nothing is installed and _appliedMapReset
            // is left as it was, so the next build sees the reset as still pending.
            if (epoch >= 0 && epoch != Interlocked.Read(ref _noticeEpoch)) return;
            _appliedMapReset = requested;
            // History and coaching belong to the previous map, so they are cleared before the new
            // map is installed.
            ClearCoaching();
            _map = map;
            _baseReference = reference;
            // Clearing the reference-metrics cache forces OnLapCompleted to recompute it against
            // the new map.
            _referenceMetrics = null;
            _metricsReference = null;
            if (_tracker != null) _tracker.Offer(map);
            _log.Info("Corners: " + (map == null ? "no map" : map.Corners.Length.ToString(Inv) +
                      " corners, map version " + map.Version.ToString(Inv)) + " for " + track.Value);
        }

        private IList<SurveyedCorner> SurveyedFor(TrackKey track)
        {
            // Returns an empty list for an unknown track, a missing provider, or a provider that
            // returns null.
            return _surveyed == null || track == null || track.IsUnknown
                ? new SurveyedCorner[0]
                : (_surveyed(track) ?? new SurveyedCorner[0]);
        }

        private void ClearCoaching()
        {
            _history.Clear();
            _coached.Clear();
            _spoken.Clear();
        }

        /// <summary>Record every valid, normalisable corner.</summary>
        private void Record(CornerMetricsSet set, LapRecord source)
        {
            double lapLength = set.Map.LapLength;
            for (int i = 0; i < set.Lap.Length; i++)
            {
                var metrics = set.Lap[i];
                var reference = set.Reference[i];
                if (!metrics.Valid || !reference.Valid || !CornerGeometry.IsFinite(metrics.SegmentDeltaS)) continue;
                var evidence = EvidenceSnapshots.Lap(source, true);
                EvidenceSnapshots.Corner(evidence.Observations, metrics);
                EvidenceSnapshots.Corner(evidence.ReferenceObservations, reference);
                evidence.DecisionInputsVersion = 1;
                // Apex shift is the signed distance between the reference's and the lap's
                // minimum-speed positions, using the lap length; Speak reads negative values as an
                // early apex. It is NaN when either position is missing.
                double apexShift = CornerGeometry.IsFinite(metrics.MinSpeedS) && CornerGeometry.IsFinite(reference.MinSpeedS)
                    ? CornerGeometry.SignedDelta(reference.MinSpeedS, metrics.MinSpeedS, lapLength) : double.NaN;
                EvidenceSnapshots.Input(evidence.Observations, "apex shift", apexShift, "m");
                // Speed deltas are converted from m/s to km/h: 20 m/s against a reference of 22
                // m/s gives -7.2 km/h. The third argument is the larger of 8 and the number of
                // laps needed to confirm.
                _history.Add(metrics.CornerId, new CornerHistory.Sample
                {
                    Evidence = evidence,
                    LapNumber = set.LapNumber,
                    LossS = metrics.SegmentDeltaS,
                    EntryDeltaKmh = (metrics.EntrySpeedMs - reference.EntrySpeedMs) * 3.6,
                    MinDeltaKmh = (metrics.MinSpeedMs - reference.MinSpeedMs) * 3.6,
                    ExitDeltaKmh = (metrics.ExitSpeedMs - reference.ExitSpeedMs) * 3.6,
                    ApexShiftM = apexShift
                }, Math.Max(8, _settings.CornerLapsToConfirm));
            }
        }

        /// <summary>Pick a diagnosis for each confirmed loss, then report improvements on corners
        /// coached earlier, within the per-lap message budget.</summary>
        private void Speak(CornerMetricsSet set, LapContext ctx)
        {
            // At least one lap is always needed, even if the setting is zero or negative.
            int needed = Math.Max(1, _settings.CornerLapsToConfirm);
            // The setting is in milliseconds; 150 gives 0.15 s.
            double minLossS = _settings.CornerMinLossMs / 1000.0;
            double speedMinKmh = _settings.CornerSpeedDeltaMinKmh;

            var candidates = new List<KeyValuePair<double, List<CornerHistory.Sample>>>();
            var candidateIds = new List<int>();
            foreach (var corner in set.Map.Corners)
            {
                var recent = _history.Last(corner.Id, needed);
                if (recent.Count < needed) continue;
                // The newest sample must come from this lap, so a corner that was not recorded on
                // this lap cannot trigger a message.
                if (recent[recent.Count - 1].LapNumber != set.LapNumber) continue;
                var losses = Values(recent, delegate(CornerHistory.Sample s) { return s.LossS; });
                bool allLost = true;
                foreach (double loss in losses)
                {
                    // The negated comparison also treats a NaN loss as not lost.
                    if (!(loss >= minLossS)) allLost = false;
                }
                if (!allLost) continue;
                // The robust t test applies only when three or more laps are needed; with fewer,
                // losing on every lap is enough.
                if (needed >= 3 && !(Signal.RobustT(losses, losses.Length) > RobustTMin)) continue;
                candidates.Add(new KeyValuePair<double, List<CornerHistory.Sample>>(
                    Signal.Median(losses, losses.Length), recent));
                candidateIds.Add(corner.Id);
            }

            var order = new List<int>();
            for (int i = 0; i < candidates.Count; i++) order.Add(i);
            // Candidates are sorted by median loss, largest first.
            order.Sort(delegate(int a, int b) { return candidates[b].Key.CompareTo(candidates[a].Key); });

            int budget = _settings.CornerMaxMessagesPerLap;
            var coachedNow = new HashSet<int>();
            for (int i = 0; i < order.Count && i < CandidateCorners && budget > 0; i++)
            {
                int candidate = order[i];
                int cornerId = candidateIds[candidate];
                var recent = candidates[candidate].Value;
                // These medians skip NaN samples; if every sample is NaN the result is NaN, no
                // branch below matches, and the corner is skipped.
                double entryDelta = MedianOf(recent, delegate(CornerHistory.Sample s) { return s.EntryDeltaKmh; });
                double minDelta = MedianOf(recent, delegate(CornerHistory.Sample s) { return s.MinDeltaKmh; });
                double apexShift = MedianOf(recent, delegate(CornerHistory.Sample s) { return s.ApexShiftM; });

                string corner = PhraseBook.Corner(cornerId);
                string diagnosis;
                string text;
                FeedbackPriority priority;
                bool correction;
                // Checked in order. With a speed threshold of 5 km/h: entry +4 and minimum -6
                // gives "entry"; entry +1 and minimum -6 gives "minspeed, about 6 km/h"; minimum
                // -2 and apex shift -20 m gives "apex later".
                if (entryDelta >= EntryOverspeedKmh && minDelta <= -speedMinKmh)
                {
                    diagnosis = "entry";
                    priority = FeedbackPriority.Correction;
                    correction = true;
                    text = PhraseBook.Join(corner, "too fast on entry, slow the car earlier");
                }
                else if (minDelta <= -speedMinKmh)
                {
                    diagnosis = "minspeed";
                    priority = FeedbackPriority.Correction;
                    correction = true;
                    text = PhraseBook.Join(corner, "carry more speed to the apex",
                                           "about " + PhraseBook.Kmh(Math.Round(-minDelta)));
                }
                else if (apexShift <= -EarlyApexM)
                {
                    diagnosis = "apex";
                    priority = FeedbackPriority.Advice;
                    correction = false;
                    text = PhraseBook.Join(corner, "apex later");
                }
                else continue;

                long feedbackId;
                // A suppressed repeat costs no budget, and the corner is not recorded as coached.
                if (!Enqueue(ctx, set.LapNumber, cornerId, diagnosis, text, priority, correction, out feedbackId)) continue;
                ProducerEvidenceWindows.Publish(ctx, "corner:c" + cornerId.ToString(Inv) + ":" + diagnosis,
                    recent.ConvertAll(delegate(CornerHistory.Sample x) { return x.Evidence; }));
                // The baseline is stored as copies grouped as "baseline", so that later praise
                // evidence can show the samples from before and after.
                var baseline = recent.ConvertAll(delegate(CornerHistory.Sample x) { return EvidenceSnapshots.Copy(x.Evidence); });
                foreach (var item in baseline) item.Group = "baseline";
                PublishDecision(ctx, "corner:c" + cornerId.ToString(Inv) + ":" + diagnosis,
                    new List<EvidenceMetric>{new EvidenceMetric("median loss", candidates[candidate].Key, "s"),
                        new EvidenceMetric("median entry delta", entryDelta, "km/h"),
                        new EvidenceMetric("median minimum speed delta", minDelta, "km/h"),
                        new EvidenceMetric("median apex shift", apexShift, "m"),
                        new EvidenceMetric("loss robust t", Signal.RobustT(Values(recent,
                            delegate(CornerHistory.Sample x) { return x.LossS; }), recent.Count), "t")});
                // A new correction on the same corner replaces the earlier baseline.
                _coached[cornerId] = new Coaching
                {
                    MedianLossS = candidates[candidate].Key, LapNumber = set.LapNumber,
                    FeedbackId = feedbackId, Baseline = baseline
                };
                coachedNow.Add(cornerId);
                budget--;
            }

            // Improvement: an earlier mistake, measured at the same corners, gone for enough
            // consecutive clearly improved laps.
            foreach (int cornerId in new List<int>(_coached.Keys))
            {
                if (budget <= 0) return;
                if (coachedNow.Contains(cornerId)) continue;
                // Coaching for corners no longer in the map is forgotten.
                if (set.Map.ById(cornerId) == null) { _coached.Remove(cornerId); continue; }
                var coaching = _coached[cornerId];
                // Only samples from laps after the coached lap count.
                var after = _history.After(cornerId, coaching.LapNumber, needed);
                if (after.Count < needed) continue;
                if (after[after.Count - 1].LapNumber != set.LapNumber) continue;

                double[] gains = new double[after.Count];
                bool clear = true;
                for (int i = 0; i < after.Count; i++)
                {
                    // Example: coached median 0.40 s, later losses of 0.25 s and 0.28 s give gains
                    // of 0.15 s and 0.12 s; both reach 0.1 s, so the corner counts as clearly
                    // improved.
                    gains[i] = coaching.MedianLossS - after[i].LossS;
                    if (!(gains[i] >= ImprovementS)) clear = false;
                }
                if (!clear) continue;
                if (needed >= 3 && !(Signal.RobustT(gains, gains.Length) > RobustTMin)) continue;

                double gain = Signal.Median(gains, gains.Length);
                string text = PhraseBook.Join(PhraseBook.Corner(cornerId), "better", PhraseBook.Tenths(gain));
                long feedbackId;
                if (!Enqueue(ctx, set.LapNumber, cornerId, "better", text, FeedbackPriority.Praise, false, out feedbackId)) continue;
                var baseline = coaching.Baseline.ConvertAll(EvidenceSnapshots.Copy);
                foreach (var sample in after) { var copy = EvidenceSnapshots.Copy(sample.Evidence); copy.Group = "after"; baseline.Add(copy); }
                ProducerEvidenceWindows.Publish(ctx, "corner:c" + cornerId.ToString(Inv) + ":better", baseline);
                // The decision is linked to the original correction through its feedback id.
                PublishDecision(ctx, "corner:c" + cornerId.ToString(Inv) + ":better",
                    new List<EvidenceMetric>{new EvidenceMetric("baseline median loss", coaching.MedianLossS, "s"),
                        new EvidenceMetric("after median loss", MedianOf(after, delegate(CornerHistory.Sample x) { return x.LossS; }), "s"),
                        new EvidenceMetric("median gain", gain, "s"), new EvidenceMetric("gain robust t", Signal.RobustT(gains, gains.Length), "t")},
                    coaching.FeedbackId);
                // The entry is removed after praise, so each correction earns praise at most once.
                _coached.Remove(cornerId);
                budget--;
            }
        }

        /// <summary>
        /// Every decision carries the same threshold set alongside its own statistics.
        /// </summary>
        private void PublishDecision(LapContext ctx, string key, List<EvidenceMetric> statistics,
                                     long baselineFeedbackId = 0)
        {
            ProducerEvidenceWindows.Decision(ctx, key,
                new List<EvidenceMetric>{new EvidenceMetric("confirming laps", Math.Max(1, _settings.CornerLapsToConfirm), "laps"),
                    new EvidenceMetric("minimum loss", _settings.CornerMinLossMs / 1000.0, "s"),
                    new EvidenceMetric("minimum speed delta", _settings.CornerSpeedDeltaMinKmh, "km/h"),
                    new EvidenceMetric("entry overspeed", EntryOverspeedKmh, "km/h"), new EvidenceMetric("early apex", EarlyApexM, "m"),
                    new EvidenceMetric("minimum improvement", ImprovementS, "s"), new EvidenceMetric("minimum robust t", RobustTMin, "t")},
                statistics, baselineFeedbackId);
        }

        private bool Enqueue(LapContext ctx, int lapNumber, int cornerId, string diagnosis, string text,
                             FeedbackPriority priority, bool keyCorrection, out long feedbackId)
        {
            feedbackId = 0;
            string eventKey = "corner:c" + cornerId.ToString(Inv) + ":" + diagnosis;
            KeyValuePair<int, string> last;
            // Same spoken wording inside two consecutive laps.
            if (_spoken.TryGetValue(eventKey, out last) && lapNumber - last.Key <= 2 && last.Value == text) return false;
            _spoken[eventKey] = new KeyValuePair<int, string>(lapNumber, text);

            double now = Interlocked.Read(ref _wallMs);
            // Every corner message uses the CornerEntry topic, whatever the diagnosis, and passes
            // the same text twice.
            var message = new FeedbackMessage(eventKey, FeedbackTopic.CornerEntry, priority,
                keyCorrection, cornerId, lapNumber, text, text, now, _settings.MessageMaxAgeMs,
                FeedbackWindow.DrivingGap, Earcon.None, true, ctx.Lap.SessionGeneration,
                EvidenceSnapshots.SourceId(ctx.Lap));
            // The id is returned even when the context has no feedback sink, so coaching state
            // still records it.
            feedbackId = message.Id;
            if (ctx.Feedback != null) ctx.Feedback.Enqueue(message);
            return true;
        }

        private void Publish(LapContext ctx, CornerMetricsSet set, CornerMap map, TrackKey track)
        {
            var status = new CornerStatus
            {
                CornerCount = map == null ? 0 : map.Corners.Length,
                MapVersion = map == null ? 0 : map.Version,
                TrackKey = track.Value,
                LapNumber = ctx.Lap.LapNumber,
                LastSet = set
            };

            if (set != null)
            {
                // The corner shown is the valid one with the largest loss; if no corner is valid,
                // the last-corner fields keep their defaults.
                int biggest = -1;
                for (int i = 0; i < set.Lap.Length; i++)
                {
                    var metrics = set.Lap[i];
                    if (!metrics.Valid || !set.Reference[i].Valid || !CornerGeometry.IsFinite(metrics.SegmentDeltaS)) continue;
                    if (biggest < 0 || metrics.SegmentDeltaS > set.Lap[biggest].SegmentDeltaS) biggest = i;
                }
                if (biggest >= 0)
                {
                    var metrics = set.Lap[biggest];
                    var reference = set.Reference[biggest];
                    status.LastCornerId = metrics.CornerId;
                    // Seconds are converted to milliseconds.
                    status.LastTimeDeltaMs = metrics.SegmentDeltaS * 1000.0;
                    status.LastEntryDeltaKmh = (metrics.EntrySpeedMs - reference.EntrySpeedMs) * 3.6;
                    status.LastMinDeltaKmh = (metrics.MinSpeedMs - reference.MinSpeedMs) * 3.6;
                    status.LastExitDeltaKmh = (metrics.ExitSpeedMs - reference.ExitSpeedMs) * 3.6;
                    status.LastSummary = Summary(metrics, reference, set.Map.LapLength);
                }
            }

            FillWorst(status, map);
            if (ctx.Board != null) ctx.Board.Publish<CornerStatus>(status);
        }

        /// <summary>No lap completed: publish the announced map to the board without inventing
        /// a set.</summary>
        private void PublishMapOnly(TrackKey track)
        {
            if (_board == null) return;
            var status = new CornerStatus
            {
                CornerCount = _map == null ? 0 : _map.Corners.Length,
                MapVersion = _map == null ? 0 : _map.Version,
                TrackKey = track.Value
            };
            FillWorst(status, _map);
            _board.Publish<CornerStatus>(status);
        }

        private void FillWorst(CornerStatus status, CornerMap map)
        {
            if (map == null) return;
            // Starting at zero means only positive medians qualify; if no corner is losing time,
            // no worst corner is set.
            double worst = 0;
            double[] worstLosses = null;
            foreach (var corner in map.Corners)
            {
                var recent = _history.Last(corner.Id, WorstCornerLaps);
                if (recent.Count == 0) continue;
                var losses = Values(recent, delegate(CornerHistory.Sample s) { return s.LossS; });
                double median = Signal.Median(losses, losses.Length);
                if (median > worst)
                {
                    worst = median;
                    worstLosses = losses;
                    status.WorstCornerId = corner.Id;
                    status.WorstCornerLossMs = median * 1000.0;
                }
            }
            // Confidence is graded on the same losses that chose the worst corner.
            if (worstLosses != null) status.WorstCornerConfidence = Confidence(worstLosses);
        }

        /// <summary>
        /// Fewer than three samples, or a t that is NaN or below 2, gives Low; t from 2 up to 4
        /// gives Medium; above 4 gives High.
        /// </summary>
        private static string Confidence(double[] losses)
        {
            if (losses.Length < WorstCornerLaps) return "Low";
            double t = Signal.RobustT(losses, losses.Length);
            if (!(t >= RobustTMin)) return "Low";
            return t > RobustTHigh ? "High" : "Medium";
        }

        /// <summary>
        /// Example output: "T4: +0.23 s, braked 8 m early, apex -6 km/h". A delta of exactly zero
        /// prints as 0.00, with no sign.
        /// </summary>
        private string Summary(CornerMetrics m, CornerMetrics r, double lapLength)
        {
            // The headline reads the signed segment delta plainly (negative when the lap is
            // faster); the parts below say what changed.
            var parts = new List<string> { string.Format(Inv, "T{0}: {1:+0.00;-0.00;0.00} s", m.CornerId, m.SegmentDeltaS) };
            if (CornerGeometry.IsFinite(m.BrakeOnS) && CornerGeometry.IsFinite(r.BrakeOnS))
            {
                // Uses the same signed-delta convention as the apex shift: negative means braking
                // happened earlier than on the reference.
                double shift = CornerGeometry.SignedDelta(r.BrakeOnS, m.BrakeOnS, lapLength);
                if (Math.Abs(shift) >= SummaryBrakeM)
                {
                    parts.Add(string.Format(Inv, "braked {0:0} m {1}", Math.Abs(shift), shift < 0 ? "early" : "late"));
                }
            }
            AddSpeed(parts, "entry", (m.EntrySpeedMs - r.EntrySpeedMs) * 3.6);
            AddSpeed(parts, "apex", (m.MinSpeedMs - r.MinSpeedMs) * 3.6);
            AddSpeed(parts, "exit", (m.ExitSpeedMs - r.ExitSpeedMs) * 3.6);
            return string.Join(", ", parts);
        }

        private void AddSpeed(List<string> parts, string label, double deltaKmh)
        {
            // NaN deltas and deltas below the coaching speed threshold are left out. The format
            // rounds to whole km/h with an explicit sign.
            if (CornerGeometry.IsFinite(deltaKmh) && Math.Abs(deltaKmh) >= _settings.CornerSpeedDeltaMinKmh)
            {
                parts.Add(string.Format(Inv, "{0} {1:+0;-0} km/h", label, deltaKmh));
            }
        }

        /// <summary>
        /// Keeps NaN values; callers that need to skip them use MedianOf instead.
        /// </summary>
        private static double[] Values(List<CornerHistory.Sample> samples, Func<CornerHistory.Sample, double> pick)
        {
            double[] values = new double[samples.Count];
            for (int i = 0; i < samples.Count; i++) values[i] = pick(samples[i]);
            return values;
        }

        private static double MedianOf(List<CornerHistory.Sample> samples, Func<CornerHistory.Sample, double> pick)
        {
            var values = new List<double>();
            foreach (var sample in samples)
            {
                double value = pick(sample);
                if (CornerGeometry.IsFinite(value)) values.Add(value);
            }
            return values.Count == 0 ? double.NaN : Signal.Median(values.ToArray(), values.Count);
        }

        /// <summary>
        /// Per-corner record of a correction: its feedback id, its baseline evidence, the median
        /// loss it was based on, and the lap it was given on.
        /// </summary>
        private sealed class Coaching
        {
            public long FeedbackId;
            public List<EvidenceSample> Baseline;
            public double MedianLossS;
            public int LapNumber;
        }
    }
}
