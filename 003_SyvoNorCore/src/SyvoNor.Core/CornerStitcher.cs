/*
 * Builds one lap from pieces of several aligned laps, one per corner unit: each unit's owner lap
 * supplies the samples for its stretch, and units without an owner fall back to the base lap.
 * Stitch first places a seam at each unit start, moving it back ahead of braking where the lap
 * changes. It then cuts the seams into pieces in distance order and resolves each piece's time
 * window and sample range. Last, it joins the samples and shared columns into a new trace whose
 * time runs on without a break. Any piece whose time or index range can't be resolved makes the
 * whole result null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvoNor.Core
{
    // Builds one lap out of the stretches each unit's owning lap drove.
    //
    // Every piece below comes from one real lap, so its samples stay measured; only the time
    // axis is rebased so the pieces run on one after another.
    static class CornerStitcher
    {
        // How far ahead of the new owner's braking point a seam is placed.
        internal const double SeamLeadM = 20.0;

        // Cap on how far a seam may move back from a unit's start.
        internal const double MaxSeamShiftM = 150.0;

        /// <summary>
        /// owners is indexed by unit, so it needs at least as many entries as units. With a single
        /// unit the owner's aligned lap object itself is returned.
        /// </summary>
        internal static AlignedLap Stitch(AlignedLap baseAligned, CornerMetrics[] baseMetrics,
            CornerMap map, CornerUnit[] units, CornerSourceLap[] owners)
        {
            if (baseAligned == null || map == null || units == null || owners == null || units.Length == 0)
                return null;

            int unitCount = units.Length;

            // Nothing to stitch when no unit has an owning lap.
            bool anyOwner = false;
            for (int u = 0; u < unitCount; u++) if (owners[u] != null && owners[u].Aligned != null) anyOwner = true;
            if (!anyOwner) return null;
            // With one unit, the owner found above must be owners[0], so its lap is the whole
            // answer.
            if (unitCount == 1) return owners[0].Aligned;

            double lapLength = map.LapLength;

            AlignedLap[] ownerLap = new AlignedLap[unitCount];
            CornerMetrics[][] ownerMetrics = new CornerMetrics[unitCount][];
            for (int u = 0; u < unitCount; u++)
            {
                bool has = owners[u] != null && owners[u].Aligned != null;
                // Units without an owner take the base lap and metrics, so two neighbouring
                // ownerless units hold the same lap reference and get no seam shift below.
                ownerLap[u] = has ? owners[u].Aligned : baseAligned;
                ownerMetrics[u] = has ? owners[u].Metrics : baseMetrics;
            }

            // Where each unit's stretch begins. A seam between two different laps moves back to
            // sit ahead of the braking, but never past the previous unit's last exit.
            double[] seam = new double[unitCount];
            for (int u = 0; u < unitCount; u++)
            {
                // Units are cyclic: the first unit's previous unit is the last one.
                int prev = (u - 1 + unitCount) % unitCount;
                double s = units[u].StartS;
                seam[u] = s;
                // The same lap on both sides needs no seam placement, so the seam stays at the
                // unit start.
                if (ReferenceEquals(ownerLap[u], ownerLap[prev])) continue;

                int first = units[u].CornerIndices[0];
                // The larger of the two laps' shifts is taken, so the seam sits ahead of braking
                // in both the incoming and the outgoing lap.
                double shift = Math.Max(Shift(ownerMetrics[u], first, s, lapLength),
                                        Shift(ownerMetrics[prev], first, s, lapLength));
                int[] prevCorners = units[prev].CornerIndices;
                int lastVertexIndex = prevCorners[prevCorners.Length - 1];
                // The room to move back ends 1 m short of the previous unit's last exit and 1 m
                // short of its start. If SignedDelta puts that exit 40 m behind s, the room is 39
                // m, so a wanted 60 m shift is cut to 39; negative room becomes zero.
                double maxBackward =
                    CornerGeometry.SignedDelta(map.Corners[lastVertexIndex].ExitS, s, lapLength) - 1.0;
                maxBackward = Math.Min(maxBackward, units[prev].LengthM - 1.0);
                shift = Math.Min(Math.Min(shift, MaxSeamShiftM), Math.Max(0.0, maxBackward));
                // Wrap keeps a seam moved back from near zero inside the lap.
                double candidate = CornerGeometry.Wrap(s - shift, lapLength);
                float[] refs = ownerLap[u].RefS;
                // A moved seam is kept only if the owner lap's reference distances span it and its
                // time there is finite; otherwise it drops back to the unit start.
                bool covers = refs != null && refs.Length > 0
                              && candidate >= refs[0] && candidate <= refs[refs.Length - 1];
                if (shift > 0 && (!covers || !CornerGeometry.IsFinite(
                        CornerMetricsCalculator.TimeAt(ownerLap[u], candidate))))
                    candidate = s;
                seam[u] = candidate;
            }

            // If the moved seams no longer close exactly one lap, fall back to the unit starts.
            double total = 0;
            // When the seams keep their cyclic order, their forward gaps add up to one lap length.
            // A seam moved behind its predecessor makes the sum differ, and then every seam
            // reverts to its unit start.
            for (int u = 0; u < unitCount; u++) total += CornerGeometry.Forward(seam[u], seam[(u + 1) % unitCount], lapLength);
            if (Math.Abs(total - lapLength) > 1e-6)
                for (int u = 0; u < unitCount; u++) seam[u] = units[u].StartS;

            // One piece per owning unit, split where it crosses the start/finish line, then put in
            // distance order with touching pieces of the same lap merged.
            List<Piece> pieces = new List<Piece>();
            for (int u = 0; u < unitCount; u++)
            {
                double from = seam[u];
                // to is a length, the forward distance to the next seam, not an end position.
                double to = CornerGeometry.Forward(from, seam[(u + 1) % unitCount], lapLength);
                if (to <= 0) continue;

                // Example on a 5100 m lap: from 5000 with a length of 300 becomes pieces 5000–5100
                // and 0–200 of the same lap.
                if (from + to <= lapLength + 1e-9)
                {
                    pieces.Add(new Piece { Lap = ownerLap[u], FromS = from, ToS = Math.Min(lapLength, from + to) });
                    continue;
                }

                // The run crosses the lap's own start/finish line.
                pieces.Add(new Piece { Lap = ownerLap[u], FromS = from, ToS = lapLength });
                pieces.Add(new Piece { Lap = ownerLap[u], FromS = 0, ToS = from + to - lapLength });
            }
            // Sorting by start puts the pieces in order from the start/finish line, so the part of
            // a split unit that lies after the line comes first.
            pieces.Sort((a, b) => a.FromS.CompareTo(b.FromS));
            // Walking backwards lets RemoveAt drop a merged piece without shifting pieces still to
            // be visited. Only neighbours in sorted order from the same lap whose ends meet within
            // 1e-6 m merge, such as consecutive units owned by one lap.
            for (int i = pieces.Count - 1; i > 0; i--)
            {
                if (!ReferenceEquals(pieces[i].Lap, pieces[i - 1].Lap)) continue;
                if (Math.Abs(pieces[i].FromS - pieces[i - 1].ToS) > 1e-6) continue;
                pieces[i - 1].ToS = pieces[i].ToS;
                pieces.RemoveAt(i);
            }

            int total2 = 0;
            foreach (Piece p in pieces)
            {
                // Each piece's time window comes from its source lap at its two boundary
                // distances; a non-finite or non-increasing window aborts the stitch.
                double t0 = CornerMetricsCalculator.TimeAt(p.Lap, p.FromS);
                double t1 = CornerMetricsCalculator.TimeAt(p.Lap, p.ToS);
                if (!CornerGeometry.IsFinite(t0) || !CornerGeometry.IsFinite(t1) || t1 <= t0) return null;
                p.StartTimeS = t0;
                p.DurationS = t1 - t0;
                // FromIndex..ToIndex is a half-open sample range, so the sample at ToIndex is not
                // copied from this piece; reversed indices abort.
                p.FromIndex = p.Lap.IndexAtRefS(p.FromS);
                p.ToIndex = p.Lap.IndexAtRefS(p.ToS);
                if (p.ToIndex < p.FromIndex) return null;
                total2 += p.ToIndex - p.FromIndex;
            }
            // Fewer than two stitched samples in total returns null.
            if (total2 < 2) return null;

            LapTrace baseTrace = baseAligned.Trace;
            // Lap-level metadata comes from the base trace; GearRatios is cloned so the new trace
            // doesn't share that array with the base.
            LapTraceColumns combined = new LapTraceColumns
            {
                Count = total2,
                // Channels present only where every piece recorded them, narrowed below.
                Channels = baseTrace.Channels,
                Tier = baseTrace.Tier,                       // weakest over the pieces, below
                SampleHz = baseTrace.SampleHz,
                TimeS = new float[total2],
                OwnS = new float[total2],
                CarCode = baseTrace.CarCode,
                LapsInRace = baseTrace.LapsInRace,
                MinAlertRpm = baseTrace.MinAlertRpm,
                MaxAlertRpm = baseTrace.MaxAlertRpm,
                CalculatedMaxSpeedKmh = baseTrace.CalculatedMaxSpeedKmh,
                GearRatios = (float[])baseTrace.GearRatios.Clone()
            };
            float[] combRef = new float[total2];
            float[] combLat = new float[total2];
            byte[] combValid = new byte[total2];

            int j = 0;
            double acc = 0;
            foreach (Piece p in pieces)
            {
                LapTrace t = p.Lap.Trace;
                // Channel flags are intersected and the tier is lowered to the weakest piece, so
                // the result claims only what every piece supplies.
                combined.Channels &= t.Channels;
                if (t.Tier < combined.Tier) combined.Tier = t.Tier;

                for (int i = p.FromIndex; i < p.ToIndex; i++)
                {
                    // acc holds the summed durations of earlier pieces. A piece spanning 10.0–25.0
                    // s in its own lap runs 0–15 s if it comes first, and the next piece starts at
                    // 15 s.
                    combined.TimeS[j] = (float)(acc + (t.TimeS[i] - p.StartTimeS));
                    combRef[j] = p.Lap.RefS[i];
                    // The reference distance also becomes the trace's own distance, so all
                    // stitched samples share one distance axis.
                    combined.OwnS[j] = p.Lap.RefS[i];
                    // Lateral error is 0 where the source lap has none, and every stitched sample
                    // is marked valid.
                    combLat[j] = p.Lap.LateralErrorM != null ? p.Lap.LateralErrorM[i] : 0;
                    combValid[j] = 1;
                    j++;
                }
                // acc advances by the duration up to ToS, not by the last copied sample's time, so
                // the gap to the piece's end is kept.
                acc += p.DurationS;
            }

            // Copy each column that every piece recorded.
            for (int column = 0; column < LapTraceBuilder.ColumnCount; column++)
            {
                // Time and own distance were filled above; the packet id column is not carried
                // into the stitched trace.
                if (column == LapTraceBuilder.CTimeS || column == LapTraceBuilder.COwnS || column == LapTraceBuilder.CPacketId) continue;

                bool all = true;
                foreach (Piece p in pieces)
                    if (LapTraceCodec.Column(p.Lap.Trace, column) == null) { all = false; break; }
                // A column missing from any piece is left out entirely rather than partly filled.
                if (!all) continue;

                // The destination element type must match the column's source type for Array.Copy
                // and for the cast in Assign.
                Array dst = column == LapTraceBuilder.CGear ? (Array)new sbyte[total2]
                           : column == LapTraceBuilder.CAbs ? (Array)new byte[total2]
                           : column == LapTraceBuilder.CFlags || column == LapTraceBuilder.CSurfaces ? (Array)new ushort[total2]
                           : new float[total2];

                int at = 0;
                foreach (Piece p in pieces)
                {
                    int n = p.ToIndex - p.FromIndex;
                    Array src = LapTraceCodec.Column(p.Lap.Trace, column);
                    // Each piece's slice is appended at the running offset in the same piece order
                    // as the time loop, so every column lines up sample by sample.
                    Array.Copy(src, p.FromIndex, dst, at, n);
                    at += n;
                }
                Assign(combined, column, dst);
            }

            LapTrace trace = new LapTrace(combined);
            // The result is aligned against the base lap's reference, using the stitched reference
            // distances, lateral errors and validity.
            return new AlignedLap(trace, baseAligned.Reference, combRef, combLat, combValid, 0);
        }

        // How far a seam must move back to sit SeamLeadM ahead of the braking point.
        static double Shift(CornerMetrics[] metrics, int corner, double start, double lapLength)
        {
            // Example: a brake point 5 m past start gives a shift of 15 m, and one 30 m past start
            // gives 0. Missing metrics for the corner or a non-finite brake point also give 0.
            if (metrics == null || corner >= metrics.Length) return 0;
            double onS = metrics[corner].BrakeOnS;
            if (!CornerGeometry.IsFinite(onS)) return 0;
            double below = CornerGeometry.SignedDelta(start, onS, lapLength);
            if (below >= SeamLeadM) return 0;
            return SeamLeadM - below;
        }

        static void Assign(LapTraceColumns c, int column, Array a)
        {
            // Column numbers map one-to-one to fields, and a number without a case throws
            // ArgumentOutOfRangeException, so each column copied above needs a case here.
            switch (column)
            {
                case 2: c.X = (float[])a; break;
                case 3: c.Y = (float[])a; break;
                case 4: c.Z = (float[])a; break;
                case 5: c.SpeedMs = (float[])a; break;
                case 6: c.VelLongMs = (float[])a; break;
                case 7: c.ThrottlePct = (float[])a; break;
                case 8: c.ThrottleInputPct = (float[])a; break;
                case 9: c.BrakePct = (float[])a; break;
                case 10: c.BrakeOutputPct = (float[])a; break;
                case 11: c.Gear = (sbyte[])a; break;
                case 12: c.Rpm = (float[])a; break;
                case 13: c.YawRateRadS = (float[])a; break;
                case 14: c.BodySlipRad = (float[])a; break;
                case 15: c.LongAccMs2 = (float[])a; break;
                case 16: c.LatAccMs2 = (float[])a; break;
                case 17: c.SteeringWheelRad = (float[])a; break;
                case 18: c.RoadWheelSteerRad = (float[])a; break;
                case 19: c.SlipFL = (float[])a; break;
                case 20: c.SlipFR = (float[])a; break;
                case 21: c.SlipRL = (float[])a; break;
                case 22: c.SlipRR = (float[])a; break;
                case 23: c.DrivenSlip = (float[])a; break;
                case 24: c.ClutchEngagement = (float[])a; break;
                case 25: c.Flags = (ushort[])a; break;
                case 26: c.Surfaces = (ushort[])a; break;
                case 28: c.WheelOmegaFL = (float[])a; break;
                case 29: c.WheelOmegaFR = (float[])a; break;
                case 30: c.WheelOmegaRL = (float[])a; break;
                case 31: c.WheelOmegaRR = (float[])a; break;
                case 32: c.TyreRadiusFL = (float[])a; break;
                case 33: c.TyreRadiusFR = (float[])a; break;
                case 34: c.TyreRadiusRL = (float[])a; break;
                case 35: c.TyreRadiusRR = (float[])a; break;
                case 36: c.SuspHeightFL = (float[])a; break;
                case 37: c.SuspHeightFR = (float[])a; break;
                case 38: c.SuspHeightRL = (float[])a; break;
                case 39: c.SuspHeightRR = (float[])a; break;
                case 40: c.HeaveMs2 = (float[])a; break;
                case 41: c.GearboxRpm = (float[])a; break;
                case 42: c.AbsActive = (byte[])a; break;
                default: throw new ArgumentOutOfRangeException("column");
            }
        }

        /// <summary>
        /// FromS and ToS are reference distances within one lap, and FromIndex/ToIndex are the
        /// matching half-open sample range. StartTimeS is the source-lap time at FromS, and
        /// DurationS is the time from there to ToS.
        /// </summary>
        sealed class Piece
        {
            public AlignedLap Lap;
            public double FromS;
            public double ToS;
            public int FromIndex;
            public int ToIndex;
            public double StartTimeS;
            public double DurationS;
        }
    }
}
