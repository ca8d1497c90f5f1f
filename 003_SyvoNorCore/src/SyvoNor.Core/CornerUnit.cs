using System;
using System.Globalization;

namespace SyvoNor.Core
{
    // The unit of corner evaluation: one run of consecutive corners driven as a single action.
    //
    // Every corner inside one is still its own vertex, identity and apex; only where the coach
    // waits and times from is shared.
    public sealed class CornerUnit
    {
        public CornerUnit(int id, int[] cornerIndices, int[] cornerIds, double startS, double lengthM)
        {
            Id = id;
            CornerIndices = cornerIndices ?? throw new ArgumentNullException("cornerIndices");
            CornerIds = cornerIds ?? throw new ArgumentNullException("cornerIds");
            StartS = startS;
            LengthM = lengthM;
        }

        // The first corner's id.
        public int Id { get; private set; }

        // Indices into CornerMap.Corners, in driven order. Always at least one.
        public int[] CornerIndices { get; private set; }

        // The map's own ids, in driven order, for naming and logs.
        public int[] CornerIds { get; private set; }

        public double StartS { get; private set; }
        public double LengthM { get; private set; }

        // "T5" or "T5-6", in invariant culture.
        public string Label
        {
            get
            {
                string first = "T" + CornerIds[0].ToString(CultureInfo.InvariantCulture);
                return CornerIds.Length == 1 ? first : first + "-" + CornerIds[CornerIds.Length - 1].ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
