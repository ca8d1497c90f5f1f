using System;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// The braking engine's cue targets. The planner publishes the target set of the base
    /// reference, the adaptive analyzer its learned offsets; the cue the scheduler follows is
    /// built from the base with those targets, and the approach shift is wired to the scheduler.
    /// </summary>
    public sealed class BrakingCueTargets : CueTargetSource
    {
        private readonly CoachSettings _s;
        private readonly Func<ReferencePick> _pick;
        private readonly Func<ReferenceKind, ReferenceRecord> _record;
        private BrakeCueScheduler _scheduler;
        private CueTargetSet _set;
        private LearnedTargetSet _learned;
        private Built _built;

        public BrakingCueTargets(CoachSettings settings, ApproachShiftCalculator shift,
            Func<ReferencePick> pick, Func<ReferenceKind, ReferenceRecord> record)
        {
            _s = settings;
            Shift = shift;
            _pick = pick;
            _record = record;
        }

        public ApproachShiftCalculator Shift { get; }

        /// <summary>The imported reference in use, or null.</summary>
        public Func<ReferenceRecord> ImportedRecord { get; set; }

        /// <summary>Asked with the base whenever a cue is built before the planner has
        /// published targets for it.</summary>
        public Action<ReferenceRecord> RecomputeRequested { get; set; }

        public bool Progressive { get { return _s.ProgressiveTargetEnabled; } }

        public ReferenceLap CurrentCue { get { return Volatile.Read(ref _built)?.Lap; } }
        public ReferenceRecord CurrentBase { get { return Volatile.Read(ref _built)?.Base; } }
        internal LearnedTargetSet AppliedLearned { get { return Volatile.Read(ref _built)?.Learned; } }

        /// <summary>The shift the scheduler froze into its current target; NaN until one is frozen.</summary>
        public double CurrentShiftMetres
        {
            get { BrakeCueScheduler scheduler = Volatile.Read(ref _scheduler); return scheduler != null ? scheduler.CurrentShiftMetres : double.NaN; }
        }

        public override void Attach(BrakeCueScheduler scheduler)
        {
            scheduler.ShiftProvider = Shift;
            Volatile.Write(ref _scheduler, scheduler);
        }

        public void Publish(CueTargetSet set) { Volatile.Write(ref _set, set); }
        internal void PublishLearned(LearnedTargetSet set) { Volatile.Write(ref _learned, set); }

        public ReferencePick SourceKind()
        {
            Func<ReferencePick> pick = _pick;
            return pick != null ? pick() : ReferencePick.OwnBest;
        }

        public ReferenceRecord SourceRecord(ReferencePick kind)
        {
            switch (kind)
            {
                case ReferencePick.OwnBest: return _record?.Invoke(ReferenceKind.OwnBest);
                case ReferencePick.Composite: return _record?.Invoke(ReferenceKind.Composite);
                case ReferencePick.Captured: return _record?.Invoke(ReferenceKind.Captured);
                case ReferencePick.Imported: return ImportedRecord?.Invoke();
                default: return null;
            }
        }

        /// <summary>Learned offsets apply only while the cue aims at the base's own brake points.</summary>
        public bool LearnedOffsetsAllowed(ReferenceRecord reference)
        {
            if (reference == null) return false;
            ReferencePick kind = SourceKind();
            ReferenceRecord source = SourceRecord(kind);
            return kind == ReferencePick.OwnBest || source == null || source == reference;
        }

        /// <summary>The target-set row behind the cue's onset, or -1.</summary>
        public int PointIndexAt(int onsetIndex)
        {
            Built b = Volatile.Read(ref _built);
            return b != null && onsetIndex >= 0 && onsetIndex < b.Points.Length ? b.Points[onsetIndex] : -1;
        }

        /// <summary>How far the onset's target sits past the own-best point (+ = later).</summary>
        public double ProgressiveOffsetAt(int onsetIndex)
        {
            Built b = Volatile.Read(ref _built);
            return b != null && onsetIndex >= 0 && onsetIndex < b.Progressive.Length ? b.Progressive[onsetIndex] : 0.0;
        }

        /// <summary>The learned offset built into the onset.</summary>
        public double LearnedOffsetAt(int onsetIndex)
        {
            Built b = Volatile.Read(ref _built);
            return b != null && onsetIndex >= 0 && onsetIndex < b.LearnedM.Length ? b.LearnedM[onsetIndex] : 0.0;
        }

        /// <summary>
        /// The cue for the base: the published targets (the base's own points while none match
        /// it, with a recompute asked), learned offsets where allowed, in lap order. An onset
        /// whose previous zone is still braking at its first-cue lead gets only the Long cue.
        /// </summary>
        public override ReferenceLap BuildCueReference(ReferenceRecord record)
        {
            if (record == null) return null;
            double length = record.LapLength;
            CueTargetSet set = Volatile.Read(ref _set);
            if (!Matches(set, record))
            {
                RecomputeRequested?.Invoke(record);
                set = CueTargetSet.OwnPoints(record, Progressive, ReferencePick.OwnBest, null);
            }

            double[] targets = set.TargetS;
            LearnedTargetSet learned = Volatile.Read(ref _learned);
            LearnedTargetSet applied = null;
            if (learned != null && learned.Base == record && LearnedOffsetsAllowed(record))
            {
                double[] moved = learned.Apply(set.TargetS, set.OwnBestS, length, _s);
                if (moved != null) { targets = moved; applied = learned; }
            }

            int n = set.Count;
            var onsets = new double[n];
            var points = new int[n];
            for (int i = 0; i < n; i++)
            {
                onsets[i] = length > 0.0 ? LapGeometry.Wrap(targets[i], length) : targets[i];
                points[i] = i;
            }
            Array.Sort(onsets, points);

            var progressive = new double[n];
            var learnedM = new double[n];
            var zone = new double[n];
            for (int k = 0; k < n; k++)
            {
                int i = points[k];
                double own = set.OwnBestS[i];
                progressive[k] = double.IsNaN(own) ? 0.0 : set.TargetS[i] - own;
                learnedM[k] = targets[i] - set.TargetS[i];
                zone[k] = set.ZoneDecelMs2[i];
            }

            var modes = new OnsetCueMode[n];
            if (_s.LongOnlyEnabled && n > 1)
            {
                var plain = new ReferenceLap(record.Points, onsets, length, record.PointSpeedsMs, null);
                double leadS = _s.FirstBeepSeconds + Math.Max(0.0, _s.AudioLeadMs) / 1000.0;
                for (int k = 0; k < n; k++)
                {
                    int previous = (k - 1 + n) % n;
                    double release = set.ReleaseS[points[previous]];
                    double speed = plain.SpeedAt(onsets[k]);
                    if (double.IsNaN(release) || double.IsNaN(speed)) continue;
                    double gap = LapGeometry.Wrap(onsets[k] - release, length);
                    if (gap > LapGeometry.Wrap(onsets[k] - onsets[previous], length) || gap < speed * leadS)
                        modes[k] = OnsetCueMode.LongOnly;
                }
            }

            var lap = new ReferenceLap(record.Points, onsets, length, record.PointSpeedsMs, modes);
            Shift.SetCue(lap, zone);
            Volatile.Write(ref _built, new Built
            {
                Lap = lap, Base = record, Learned = applied, Points = points, Progressive = progressive, LearnedM = learnedM,
            });
            return lap;
        }

        /// <summary>Whether the published set is the planner's answer for this base and the
        /// current source choice.</summary>
        private bool Matches(CueTargetSet set, ReferenceRecord record)
        {
            if (set == null || set.Base != record || set.Progressive != Progressive) return false;
            ReferencePick kind = SourceKind();
            ReferenceRecord source = SourceRecord(kind);
            if (source == null || source == record) { kind = ReferencePick.OwnBest; source = null; }
            return set.SourceKind == kind && set.Source == source;
        }

        private sealed class Built
        {
            public ReferenceLap Lap;
            public ReferenceRecord Base;
            public LearnedTargetSet Learned;
            public int[] Points;
            public double[] Progressive;
            public double[] LearnedM;
        }
    }
}
