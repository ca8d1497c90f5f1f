using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>Best element of one named unit at publication.</summary>
    public sealed class CornerUnitBest
    {
        public int UnitId { get; set; }
        public int[] CornerIds { get; set; } = new int[0];
        public string Label { get; set; } = "";
        public double BaseTimeS { get; set; } = double.NaN;
        public double BestTimeS { get; set; } = double.NaN;
        public double GainS { get; set; }
        /// <summary>
        /// Stays -1 when no source lap owns the unit, just as BestTimeS stays NaN and GainS stays
        /// 0.
        /// </summary>
        public int SourceLapTimeMs { get; set; } = -1;
        public DateTime SourceUtc { get; set; }
        public bool SourceClean { get; set; }
    }

    /// <summary>What one completed lap changed; an empty ImprovedUnitIds array means no unit improved.</summary>
    public sealed class CornerAbsorbResult
    {
        /// <summary>
        /// Shared by every no-change result, so all callers get the same zero-length arrays.
        /// </summary>
        public static readonly CornerAbsorbResult Empty = new CornerAbsorbResult(new int[0], new double[0]);

        public CornerAbsorbResult(int[] improvedUnitIds, double[] gainsS)
        {
            ImprovedUnitIds = improvedUnitIds;
            GainsS = gainsS;
        }

        public int[] ImprovedUnitIds { get; }
        public double[] GainsS { get; }
    }

    /// <summary>
    /// Per-corner best composition from every held-out lap: for each analysed unit, the
    /// fastest valid element ever recorded on this car and track.
    /// </summary>
    /// <remarks>
    /// The pool is the stored source laps themselves. Composition is recomputed from the
    /// pool: every candidate pass of every unit, fastest wins, ties keep the earliest lap,
    /// and a source lap stays only while it still owns a unit, so the displayed set is both
    /// the composition and its provenance.
    /// </remarks>
    public sealed class CornerBests
    {
        /// <summary>A challenger must be this far ahead to displace the holder.</summary>
        public const double HysteresisS = 0.02;

        /// <summary>Default cap on the number of source laps kept in the pool.</summary>
        public const int MaxSourceLaps = 12;

        readonly CoachSettings _s;
        readonly int _maxSourceLaps;
        readonly List<CornerSourceLap> _pool = new List<CornerSourceLap>();

        CornerUnit[] _units = new CornerUnit[0];
        CornerMetrics[] _baseMetrics = new CornerMetrics[0];
        double[] _baseTime = new double[0];
        double[] _bestTime = new double[0];
        CornerSourceLap[] _owner = new CornerSourceLap[0];
        AlignedLap _baseAligned;

        public CornerBests(CoachSettings settings)
            : this(settings, MaxSourceLaps)
        {
        }

        public CornerBests(CoachSettings settings, int maxSourceLaps)
        {
            _s = settings ?? throw new ArgumentNullException("settings");
            // A cap of zero or below is raised to one.
            _maxSourceLaps = Math.Max(1, maxSourceLaps);
        }

        public CornerMap Map { get; private set; }
        public ReferenceRecord Reference { get; private set; }
        public CornerUnit[] Units { get { return _units; } }
        public IList<CornerSourceLap> Pool { get { return _pool; } }

        /// <summary>The trace stitched from the current holders.</summary>
        public AlignedLap Stitched { get; private set; }

        /// <summary>Set when the pool changed and needs saving; the analyzer clears it.</summary>
        public bool Dirty { get; set; }

        public void Clear()
        {
            _pool.Clear();
            _units = new CornerUnit[0];
            _baseMetrics = new CornerMetrics[0];
            _baseTime = new double[0];
            _bestTime = new double[0];
            _owner = new CornerSourceLap[0];
            _baseAligned = null;
            Map = null;
            Reference = null;
            Stitched = null;
            Dirty = false;
        }

        /// <summary>
        /// Rebuilds the composition against a map and reference, using the given stored laps
        /// as the contributed pool. Laps from another physics era are left out, and laps with
        /// the same recorded time are taken once.
        /// </summary>
        public void Rebuild(CornerMap map, ReferenceRecord reference, AlignedLap baseAligned, IEnumerable<CornerSourceLap> pool)
        {
            if (map == null) throw new ArgumentNullException("map");
            if (reference == null) throw new ArgumentNullException("reference");
            var incoming = new List<CornerSourceLap>();
            if (pool != null)
            {
                foreach (CornerSourceLap lap in pool)
                {
                    // Duplicates are matched on RecordedUtc, and the first one handed in is kept;
                    // null entries are skipped.
                    if (lap != null && !incoming.Exists(delegate(CornerSourceLap o) { return o.RecordedUtc == lap.RecordedUtc; }))
                    {
                        incoming.Add(lap);
                    }
                }
            }
            // Counted after de-duplication, so dropped duplicates alone do not set Dirty, while
            // laps skipped for their physics era or cut by Settle do.
            int handed = incoming.Count;
            _pool.Clear();
            Map = map;
            Reference = reference;
            _baseAligned = baseAligned;
            _units = CornerUnits.Build(map);
            _baseMetrics = CornerMetricsCalculator.Compute(baseAligned, map, new LapEvent[0], _s);
            _baseTime = new double[_units.Length];
            _bestTime = new double[_units.Length];
            _owner = new CornerSourceLap[_units.Length];
            // A unit with any invalid corner on the base lap gets a NaN base time, and any valid
            // pass then takes it, since Beats treats a non-finite holder as beaten.
            for (int u = 0; u < _units.Length; u++) _baseTime[u] = UnitTime(_units[u], _baseMetrics);

            ReferenceLap referenceLap = reference.ToReferenceLap();
            foreach (CornerSourceLap lap in incoming)
            {
                // A null era counts as empty, so two laps with no era match.
                if (!string.Equals(lap.PhysicsEra ?? "", reference.PhysicsEra ?? "", StringComparison.Ordinal)) continue;
                // Stored laps are re-aligned here, and this must come before EventsOf, which reads
                // lap.Aligned.RefS.
                lap.Aligned = LapAligner.Align(lap.Trace, referenceLap, _s);
                lap.Events = EventsOf(lap);
                lap.Metrics = CornerMetricsCalculator.Compute(lap.Aligned, map, lap.Events, _s);
                lap.Passes = CornerPassEvaluator.Evaluate(_units, lap.Metrics, lap.Aligned, lap.Events, lap.Clean, baseAligned, _s);
                _pool.Add(lap);
            }
            // Settle must run before Restitch, which stitches from the owners Settle sets.
            Settle();
            Restitch();
            // A stored source lap that no longer owns a unit vanishes here; the pool must be
            // saved so the vanished laps do not come back on the next load.
            if (_pool.Count != handed) Dirty = true;
        }

        /// <summary>Offers one newly completed lap; reports which units it improved.</summary>
        public CornerAbsorbResult Absorb(LapRecord lap, AlignedLap aligned, LapEvent[] events)
        {
            // Map and Reference are set and cleared together, so a non-null Map also guards the
            // Reference reads below.
            if (Map == null || _units.Length == 0 || aligned == null || !CornerPassEvaluator.LapEligible(lap))
            {
                return CornerAbsorbResult.Empty;
            }
            // The car check is skipped when either side has no car.
            if (lap.Car != null && Reference.Car != null && !lap.Car.Equals(Reference.Car)) return CornerAbsorbResult.Empty;
            if (!string.Equals(lap.PhysicsEra ?? "", Reference.PhysicsEra ?? "", StringComparison.Ordinal)) return CornerAbsorbResult.Empty;

            // Only off-track events are kept for the pass evaluation.
            var offTrack = new List<LapEvent>();
            if (events != null)
            {
                foreach (LapEvent ev in events)
                {
                    if (ev != null && ev.Kind == LapEventKind.OffTrack) offTrack.Add(ev);
                }
            }
            bool noOffTrack = (lap.Flags & LapFlags.NoOffTrack) != 0;
            // A lap not flagged NoOffTrack is used only when it carries at least one off-track
            // event.
            if (!noOffTrack && offTrack.Count == 0) return CornerAbsorbResult.Empty;

            LapEvent[] offTrackEvents = offTrack.ToArray();
            CornerMetrics[] newMetrics = CornerMetricsCalculator.Compute(aligned, Map, offTrackEvents, _s);
            CornerPass[] passes = CornerPassEvaluator.Evaluate(_units, newMetrics, aligned, offTrackEvents, lap.IsClean, _baseAligned, _s);

            // Cheap bound: a lap faster than every holder by more than the hysteresis in
            // some unit is a candidate; anything else changes nothing and is dropped.
            bool candidate = false;
            // Holder times from before this lap joins the pool; the gains reported below are
            // measured against them.
            double[] holderAfter = new double[_units.Length];
            for (int u = 0; u < _units.Length; u++)
            {
                holderAfter[u] = Holder(u);
                if (passes[u].Valid && Beats(passes[u].TimeS, holderAfter[u])) candidate = true;
            }
            if (!candidate) return CornerAbsorbResult.Empty;

            // Stored as flat start/end trace-index pairs; EventsOf rebuilds the events from them
            // on the next Rebuild.
            var ranges = new int[offTrackEvents.Length * 2];
            for (int e = 0; e < offTrackEvents.Length; e++)
            {
                ranges[2 * e] = offTrackEvents[e].StartIndex;
                // The end is clamped into the lap's own trace.
                ranges[2 * e + 1] = Math.Min(offTrackEvents[e].EndIndex, lap.Trace.Count - 1);
            }
            var source = new CornerSourceLap(lap.Trace, lap.LapTimeMs, lap.RecordedUtc, lap.PhysicsEra, lap.IsClean, ranges);
            source.Aligned = aligned;
            source.Metrics = newMetrics;
            source.Events = offTrackEvents;
            source.Passes = passes;

            // Settle can cut other laps or the new lap itself and re-sorts the pool, so a change
            // shows as a different count or a different lap at some position.
            var beforeSelect = _pool.ToArray();
            _pool.Add(source);
            Settle();
            Restitch();
            bool poolChanged = _pool.Count != beforeSelect.Length;
            if (!poolChanged)
            {
                for (int i = 0; i < beforeSelect.Length; i++)
                {
                    if (!ReferenceEquals(beforeSelect[i], _pool[i])) { poolChanged = true; break; }
                }
            }
            // A changed pool must be saved, or replaced holders come back on the next load.
            if (poolChanged) Dirty = true;

            var improvedUnits = new List<int>();
            var gains = new List<double>();
            for (int u = 0; u < _units.Length; u++)
            {
                if (ReferenceEquals(_owner[u], source))
                {
                    improvedUnits.Add(_units[u].Id);
                    // Example: a holder of 12.40 s and a new time of 12.31 s give a gain of 0.09
                    // s; a non-finite previous holder reports 0.
                    gains.Add(CornerGeometry.IsFinite(holderAfter[u]) ? holderAfter[u] - _bestTime[u] : 0.0);
                }
            }
            return improvedUnits.Count == 0 ? CornerAbsorbResult.Empty : new CornerAbsorbResult(improvedUnits.ToArray(), gains.ToArray());
        }

        public CornerUnitBest[] Rows()
        {
            var rows = new CornerUnitBest[_units.Length];
            for (int u = 0; u < _units.Length; u++)
            {
                CornerSourceLap owner = _owner[u];
                // GainS is 0 when no lap owns the unit or when the base time is not finite.
                rows[u] = new CornerUnitBest
                {
                    UnitId = _units[u].Id,
                    CornerIds = _units[u].CornerIds,
                    Label = _units[u].Label,
                    BaseTimeS = _baseTime[u],
                    BestTimeS = owner == null ? double.NaN : _bestTime[u],
                    GainS = owner != null && CornerGeometry.IsFinite(_baseTime[u]) ? _baseTime[u] - _bestTime[u] : 0.0,
                    SourceLapTimeMs = owner == null ? -1 : owner.LapTimeMs,
                    SourceUtc = owner == null ? default(DateTime) : owner.RecordedUtc,
                    SourceClean = owner != null && owner.Clean
                };
            }
            return rows;
        }

        /// <summary>
        /// NaN with no units, or when some unit has neither an owner nor a finite base time, since
        /// that NaN carries into the sum.
        /// </summary>
        public double TheoreticalLapS
        {
            get
            {
                if (_units.Length == 0) return double.NaN;
                double sum = 0.0;
                for (int u = 0; u < _units.Length; u++) sum += Holder(u);
                return sum;
            }
        }

        /// <summary>
        /// NaN as soon as any unit's base time is NaN.
        /// </summary>
        public double BaseLapS
        {
            get
            {
                if (_units.Length == 0) return double.NaN;
                double sum = 0.0;
                foreach (double t in _baseTime) sum += t;
                return sum;
            }
        }

        public int BestCount
        {
            get
            {
                int count = 0;
                foreach (CornerSourceLap owner in _owner)
                {
                    if (owner != null) count++;
                }
                return count;
            }
        }

        double Holder(int u)
        {
            // No lap owns the unit yet: the holder is then the reference's own time.
            return _owner[u] != null ? _bestTime[u] : _baseTime[u];
        }

        /// <summary>
        /// A non-finite holder is always beaten. Otherwise the pass must be more than HysteresisS
        /// faster: against 10.000 s, 9.985 s loses and 9.975 s wins.
        /// </summary>
        static bool Beats(double passTimeS, double holderTimeS)
        {
            return !CornerGeometry.IsFinite(holderTimeS) || passTimeS < holderTimeS - HysteresisS;
        }

        /// <summary>
        /// Recomputes every holder from the pool's stored passes and drops source laps that
        /// own no unit; while the pool exceeds the cap, the lap with the smallest total gain
        /// is cut and the holders are recomputed.
        /// </summary>
        void Settle()
        {
            // Each round either stops or removes one lap, so the loop ends.
            while (true)
            {
                Reselect();
                _pool.RemoveAll(delegate(CornerSourceLap lap) { return Array.IndexOf(_owner, lap) < 0; });
                if (_pool.Count <= _maxSourceLaps) break;
                CornerSourceLap drop = null;
                double dropGain = double.PositiveInfinity;
                foreach (CornerSourceLap lap in _pool)
                {
                    double gain = 0.0;
                    for (int u = 0; u < _units.Length; u++)
                    {
                        // A unit with no finite base time counts 1.0 s toward the lap's gain.
                        if (ReferenceEquals(_owner[u], lap)) gain += CornerGeometry.IsFinite(_baseTime[u]) ? _baseTime[u] - _bestTime[u] : 1.0;
                    }
                    // With a strict less-than, the first lap in pool order among equal gains is
                    // cut, and that is the earliest recorded one.
                    if (gain < dropGain)
                    {
                        dropGain = gain;
                        drop = lap;
                    }
                }
                // drop is never null here: after RemoveAll every remaining lap owns a unit, so its
                // gain is finite.
                _pool.Remove(drop);
            }
        }

        void Reselect()
        {
            // Oldest first: a later lap must beat the current holder by HysteresisS to take a
            // unit, so ties and near-ties stay with the earliest lap.
            _pool.Sort(delegate(CornerSourceLap a, CornerSourceLap b) { return a.RecordedUtc.CompareTo(b.RecordedUtc); });
            for (int u = 0; u < _units.Length; u++)
            {
                // With no owner, Holder falls back to the base time, so a lap must first beat the
                // reference's own time to own a unit.
                _owner[u] = null;
                _bestTime[u] = double.NaN;
            }
            foreach (CornerSourceLap lap in _pool)
            {
                if (lap.Passes == null) continue;
                foreach (CornerPass found in lap.Passes)
                {
                    // Passes whose unit index lies outside the current units are ignored.
                    if (!found.Valid || found.UnitIndex < 0 || found.UnitIndex >= _units.Length) continue;
                    if (!Beats(found.TimeS, Holder(found.UnitIndex))) continue;
                    _bestTime[found.UnitIndex] = found.TimeS;
                    _owner[found.UnitIndex] = lap;
                }
            }
        }

        void Restitch()
        {
            Stitched = CornerStitcher.Stitch(_baseAligned, _baseMetrics, Map, _units, _owner);
        }

        static double UnitTime(CornerUnit unit, CornerMetrics[] metrics)
        {
            double sum = 0.0;
            foreach (int c in unit.CornerIndices)
            {
                // A corner index past the metrics or an invalid corner makes the whole unit NaN.
                if (c >= metrics.Length || !metrics[c].Valid) return double.NaN;
                sum += metrics[c].SegmentTimeS;
            }
            return sum;
        }

        static LapEvent[] EventsOf(CornerSourceLap lap)
        {
            // A trailing odd value in ranges is dropped by the integer halving, and both ends are
            // clamped into the trace; lap.Aligned must already be set.
            int[] ranges = lap.OffTrackRanges;
            var events = new LapEvent[ranges.Length / 2];
            int last = lap.Trace.Count - 1;
            for (int e = 0; e < events.Length; e++)
            {
                int start = Math.Min(ranges[2 * e], last);
                int end = Math.Min(ranges[2 * e + 1], last);
                events[e] = new LapEvent(LapEventKind.OffTrack, start, end, lap.Aligned.RefS[start], lap.Aligned.RefS[end], WheelMask.All, 0.0);
            }
            return events;
        }
    }
}
