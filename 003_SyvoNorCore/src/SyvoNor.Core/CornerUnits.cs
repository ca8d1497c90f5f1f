using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvoNor.Core
{
    // Groups the map's vertices into the units the coach evaluates.
    public static class CornerUnits
    {
        /// <summary>
        /// Returns an empty array for a null map, no corners, a lap length that is not positive
        /// (NaN included) or any NaN SegmentStartS, because unit lengths are measured between
        /// segment starts.
        /// </summary>
        public static CornerUnit[] Build(CornerMap map)
        {
            if (map == null || map.Corners.Length == 0 || !(map.LapLength > 0)) return new CornerUnit[0];

            Corner[] corners = map.Corners;
            int n = corners.Length;
            foreach (Corner c in corners) if (double.IsNaN(c.SegmentStartS)) return new CornerUnit[0];

            // First pass: which corners open a unit. Only curves and lifts do, and inside a
            // complex only its head corner does.
            bool[] opens = new bool[n];
            int first = -1;
            for (int i = 0; i < n; i++)
            {
                Corner c = corners[i];
                Corner prev = corners[(i - 1 + n) % n];
                bool covered = c.Type == CornerType.Brake || c.Type == CornerType.Lift;
                // With a single corner, the corner is its own predecessor, and n > 1 keeps it from
                // continuing its own complex. A ComplexId below 0 never joins a complex.
                bool sameComplex = n > 1 && c.ComplexId >= 0 && c.ComplexId == prev.ComplexId;
                // A Brake or Lift corner opens a unit unless it continues the previous corner's
                // complex without being that complex's head.
                opens[i] = covered && (!sameComplex || c.Id == c.ComplexId);
                if (opens[i] && first < 0) first = i;
            }

            // No opener at all: the whole lap is one unit starting at the first corner.
            if (first < 0)
            {
                opens[0] = true;
                first = 0;
            }

            // Second pass: walking from the first opener, every corner joins the unit opened last.
            List<List<int>> groups = new List<List<int>>();
            // Starting at an opener means a group exists before the first Add. Corners before the
            // first opener wrap into the last unit.
            for (int walked = 0; walked < n; walked++)
            {
                int i = (first + walked) % n;
                if (opens[i]) groups.Add(new List<int>());
                groups[groups.Count - 1].Add(i);
            }

            CornerUnit[] units = new CornerUnit[groups.Count];
            for (int g = 0; g < units.Length; g++)
            {
                int[] indices = groups[g].ToArray();

                int[] ids = new int[indices.Length];
                for (int i = 0; i < indices.Length; i++) ids[i] = corners[indices[i]].Id;

                double from = corners[indices[0]].SegmentStartS;
                double to = corners[groups[(g + 1) % units.Length][0]].SegmentStartS;
                // A lone unit spans the whole lap, since Forward from its start to itself would
                // give zero.
                double length = units.Length == 1 ? map.LapLength : CornerGeometry.Forward(from, to, map.LapLength);

                units[g] = new CornerUnit(ids[0], indices, ids, from, length);
            }
            return units;
        }
    }
}
