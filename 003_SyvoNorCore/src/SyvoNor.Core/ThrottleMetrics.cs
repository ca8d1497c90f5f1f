using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>The driver-throttle phases of one corner. Indexed like the corner map.</summary>
    public sealed class ThrottleMetrics
    {
        // Samples this long after an out-of-gear or open-clutch row stay masked.
        internal const double ShiftTailSeconds = 0.15;
        // Below this engagement the clutch no longer couples the pedal to the wheels.
        internal const double ClutchEngagedMin = 0.98;
        // Half-width of the mask laid around a gear change.
        internal const double GearChangeHalfWindowSeconds = 0.15;
        internal const double PickupHoldSeconds = 0.2;
        // A drop below the lift threshold must last this long to count as a lift.
        internal const double LiftMinSeconds = 0.15;
        internal const double ReversalDropPct = 10.0;
        internal const double HesitationLowPct = 5.0;
        internal const double HesitationHighPct = 60.0;
        internal const double HesitationRiseTolerancePct = 2.0;
        // Below this on both pedals the car is coasting.
        internal const double CoastBelowPct = 5.0;
        // Full throttle is searched for this far past the corner exit.
        internal const double FullThrottleExtensionM = 100.0;

        // TC re-enables within this of releasing a cut are chatter, not an event to time.
        internal const double TcsBridgeSeconds = 0.3;

        // A TC row counts as evidence of the cut's direction only when input and applied throttle
        // differ by more than this.
        internal const double TcsEvidenceMinDiffPct = 1.0;
        internal const int TcsDirectionMinSamples = 30;
        internal const double TcsDirectionMinAgreement = 0.8;

        public EvidenceSample Evidence;
        public int CornerId;
        public bool Valid;
        public bool IsFlat;
        public bool UsesDriverInput;
        public bool ShapeLowConfidence;

        /// <summary>Throttle channel to read, or null where no signal is usable.</summary>
        public static float[] ChooseSignal(LapTrace trace, int tcsDirection, out bool usesDriverInput)
        {
            if (trace == null) throw new ArgumentNullException("trace");
            var preferred = tcsDirection < 0 ? TelemetryChannels.Throttle : TelemetryChannels.ThrottleInput;
            float[] preferredSignal = tcsDirection < 0 ? trace.ThrottlePct : trace.ThrottleInputPct;
            if (preferredSignal != null && (trace.Channels & preferred) != 0)
            {
                usesDriverInput = true;
                return preferredSignal;
            }
            usesDriverInput = false;
            var preferredInput = tcsDirection < 0 ? TelemetryChannels.ThrottleInput : TelemetryChannels.Throttle;
            float[] appliedSignal = tcsDirection < 0 ? trace.ThrottleInputPct : trace.ThrottlePct;
            if (appliedSignal == null || (trace.Channels & preferredInput) == 0) return null;
            return appliedSignal;
        }

        /// <summary>True where a sample cannot be trusted as the pedal: the car is out of gear, its clutch is
        /// disengaged, a gear change is under way, TC is cutting the applied channel, or the value is missing.</summary>
        public static bool[] BuildMask(LapTrace trace, float[] signal, bool usesDriverInput, out bool flagsAvailable)
        {
            int n = trace.Count;
            var mask = new bool[n];
            var t = trace.TimeS;
            var flags = trace.Flags;
            float[] clutch = (trace.Channels & TelemetryChannels.Clutch) != 0 ? trace.ClutchEngagement : null;
            flagsAvailable = flags != null && (trace.Channels & TelemetryChannels.RawFlags) != 0;
            double tail = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                bool clutchGap = clutch != null && clutch[i] < ClutchEngagedMin;
                bool cut = flagsAvailable && !GtFlags.Has(flags[i], GtFlags.InGear);
                if (cut || clutchGap)
                {
                    mask[i] = true;
                    tail = t[i] + ShiftTailSeconds;
                }
                else if (t[i] <= tail)
                {
                    mask[i] = true;
                }
            }

            // Around every change between two forward gears.
            var gear = trace.Gear;
            if (gear != null)
            {
                for (int i = 1; i < n; i++)
                    if (gear[i] != gear[i - 1] && gear[i] >= 1 && gear[i - 1] >= 1)
                    {
                        double lo = t[i] - GearChangeHalfWindowSeconds;
                        double hi = t[i] + GearChangeHalfWindowSeconds + ShiftTailSeconds;
                        for (int j = i; j >= 0 && t[j] >= lo; j--) mask[j] = true;
                        for (int j = i; j < n && t[j] <= hi; j++) mask[j] = true;
                    }
            }

            if (!usesDriverInput && flagsAvailable) MaskTcs(trace, mask);
            // A missing value is masked, so the hold carries the last trusted one across it.
            for (int i = 0; i < n; i++)
                if (signal == null || float.IsNaN(signal[i]) || float.IsInfinity(signal[i])) mask[i] = true;
            return mask;
        }

        /// <summary>Last trusted value carried through the masked samples, for the monotone tests. NaN only
        /// where nothing had been trusted yet.</summary>
        public static float[] Hold(float[] signal, bool[] mask)
        {
            int n = mask.Length;
            var held = new float[n];
            int seed = -1;
            for (int i = 0; i < n; i++) if (!mask[i]) { seed = i; break; }
            if (seed < 0) { for (int i = 0; i < n; i++) held[i] = float.NaN; return held; }
            float current = signal[seed];
            for (int i = 0; i < n; i++)
            {
                if (!mask[i]) current = signal[i];
                held[i] = current;
            }
            return held;
        }

        /// <summary>The signal plus mask, wired once. null when nothing in the trace is usable -- no columns,
        /// or no value trusted on the whole lap.</summary>
        public static float[] PrepareSignal(LapTrace trace, int tcsDirection, out bool[] mask,
                                            out bool usesDriverInput, out bool flagsAvailable)
        {
            float[] signal = ChooseSignal(trace, tcsDirection, out usesDriverInput);
            mask = BuildMask(trace, signal, usesDriverInput, out flagsAvailable);
            if (signal == null) return null;
            bool anyTrusted = false;
            foreach (bool m in mask) if (!m) { anyTrusted = true; break; }
            return anyTrusted ? Hold(signal, mask) : null;
        }

        /// <summary>Counts the trusted, clutch-engaged TC rows on which the input channel exceeds the applied
        /// one, and those on which the applied channel exceeds the input.</summary>
        public static void CountTcsEvidence(LapTrace trace, out int inputHigher, out int appliedHigher)
        {
            inputHigher = 0; appliedHigher = 0;
            float[] inp = trace.ThrottleInputPct;
            float[] app = trace.ThrottlePct;
            var flags = trace.Flags;
            if (inp == null || app == null || flags == null || trace.ClutchEngagement == null
                || (trace.Channels & TelemetryChannels.Clutch) == 0
                || (trace.Channels & TelemetryChannels.Throttle) == 0
                || (trace.Channels & TelemetryChannels.ThrottleInput) == 0
                || (trace.Channels & TelemetryChannels.RawFlags) == 0) return;
            bool[] dirty = BuildMask(trace, inp, true, out _);
            for (int i = 0; i < trace.Count; i++)
            {
                if (dirty[i]
                    || !IsFinite(trace.ClutchEngagement[i])
                    || trace.ClutchEngagement[i] < ClutchEngagedMin
                    || !GtFlags.Has(flags[i], GtFlags.TC) || !IsFinite(app[i])) continue;
                double diff = inp[i] - app[i];
                if (diff > TcsEvidenceMinDiffPct) inputHigher++;
                else if (diff < -TcsEvidenceMinDiffPct) appliedHigher++;
            }
        }

        /// <summary>Majority vote at a supermajority or the car stays unknown. Thin evidence stays
        /// unknown -- guessing the wrong side would commit every affected corner to the wrong value.</summary>
        public static int LearnTcsDirection(int current, long inputHigher, long appliedHigher)
        {
            long decided = inputHigher + appliedHigher;
            if (decided < TcsDirectionMinSamples) return current;
            if (inputHigher >= TcsDirectionMinAgreement * decided) return +1;
            if (appliedHigher >= TcsDirectionMinAgreement * decided) return -1;
            return current;
        }

        /// <summary>Mean TC cut depth on the rows CountTcsEvidence counts, for the panel. NaN with no usable
        /// evidence.</summary>
        public static double MeanTcsCutPct(LapTrace trace, int tcsDirection)
        {
            float[] inp = trace.ThrottleInputPct;
            float[] app = trace.ThrottlePct;
            var flags = trace.Flags;
            if (inp == null || app == null || flags == null || trace.ClutchEngagement == null
                || (trace.Channels & TelemetryChannels.Clutch) == 0
                || (trace.Channels & TelemetryChannels.Throttle) == 0
                || (trace.Channels & TelemetryChannels.ThrottleInput) == 0
                || (trace.Channels & TelemetryChannels.RawFlags) == 0) return double.NaN;
            bool[] dirty = BuildMask(trace, inp, true, out _);
            double sum = 0; int n = 0;
            for (int i = 0; i < trace.Count; i++)
            {
                if (dirty[i]
                    || !IsFinite(trace.ClutchEngagement[i])
                    || trace.ClutchEngagement[i] < ClutchEngagedMin
                    || !GtFlags.Has(flags[i], GtFlags.TC) || !IsFinite(app[i])) continue;
                double d = tcsDirection < 0 ? app[i] - inp[i] : inp[i] - app[i];
                sum += Math.Max(0.0, d);
                n++;
            }
            return n > 0 ? sum / n : double.NaN;
        }

        public static ThrottleMetrics[] ComputeCorners(
            AlignedLap aligned, CornerMap map, CornerMetrics[] rows,
            float[] held, bool[] mask, bool usesDriverInput, bool flagsAvailable,
            LapEvent[] events, DrivenAxle drivenAxle, CoachSettings settings)
        {
            int n = map.Corners.Length;
            var result = new ThrottleMetrics[n];
            var trace = aligned.Trace;
            bool[] tcsMask = null;
            if (!usesDriverInput && flagsAvailable)
            {
                tcsMask = new bool[trace.Count];
                MaskTcs(trace, tcsMask);
            }

            // While the lap covers the seam, every series gets its own lap appended shifted by the
            // circumference, so windows that run past the start line can still be read.
            var times = aligned.RefS;
            var ts = trace.TimeS;
            double coveredLength = times.Length != 0 ? Math.Min(map.LapLength, times[times.Length - 1]) : 0.0;
            bool coversSeam = CoversSeam(aligned);
            if (coversSeam && held != null)
            {
                times = Extend(times, map.LapLength);
                ts = Extend(ts, trace.DurationS);
                held = Extend(held, 0.0);
                mask = Extend(mask);
                tcsMask = Extend(tcsMask);
                trace = new LapTrace(new LapTraceColumns
                {
                    Count = ts.Length,
                    TimeS = ts,
                    BrakePct = Extend(trace.BrakePct, 0.0),
                    Flags = Extend(trace.Flags),
                    Channels = trace.Channels,
                });
                aligned = new AlignedLap(trace, aligned.Reference, times,
                    new float[ts.Length], new byte[ts.Length], 0.0);
            }

            var lifts = held == null ? null : FindLifts(trace, held, settings);

            for (int k = 0; k < n; k++)
            {
                var corner = map.Corners[k];
                var own = rows != null && k < rows.Length ? rows[k] : null;
                int nextIdx = (k + 1) % n;
                var next = map.Corners[nextIdx];
                var nextRow = rows != null && nextIdx < rows.Length ? rows[nextIdx] : null;

                var m = new ThrottleMetrics
                {
                    CornerId = corner.Id,
                    UsesDriverInput = usesDriverInput,
                    // Without RawFlags the shapes read from the signal are unreliable.
                    ShapeLowConfidence = !flagsAvailable,
                    IsFlat = own != null && own.IsFlat,
                    ExitSpeedMs = own != null ? own.ExitSpeedMs : double.NaN,
                };
                result[k] = m;

                if (held == null || own == null || !own.Valid || HasOffTrack(events, map, k)) continue;

                // The window opens at brake release (else turn-in, else the corner entry) and runs past the
                // exit, but not beyond the next corner's apex or its braking point.
                double windowStart = FirstFinite(own.BrakeOffS, own.TurnInS, corner.EntryS);
                windowStart = Forward(windowStart, corner.SegmentStartS, map.LapLength);
                double apexRef = Forward(corner.ApexS, corner.SegmentStartS, map.LapLength);
                double windowEnd = Forward(corner.ExitS, apexRef, map.LapLength) + FullThrottleExtensionM;
                windowEnd = Math.Min(windowEnd, Forward(next.ApexS, apexRef + 1e-6, map.LapLength));
                if (nextRow != null && IsFinite(nextRow.BrakeOnS))
                    windowEnd = Math.Min(windowEnd,
                        Forward(nextRow.BrakeOnS, windowStart + 1e-6, map.LapLength));
                // A window past the seam can only be read when the lap covers the seam.
                if (windowEnd > map.LapLength && !coversSeam) continue;
                if (windowEnd <= map.LapLength) windowEnd = Math.Min(windowEnd, coveredLength);
                m.WindowStartS = windowStart;
                m.WindowEndS = windowEnd;

                if (IsFinite(m.WindowStartS) && m.WindowEndS > m.WindowStartS)
                {
                    int i0 = aligned.IndexAtRefS(m.WindowStartS);
                    int i1 = Math.Min(aligned.IndexAtRefS(m.WindowEndS), trace.Count);
                    if (i1 - i0 >= 2 && i0 < held.Length && IsFinite(held[i0]))
                    {
                        m.Valid = true;
                        if (!m.IsFlat)
                        {
                            // Full throttle is searched from the pickup on.
                            int j = SustainedCrossing(held, ts, i0, i1, settings.ThrottlePickupPct, PickupHoldSeconds);
                            int full = SustainedCrossing(held, ts, j > i0 ? j - 1 : i0, i1,
                                settings.FullThrottlePct, settings.FullThrottleHoldSeconds);
                            m.PickupTimingReliable = !TcsContaminatesCrossing(tcsMask, ts, i0, j, PickupHoldSeconds);
                            m.FullTimingReliable = !TcsContaminatesCrossing(tcsMask, ts, i0, full,
                                settings.FullThrottleHoldSeconds);
                            if (j >= 0) m.PickupS = Interpolate(times, held, j, settings.ThrottlePickupPct);
                            if (full >= 0) m.FullThrottleS = Interpolate(times, held, full, settings.FullThrottlePct);
                            if (j >= 0 && full >= 0)
                            {
                                m.RampM = m.FullThrottleS - m.PickupS;
                                m.RampS = Interpolate(ts, held, full, settings.FullThrottlePct)
                                        - Interpolate(ts, held, j, settings.ThrottlePickupPct);
                                m.Smoothness = SmoothnessOver(held, j, full, settings);
                            }
                            if (j >= 0) m.Reversals = CountReversals(held, j, full >= 0 ? full + 1 : i1);
                            m.HesitationS = LongestHesitation(held, mask, ts,
                                i0, full >= 0 ? full : i1, settings.ThrottleHesitationSeconds);
                        }

                        // TC share from the apex on.
                        int exitFrom = Math.Max(aligned.IndexAtRefS(apexRef), i0);
                        if (flagsAvailable && trace.Flags != null)
                            m.TcsExitShare = TcsShare(trace.Flags, ts, exitFrom, i1);
                        m.WheelspinEvents = CountWheelspin(events, map, k, drivenAxle);

                        foreach (var lift in lifts)
                        {
                            double minS = times[lift.MinIndex];
                            if (minS < corner.SegmentStartS) continue;
                            if (minS >= ExitPhaseEndS(map, k)) continue;
                            m.Lifts++;
                            if (!(lift.DepthPct > m.LiftDepthPct)) continue;
                            m.LiftDepthPct = lift.DepthPct;
                            m.LiftS = minS;
                            m.LiftStartS = times[lift.StartIndex];
                            m.LiftEndS = times[lift.EndIndex];
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Lap-wide time shares under TC, coasting and at full throttle, in percent.</summary>
        public static void ComputeLapShares(
            LapTrace trace, float[] held, bool flagsAvailable, CoachSettings settings,
            out double tcsActivePct, out double coastingPct, out double fullThrottlePct)
        {
            tcsActivePct = double.NaN; coastingPct = double.NaN; fullThrottlePct = double.NaN;
            float[] t = trace.TimeS;
            float[] brake = trace.BrakePct;
            var flags = trace.Flags;
            double total = 0, tc = 0, coast = 0, full = 0;
            bool sawSignal = false;
            bool complete = brake != null;
            for (int i = 1; i < trace.Count; i++)
            {
                // dt <= 0 belongs to no interval.
                double dt = t[i] - t[i - 1];
                if (dt <= 0) continue;
                total += dt;
                if (flagsAvailable && flags != null && GtFlags.Has(flags[i], GtFlags.TC)) tc += dt;
                if (brake != null && !IsFinite(brake[i])) complete = false;
                if (held == null || !IsFinite(held[i])) continue;
                sawSignal = true;
                if (brake != null && IsFinite(brake[i]) && brake[i] < CoastBelowPct && held[i] < CoastBelowPct) coast += dt;
                if (held[i] >= settings.FullThrottlePct) full += dt;
            }
            if (!(total > 0)) return;
            if (flagsAvailable && flags != null) tcsActivePct = 100.0 * tc / total;
            if (sawSignal)
            {
                // Coasting needs a brake value on every sample.
                if (complete) coastingPct = 100.0 * coast / total;
                fullThrottlePct = 100.0 * full / total;
            }
        }

        /// <summary>Per-corner comparison against the reference lap (delta negative = this lap faster).</summary>
        public void CompareWith(ThrottleMetrics reference)
        {
            ReferenceShapeReliable = reference != null && reference.Valid && !reference.ShapeLowConfidence;
            if (reference == null || !reference.Valid || !Valid)
            {
                PickupDeltaM = double.NaN; FullDeltaM = double.NaN;
                HesitationDeltaS = double.NaN; ExitSpeedDeltaKmh = double.NaN;
                ReferenceLifts = -1; return;
            }
            PickupDeltaM = PickupTimingReliable && reference.PickupTimingReliable ? PickupS - reference.PickupS : double.NaN;
            FullDeltaM = FullTimingReliable && reference.FullTimingReliable ? FullThrottleS - reference.FullThrottleS : double.NaN;
            HesitationDeltaS = ReferenceShapeReliable ? HesitationS - reference.HesitationS : double.NaN;
            ExitSpeedDeltaKmh = (ExitSpeedMs - reference.ExitSpeedMs) * 3.6;
            ReferenceLifts = ReferenceShapeReliable ? reference.Lifts : -1;
        }

        /// <summary>Elapsed time over (startS, endS] on both laps, differenced in milliseconds. Positive = this
        /// lap slower. Ranges past the seam are measured on each lap's own circular clock. NaN when either
        /// series has no coverage.</summary>
        public static double ComputeExitLossMs(AlignedLap lap, AlignedLap reference, double startS, double endS)
        {
            if (lap == null || reference == null || lap.RefS.Length == 0 || reference.RefS.Length == 0)
                return double.NaN;
            double L = reference.LapLength;
            while (endS - startS > L) startS += L;

            if (endS > L || startS >= L)
            {
                // Both laps must cover the seam for the range to be measured across it.
                if (!CoversSeam(lap) || !CoversSeam(reference)) return double.NaN;
                double secs = CircularTime(lap, endS) - CircularTime(lap, startS)
                            - (CircularTime(reference, endS) - CircularTime(reference, startS));
                double loss = secs * 1000.0;
                return startS < endS && IsFinite(loss) ? loss : double.NaN;
            }

            // The end is clamped to what both series cover; the start is not clamped.
            double last = Math.Min(lap.RefS[lap.RefS.Length - 1], reference.RefS[reference.RefS.Length - 1]);
            if (endS > last) endS = last;
            if (!(endS > startS)) return double.NaN;
            double lt = lap.TimeAtRefS(endS) - lap.TimeAtRefS(startS);
            double rt = reference.TimeAtRefS(endS) - reference.TimeAtRefS(startS);
            double lossMs = (lt - rt) * 1000.0;
            return IsFinite(lossMs) ? lossMs : double.NaN;
        }

        /// <summary>End of corner <paramref name="k"/>'s exit phase: the start of the next corner's segment
        /// after the apex.</summary>
        public static double ExitPhaseEndS(CornerMap map, int k)
        {
            var corners = map.Corners;
            var c = corners[k];
            double apexRef = Forward(c.ApexS, c.SegmentStartS, map.LapLength);
            return Forward(corners[(k + 1) % corners.Length].SegmentStartS, apexRef + 1e-6, map.LapLength);
        }

        /// <summary>The held signal's value where <paramref name="s"/>'s mini sector begins. NaN past the data.</summary>
        public static double SignalAtRefS(AlignedLap aligned, float[] held, double s)
        {
            if (aligned == null || held == null || double.IsNaN(s)) return double.NaN;
            int i = aligned.IndexAtRefS(s);
            return i < held.Length ? held[i] : double.NaN;
        }

        /// <summary>True where the reference was at full throttle everywhere in (start, end], also across
        /// the seam when the lap covers it.</summary>
        internal static bool ReferenceFullThroughout(AlignedLap aligned, float[] held, double start, double end, double full)
        {
            if (aligned == null || held == null || !IsFinite(start) || !IsFinite(end) || end < start) return false;
            double L = aligned.LapLength;
            double full_laps = Math.Floor(start / L);
            start -= full_laps * L;
            end -= full_laps * L;
            if (end > L && !CoversSeam(aligned)) return false;
            double head_start = start % L;
            double head_end = end % L;
            if (end <= L) head_end = end;
            if (!FullRange(aligned, held, head_start, end > L ? L : head_end, full)) return false;
            return end <= L || FullRange(aligned, held, 0.0, head_end, full);
        }

        private static bool FullRange(AlignedLap a, float[] held, double start, double end, double full)
        {
            if (start < a.RefS[0] || end > a.RefS[a.RefS.Length - 1]) return false;
            double first = a.ValueAtRefS(held, start), last = a.ValueAtRefS(held, end);
            if (!IsFinite(first) || !IsFinite(last) || first < full || last < full) return false;
            for (int i = a.IndexAtRefS(start); i < held.Length && a.RefS[i] <= end; i++)
                if (!IsFinite(held[i]) || held[i] < full) return false;
            return true;
        }

        // Moves a position forward by whole laps until it is no longer behind the anchor.
        private static double Forward(double s, double anchor, double length)
        {
            if (!IsFinite(s)) return double.NaN;
            while (s < anchor) s += length;
            return s;
        }

        private static bool CoversSeam(AlignedLap a)
            => a.RefS.Length >= 2 && a.RefS[0] <= 0f && a.RefS[a.RefS.Length - 1] >= a.LapLength
               && IsFinite(a.TimeAtRefS(0.0)) && IsFinite(a.TimeAtRefS(a.LapLength));

        // Time at a position that may lie past the seam, counting whole laps of this lap's own duration.
        private static double CircularTime(AlignedLap a, double s)
        {
            double laps = Math.Floor(s / a.LapLength);
            double inLap = s - laps * a.LapLength;
            return a.TimeAtRefS(inLap) + laps * (a.TimeAtRefS(a.LapLength) - a.TimeAtRefS(0.0));
        }

        // The last sample stays singular: the first appended one is the same instant one lap later.
        private static float[] Extend(float[] a, double offset)
        {
            if (a == null) return null;
            var r = new float[a.Length * 2 - 1];
            Array.Copy(a, r, a.Length);
            for (int i = 1; i < a.Length; i++) r[a.Length + i - 1] = (float)(a[i] + offset);
            return r;
        }

        private static T[] Extend<T>(T[] a)
        {
            if (a == null) return null;
            var r = new T[a.Length * 2 - 1];
            Array.Copy(a, r, a.Length);
            Array.Copy(a, 1, r, a.Length, a.Length - 1);
            return r;
        }

        // Masks every TC row, and bridges the gap between two TC rows no further apart than TcsBridgeSeconds.
        private static void MaskTcs(LapTrace trace, bool[] mask)
        {
            int start = -1;
            for (int i = 0; i < trace.Count; i++)
            {
                if (GtFlags.Has(trace.Flags[i], GtFlags.TC))
                {
                    mask[i] = true;
                    if (start >= 0 && trace.TimeS[i] - trace.TimeS[start] <= TcsBridgeSeconds)
                        for (int j = start + 1; j < i; j++) mask[j] = true;
                    start = i;
                }
            }
        }

        /// <summary>True when TC masked any sample from just before the window start until the crossing's
        /// hold has elapsed.</summary>
        private static bool TcsContaminatesCrossing(bool[] tcsMask, float[] time,
                                                    int from, int crossing, double holdSeconds)
        {
            if (tcsMask == null || crossing < 0) return false;
            for (int i = Math.Max(0, from - 1); i < tcsMask.Length; i++)
            {
                if (tcsMask[i]) return true;
                if (i >= crossing && time[i] - time[crossing] >= holdSeconds) break;
            }
            return false;
        }

        /// <summary>Drops from sustained full throttle. MinIndex is the deepest point; the drop runs from the
        /// preceding peak at least the configured lift drop.</summary>
        private static List<LiftEvent> FindLifts(LapTrace trace, float[] held, CoachSettings s)
        {
            var lifts = new List<LiftEvent>();
            float[] t = trace.TimeS, brake = trace.BrakePct;
            bool inFull = false, inLift = false;
            int fullStart = -1, liftStart = -1, minIdx = -1;
            double peak = 0;
            for (int i = 0; i < trace.Count; i++)
            {
                double v = held[i];
                if (!IsFinite(v) || brake == null || !IsFinite(brake[i]) || brake[i] >= s.BrakeOnsetPct)
                    { inFull = false; inLift = false; fullStart = -1; continue; }
                if (!inFull)
                {
                    if (v >= s.FullThrottlePct)
                    {
                        if (fullStart < 0) fullStart = i;
                        if (t[i] - t[fullStart] >= s.FullThrottleHoldSeconds) { inFull = true; peak = v; }
                    }
                    else fullStart = -1;
                    continue;
                }
                double threshold = peak - s.ThrottleLiftDropPct;
                if (!inLift)
                {
                    if (v > peak) peak = v;
                    else if (v <= threshold) { inLift = true; liftStart = i; minIdx = i; }
                }
                else if (v > threshold)
                {
                    if (t[i] - t[liftStart] >= LiftMinSeconds)
                        lifts.Add(new LiftEvent { MinIndex = minIdx, StartIndex = liftStart, EndIndex = i,
                            DepthPct = peak - held[minIdx] });
                    inLift = false;
                }
                else
                {
                    if (v < held[minIdx]) minIdx = i;
                }
            }
            return lifts;
        }

        /// <summary>First instant after here the signal is at <paramref name="level"/> and stays there for
        /// <paramref name="holdSeconds"/>; -1 if the window ends first.</summary>
        internal static int SustainedCrossing(float[] v, float[] t, int from, int to, double level, double holdSeconds)
        {
            bool below = false;
            for (int i = Math.Max(0, from); i < to && i < v.Length; i++)
            {
                if (v[i] < level) { below = true; continue; }
                if (!below) continue;
                bool held = true;
                int j = i;
                for (; j < v.Length && t[j] - t[i] < holdSeconds; j++)
                    if (v[j] < level) { held = false; break; }
                if (held && j < v.Length) return i;
            }
            return -1;
        }

        internal static double Interpolate(float[] x, float[] v, int j, double level)
        {
            if (j <= 0) return x[0];
            double v0 = v[j - 1], v1 = v[j];
            if (!(v1 > v0)) return x[j];
            double a = (level - v0) / (v1 - v0);
            if (a < 0) a = 0; else if (a > 1) a = 1;
            return x[j - 1] + a * (x[j] - x[j - 1]);
        }

        internal static double SmoothnessOver(float[] v, int from, int to, CoachSettings s)
        {
            double range = s.FullThrottlePct - s.ThrottlePickupPct;
            if (!(range > 0) || from < 1 || to < from || to >= v.Length) return double.NaN;
            if (to == from) return 1.0;
            double variation = Math.Abs(v[from] - s.ThrottlePickupPct);
            for (int i = from + 1; i < to; i++) variation += Math.Abs(v[i] - v[i - 1]);
            variation += Math.Abs(s.FullThrottlePct - v[to - 1]);
            return variation > 0 ? Math.Min(1.0, range / variation) : double.NaN;
        }

        internal static int CountReversals(float[] v, int from, int to)
        {
            if (from < 0 || from >= v.Length) return 0;
            int count = 0;
            bool falling = false;
            double peak = v[from], trough = v[from];
            for (int i = from + 1; i < to && i < v.Length; i++)
            {
                double x = v[i];
                if (!falling)
                {
                    if (x > peak) peak = x;
                    else if (peak - x >= ReversalDropPct) { count++; falling = true; trough = x; }
                }
                else if (x < trough) trough = x;
                else if (x - trough >= ReversalDropPct) { falling = false; peak = x; }
            }
            return count;
        }

        /// <summary>Longest flat step in [from,to): the command held at a mid level (5-60 %) without rising
        /// more than the tolerance. 0 when shorter than <paramref name="minSeconds"/>.</summary>
        internal static double LongestHesitation(float[] v, bool[] mask, float[] t, int from, int to, double minSeconds)
        {
            double best = 0;
            int i = Math.Max(0, from);
            while (i < to && i < v.Length)
            {
                if (mask[i] || v[i] < HesitationLowPct || v[i] > HesitationHighPct) { i++; continue; }
                double level = v[i];
                int j = i + 1;
                while (j < to && j < v.Length && !mask[j] && v[j] >= HesitationLowPct
                    && v[j] <= HesitationHighPct && v[j] <= level + HesitationRiseTolerancePct) j++;
                double span = t[j - 1] - t[i];
                if (span > best) best = span;
                i = j;
            }
            return best >= minSeconds ? best : 0;
        }

        /// <summary>TC seconds as a duration SHARE over a sample range.</summary>
        internal static double TcsShare(ushort[] flags, float[] t, int from, int to)
        {
            if (to - from < 2) return double.NaN;
            double tc = 0, total = 0;
            for (int i = from + 1; i < to && i < t.Length; i++)
            {
                double dt = t[i] - t[i - 1];
                if (dt <= 0) continue;
                total += dt;
                if (GtFlags.Has(flags[i], GtFlags.TC)) tc += dt;
            }
            return total > 0 ? tc / total : double.NaN;
        }

        internal static int CountWheelspin(LapEvent[] events, CornerMap map, int k, DrivenAxle axle)
        {
            if (events == null) return 0;
            int n = 0;
            foreach (var e in events)
            {
                if (e.Kind != LapEventKind.Wheelspin) continue;
                // A spin belongs to the corner it started in.
                if (k >= 0 && (double.IsNaN(e.StartRefS) || map.IndexAt(e.StartRefS) != k)) continue;
                if (OnDrivenAxle(e.Wheels, axle)) n++;
            }
            return n;
        }

        /// <summary>True when the wheels are on the driven axle; an empty mask, and any mask on a car that
        /// drives neither axle alone, counts.</summary>
        internal static bool OnDrivenAxle(WheelMask wheels, DrivenAxle axle)
        {
            if (wheels == WheelMask.None) return true;
            if (axle == DrivenAxle.Rear) return (wheels & WheelMask.Rear) != 0;
            if (axle == DrivenAxle.Front) return (wheels & WheelMask.Front) != 0;
            return true;
        }

        /// <summary>Any off-track event touching the corner's segment.</summary>
        internal static bool HasOffTrack(LapEvent[] events, CornerMap map, int k)
        {
            if (events == null) return false;
            var corners = map.Corners;
            var c = corners[k];
            double entry = c.SegmentStartS;
            double exit = Forward(corners[(k + 1) % corners.Length].SegmentStartS, entry + 1e-6, map.LapLength);
            foreach (var e in events)
            {
                if (e.Kind != LapEventKind.OffTrack) continue;
                if (!double.IsNaN(e.StartRefS) && map.IndexAt(e.StartRefS) == k) return true;
                if (!double.IsNaN(e.EndRefS) && map.IndexAt(e.EndRefS) == k) return true;
                // An event that straddles the segment with both ends elsewhere, tested in each copy of the
                // position axis.
                if (IsFinite(e.StartRefS) && IsFinite(e.EndRefS))
                {
                    double end = Forward(e.EndRefS, e.StartRefS, map.LapLength);
                    for (int lap = -1; lap <= 1; lap++)
                        if (e.StartRefS < exit + lap * map.LapLength && end >= entry + lap * map.LapLength)
                            return true;
                }
            }
            return false;
        }

        internal static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        private static double FirstFinite(double a, double b, double c) => IsFinite(a) ? a : (IsFinite(b) ? b : c);

        private struct LiftEvent
        {
            public int MinIndex, StartIndex, EndIndex;
            public double DepthPct;
        }

        public double WindowStartS = double.NaN, WindowEndS = double.NaN;
        public double PickupS = double.NaN, FullThrottleS = double.NaN;
        public double RampM = double.NaN, RampS = double.NaN, Smoothness = double.NaN;
        public int Reversals;
        public double HesitationS;
        public int Lifts;
        public double LiftDepthPct, LiftS = double.NaN;
        // Where the deepest lift starts and ends.
        internal double LiftStartS = double.NaN, LiftEndS = double.NaN;
        internal bool PickupTimingReliable = true, FullTimingReliable = true;
        public int WheelspinEvents;
        public double TcsExitShare = double.NaN;
        public double ExitSpeedMs = double.NaN;
        public bool ReferenceFlatAtLift;
        internal bool ReferenceShapeReliable;
        public double PickupDeltaM = double.NaN, FullDeltaM = double.NaN;
        public double HesitationDeltaS = double.NaN, ExitSpeedDeltaKmh = double.NaN;
        public double ExitLossMs = double.NaN;
        public int ReferenceLifts = -1;
    }

    /// <summary>The throttle readings shown for the current lap and corner.</summary>
    public sealed class ThrottleStatus
    {
        public int LapNumber { get; set; } = -1;
        public int CornerId { get; set; } = -1;
        public string State { get; set; } = "";
        public string SignalText { get; set; } = "";
        public ThrottleMetrics[] Corners { get; set; } = Array.Empty<ThrottleMetrics>();

        public string LastMessage { get; set; } = "";
        public string LastMessageConfidence { get; set; } = "";

        public double PickupDeltaM { get; set; } = double.NaN;
        public double FullDeltaM { get; set; } = double.NaN;
        public double Smoothness { get; set; } = double.NaN;
        // Whole-lap shares; NaN where the source cannot say.
        public double TcsActivePct { get; set; } = double.NaN;
        public double CoastingPct { get; set; } = double.NaN;
        public double FullThrottlePct { get; set; } = double.NaN;

        /// <summary>Mean TC cut on this lap.</summary>
        public double TcsCutMeanPct { get; set; } = double.NaN;

        /// <summary>The TC direction the car's evidence settled on.</summary>
        public int TcsCutDirection { get; set; }

        public bool ShapeLowConfidence { get; set; }

        public int WheelspinEvents { get; set; }
    }

    // X, Z and S of one of the driver's sampled points, for the panel's trace lines.
    public struct TracePoint
    {
        public double X;
        public double Z;
        public double S;

        public TracePoint(double x, double z, double s)
        {
            X = x;
            Z = z;
            S = s;
        }
    }
}
