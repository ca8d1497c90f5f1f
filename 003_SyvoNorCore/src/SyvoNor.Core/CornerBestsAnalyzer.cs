/*
 * Tracks corner-by-corner bests for the current track and car, feeding each completed lap into a
 * CornerBests pool and reporting the result. In OnLapCompleted, pending session and user resets
 * come first; those flags are set from other calls and consumed here. The lap then exits with a
 * bare status if corner references are off or the corner map does not belong to the current
 * reference. Otherwise the pool is reloaded from disk when the pair changes, or rebuilt in memory
 * when the map or reference object changes. Next the stitched trace replaces the reference
 * alignment, and an eligible lap is absorbed. Finally improvements are spoken, a changed pool is
 * saved, and status is published. OnFrame only records wall time for message timestamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>Status published by <see cref="CornerBestsAnalyzer"/>.</summary>
    public sealed class CornerBestsStatus
    {
        /// <summary>
        /// Only Publish sets this to true; every early-exit status leaves it false.
        /// </summary>
        public bool Active { get; set; }
        public int UnitCount { get; set; }
        public int BestCount { get; set; }
        public int SourceLaps { get; set; }
        public int LastLapImproved { get; set; }
        /// <summary>
        /// -1 means the pool has no finite theoretical lap.
        /// </summary>
        public int TheoreticalLapMs { get; set; } = -1;
        /// <summary>
        /// Base lap minus theoretical lap, in milliseconds. NaN when either value is not finite.
        /// </summary>
        public double PotentialGainMs { get; set; } = double.NaN;
        /// <summary>
        /// The unit with the largest gain on the last lap, or -1 when nothing improved.
        /// </summary>
        public int LastImprovedCornerId { get; set; } = -1;
        public int LapNumber { get; set; } = -1;
        public string TrackKey { get; set; } = "";
        public CornerUnitBest[] Rows { get; set; } = new CornerUnitBest[0];
    }

    /// <summary>
    /// Composes the theoretical lap from each corner's best element across every held-out lap
    /// of the car on the track, persists the pool, and voices the gain when a lap sets one.
    /// </summary>
    public sealed class CornerBestsAnalyzer : CoachAnalyzer
    {
        /// <summary>Feedback key of the spoken corner-best message.</summary>
        internal const string MessageKey = "ref:cornerbest";

        /// <summary>
        /// An improvement is spoken only once more than three laps have been offered since the last
        /// pair change or session reset, so the fourth eligible lap is the first that can speak.
        /// </summary>
        const int LapsBeforeSpeaking = 3;
        /// <summary>
        /// Below 0.05 s the single-corner message is still spoken, just without the tenths.
        /// </summary>
        const double SpokenGainMinS = 0.05;

        readonly CoachSettings _settings;
        readonly CornerBests _bests;
        FileStore _store;
        StatusBoard _board;
        /// <summary>
        /// Written with Interlocked.Exchange on the frame path and read with Interlocked.Read in
        /// Speak, so the 64-bit value is never torn between threads.
        /// </summary>
        long _wallMs;
        /// <summary>
        /// Both flags are raised from outside the lap path and consumed in the next OnLapCompleted.
        /// </summary>
        volatile bool _resetRequested;
        volatile bool _sessionResetRequested;
        /// <summary>
        /// The "track/car" pair whose pool is in memory. Null forces a reload on the next usable
        /// lap.
        /// </summary>
        string _pairKey;
        int _lapsOffered;
        CoachLog _log = CoachLog.Null;

        public CornerBestsAnalyzer(CoachSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
            _bests = new CornerBests(settings);
        }

        public override string Name { get { return "CornerBests"; } }

        public override int Order { get { return 105; } }

        /// <summary>
        /// Deferred. The file delete and pool clear happen on the next completed lap that has a
        /// reference; until then the flag stays set.
        /// </summary>
        public void RequestReset()
        {
            _resetRequested = true;
        }

        public override void OnAttached(CoachServices services)
        {
            _store = services.Store;
            _board = services.Board;
            _log = services.Log ?? CoachLog.Null;
        }

        public override void OnSessionReset()
        {
            _sessionResetRequested = true;
        }

        public override void OnFrame(FrameContext ctx)
        {
            // The cast drops any fractional milliseconds.
            Interlocked.Exchange(ref _wallMs, (long)ctx.WallTimeMs);
        }

        public override void OnLapCompleted(LapContext ctx)
        {
            // A board supplied by the lap context takes precedence over the one from OnAttached.
            StatusBoard board = ctx.Board ?? _board;
            int lapNumber = ctx.Lap.LapNumber;
            // A session reset only restarts the speaking count; the pool itself is kept.
            if (_sessionResetRequested)
            {
                _sessionResetRequested = false;
                // A new session starts the speaking threshold over.
                _lapsOffered = 0;
            }

            // Disabling drops the pool and nulls the pair key, so re-enabling reloads from disk.
            if (!_settings.CornerReferencesEnabled)
            {
                _bests.Clear();
                _pairKey = null;
                if (board != null) board.Publish(new CornerBestsStatus { LapNumber = lapNumber });
                return;
            }

            ReferenceRecord reference = ctx.Reference;
            AlignedLap referenceAligned = ctx.ReferenceAligned;
            CornerMap map = ctx.Persistent != null ? ctx.Persistent.Get<CornerMap>() : null;

            FileStore store = ctx.Store ?? _store;
            // The lap's own track wins unless it is unknown; then the reference's track is used.
            TrackKey track = ctx.Lap.Track != null && !ctx.Lap.Track.IsUnknown
                ? ctx.Lap.Track
                : (reference != null && reference.Track != null ? reference.Track : TrackKey.Unknown);
            // The car comes only from the reference, so without one it is Unknown.
            CarIdentity car = reference != null && reference.Car != null ? reference.Car : CarIdentity.Unknown;
            // No reference means no loading or saving, even when a store exists.
            bool persist = _settings.PersistReferences && store != null && !track.IsUnknown && reference != null;
            string path = CornerBestFile.PathFor(track, car);

            if (_resetRequested && reference != null)
            {
                _resetRequested = false;
                if (persist)
                {
                    // A failed delete is only logged; the in-memory pool is cleared regardless.
                    Guarded("deleting " + path, delegate { store.Delete(path); });
                }
                _bests.Clear();
                _pairKey = null;
                _log.Info("Corner bests: reset for " + track.Value + ", " + car.Key);
            }

            // The map must have been built from this exact reference object, with the same lap
            // length and the same track. Otherwise the lap is neither absorbed nor saved.
            bool mapUsable = reference != null && referenceAligned != null && map != null && map.Corners.Length > 0
                && map.LapLength == reference.LapLength && map.Track.Equals(track) && ReferenceEquals(map.SourceRecord, reference);
            if (!mapUsable)
            {
                if (board != null)
                {
                    board.Publish(new CornerBestsStatus { LapNumber = lapNumber, TrackKey = track.Value });
                }
                return;
            }

            string pairKey = track.Value + "/" + car.Key;
            // On a new pair the pool is loaded from disk, or started empty when not persisting,
            // and the speaking count restarts.
            if (pairKey != _pairKey)
            {
                _bests.Clear();
                List<CornerSourceLap> loaded = persist ? CornerBestFile.Load(store, path, _log) : new List<CornerSourceLap>();
                _bests.Rebuild(map, reference, referenceAligned, loaded);
                _pairKey = pairKey;
                _lapsOffered = 0;
                _log.Info("Corner bests: " + _bests.BestCount + " of " + _bests.Units.Length + " units from " + _bests.Pool.Count + " stored laps for " + pairKey);
            }
            else if (!ReferenceEquals(map, _bests.Map) || !ReferenceEquals(reference, _bests.Reference))
            {
                // Same pair but a different map or reference object: the pool is re-derived from
                // the laps already in memory, without reading the file.
                _bests.Rebuild(map, reference, referenceAligned, _bests.Pool);
            }

            // The stitched trace replaces the reference alignment for this lap.
            AlignedLap stitched = _bests.Stitched;
            // When there is no stitched trace, the original reference alignment is left in place.
            if (stitched != null) ctx.ReferenceAligned = stitched;

            CornerAbsorbResult result = CornerAbsorbResult.Empty;
            // Only laps with an alignment that also pass LapEligible count toward the speaking
            // threshold.
            if (ctx.Aligned != null && CornerPassEvaluator.LapEligible(ctx.Lap))
            {
                _lapsOffered++;
                result = _bests.Absorb(ctx.Lap, ctx.Aligned, ctx.Events);
            }

            // For example, a third eligible lap with improvements stays silent (3 > 3 is false)
            // and the fourth speaks.
            if (result.ImprovedUnitIds.Length > 0 && _lapsOffered > LapsBeforeSpeaking)
            {
                Speak(ctx, result);
            }
            // Dirty is cleared even when nothing is written or the save fails, so that change is
            // not retried unless the pool changes again.
            if (_bests.Dirty)
            {
                if (persist)
                {
                    // Save a copy, since the pool list is cleared and refilled by the next Rebuild.
                    var snapshot = new List<CornerSourceLap>(_bests.Pool);
                    Guarded("saving " + path, delegate { CornerBestFile.Save(store, path, snapshot); });
                }
                _bests.Dirty = false;
            }
            Publish(board, lapNumber, track, result);
        }

        void Speak(LapContext ctx, CornerAbsorbResult result)
        {
            int count = result.ImprovedUnitIds.Length;
            int biggest = 0;
            for (int i = 1; i < count; i++)
            {
                if (result.GainsS[i] > result.GainsS[biggest]) biggest = i;
            }
            string text;
            int cornerId = -1;
            // One corner names the corner and carries its id. Several corners give only a count,
            // with corner id -1.
            if (count == 1)
            {
                cornerId = result.ImprovedUnitIds[0];
                text = PhraseBook.Join(new[] { PhraseBook.Corner(cornerId), "new best", result.GainsS[0] >= SpokenGainMinS ? PhraseBook.Tenths(result.GainsS[0]) : "" });
            }
            else
            {
                text = PhraseBook.Join(new[] { PhraseBook.Number(count) + " corners", "new best" });
            }
            // The message is stamped with the last frame's wall time, not the lap's.
            double now = Interlocked.Read(ref _wallMs);
            ctx.Feedback?.Enqueue(new FeedbackMessage(
                MessageKey,
                FeedbackTopic.Reference,
                FeedbackPriority.Praise,
                false,
                cornerId,
                ctx.Lap.LapNumber,
                text,
                text,
                now,
                _settings.MessageMaxAgeMs,
                FeedbackWindow.DrivingGap,
                Earcon.None,
                true,
                0,
                ""));
        }

        void Publish(StatusBoard board, int lapNumber, TrackKey track, CornerAbsorbResult result)
        {
            if (board == null) return;
            double theoretical = _bests.TheoreticalLapS;
            double baseLap = _bests.BaseLapS;
            int focus = -1;
            // Picks the largest gain; ties keep the earlier unit, and focus stays -1 when nothing
            // improved.
            for (int i = 0; i < result.ImprovedUnitIds.Length; i++)
            {
                if (focus < 0 || result.GainsS[i] > result.GainsS[focus]) focus = i;
            }
            board.Publish(new CornerBestsStatus
            {
                Active = true,
                UnitCount = _bests.Units.Length,
                BestCount = _bests.BestCount,
                SourceLaps = _bests.Pool.Count,
                TheoreticalLapMs = CornerGeometry.IsFinite(theoretical) ? (int)Math.Round(theoretical * 1000.0) : -1,
                PotentialGainMs = CornerGeometry.IsFinite(theoretical) && CornerGeometry.IsFinite(baseLap) ? (baseLap - theoretical) * 1000.0 : double.NaN,
                LastLapImproved = result.ImprovedUnitIds.Length,
                LastImprovedCornerId = focus < 0 ? -1 : result.ImprovedUnitIds[focus],
                LapNumber = lapNumber,
                TrackKey = track.Value,
                Rows = _bests.Rows()
            });
        }

        /// <summary>
        /// Only I/O and access errors are logged and swallowed; any other exception propagates to
        /// the caller.
        /// </summary>
        void Guarded(string what, Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _log.Warn("Corner bests: " + what + " failed (" + ex.Message + ")");
            }
        }
    }
}
