using System;
using System.Linq;

namespace SyvoNor.Core
{
    // Everything the adaptive-braking status shows, as one plain view.
    public sealed class AdaptiveBrakingStatus
    {
        public AdaptiveBrakingMode Mode { get; set; }
        public bool Active { get; set; }
        public bool Adapting { get; set; }
        public int Generation { get; set; }
        public string Summary { get; set; } = "";
        public string ContextId { get; set; } = "";
        public string ContextText { get; set; } = "";
        public string ReferenceText { get; set; } = "";
        public string Assumptions { get; set; } = "";
        public AdaptiveUnitView[] Units { get; set; } = new AdaptiveUnitView[0];
        public AdaptiveDecision LastDecision { get; set; }
        public int DecisionCount { get; set; }
        public int LapNumber { get; set; }
        public int ValidPasses { get; set; }
        public int ExcludedPasses { get; set; }
    }

    // Learned brake-point offsets per unit, relative to a base reference.
    internal sealed class LearnedTargetSet
    {
        internal const double MatchM = 0.5;
        internal const double MinGapM = 10.0;

        public ReferenceRecord Base;
        public string ContextId = "";
        public int[] UnitIds = new int[0];
        public double[] AnchorS = new double[0];
        public double[] OffsetM = new double[0];

        public int Count { get { return UnitIds.Length; } }

        public double OffsetFor(int unitId)
        {
            for (int i = 0; i < UnitIds.Length; i++)
            {
                if (UnitIds[i] == unitId) return OffsetM[i];
            }
            return 0.0;
        }

        public bool SameAs(LearnedTargetSet other)
        {
            if (other == null || !ReferenceEquals(Base, other.Base) || ContextId != other.ContextId) return false;
            for (int i = 0; i < UnitIds.Length; i++)
            {
                if (Math.Abs(OffsetM[i] - other.OffsetFor(UnitIds[i])) > 1e-9) return false;
            }
            for (int i = 0; i < other.UnitIds.Length; i++)
            {
                if (Math.Abs(other.OffsetM[i] - OffsetFor(other.UnitIds[i])) > 1e-9) return false;
            }
            return true;
        }

        // The targets with this set's offsets, or null where nothing shifts. A target
        // moves only where it is the driver's own best brake point and an anchor lies
        // on it; the offset is clamped to the configured range and to MinGapM, and
        // dropped if it would come within MinGapM of another target.
        public double[] Apply(double[] targetS, double[] ownBestS, double lapLength, CoachSettings settings)
        {
            int n = targetS.Length;
            double cap = Math.Min(MinGapM, Math.Max(0.0, settings.AdaptiveMaxOffsetM));
            var result = (double[])targetS.Clone();
            bool moved = false;
            for (int i = 0; i < n; i++)
            {
                double own = ownBestS != null && i < ownBestS.Length ? ownBestS[i] : double.NaN;
                if (double.IsNaN(own) || double.IsInfinity(own) || Math.Abs(targetS[i] - own) > 0.01) continue;
                for (int k = 0; k < AnchorS.Length; k++)
                {
                    double offset = OffsetM[k];
                    if (double.IsNaN(offset) || double.IsInfinity(offset) || double.IsNaN(AnchorS[k])) continue;
                    if (Math.Abs(LapGeometry.Signed(AnchorS[k], own, lapLength)) > 0.5) continue;
                    offset = Math.Max(-cap, Math.Min(cap, offset));
                    if (offset == 0.0) break;
                    double onset = targetS[i] + offset;
                    bool clash = false;
                    for (int j = 0; j < n && !clash; j++)
                    {
                        clash = j != i && Math.Abs(LapGeometry.Signed(onset, targetS[j], lapLength)) < MinGapM;
                    }
                    if (clash) break;
                    result[i] = onset;
                    moved = true;
                    break;
                }
            }
            return moved ? result : null;
        }
    }

    // One detected cue, as this lap heard it and where the car was then.
    internal sealed class CueMark
    {
        public int Session;
        public int LapNumber;
        public ReferenceLap Cue;
        public LearnedTargetSet Learned;
        public bool Muted;
        public double S = double.NaN;
    }
}
