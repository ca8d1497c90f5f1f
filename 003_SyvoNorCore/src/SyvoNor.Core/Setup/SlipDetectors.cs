using System;
using System.Globalization;
using System.Collections.Generic;


namespace SyvoNor.Core
{
    /// <summary>
    /// Source B of section 11.1.3: the modal detectors, and the only classifiers
    /// in the whole design that take raw telemetry as their input. Every
    /// threshold here is an absolute physical action (10.3's rule) applied
    /// directly by 11.2.4, which is what lets the building block 7 comparison
    /// check these numbers on paper instead of simulating everything.
    /// </summary>
    internal static class SlipDetectors
    {
        // The absolute physical actions of 10.3. They carry their own margins
        // (band-relative where a value already is, wherever one exists).
        //
        // Rear sliding, as a margin over this car's own rear slip envelope.
        internal const double RearSlipMarginDeg = 1.0;
        internal const double RearSlideSeconds = 0.3;

        // Mid-corner understeer: the car is AT the grip limit (95% of this
        // car's own quantile) with almost no rear slip, and the lateral error
        // to the reference line is real for 0.25 s. Source B's ruling: no
        // absolute deg budget for lateral error (track widths differ), band-
        // relative lateral acceleration, steering-normalised, measured.
        internal const double UndersteerEnvelopeFraction = 0.95;

        // "almost no rear slip": below every detector's rear-angle floor by a
        // margin (11.1.3's 5 deg region is ITS floor).
        internal const double UndersteerMaxRearSlipDeg = 3.0;

        // Corridor normalisation (10.8): running wide while awake on the line
        // is RacingImprovement's business, never a grip problem.
        internal const double RunningWideM = 2.0;

        internal const double RunningWideCurvatureFraction = 0.95;
        internal const double UndersteerSeconds = 0.25;

        // Braking instability: braking on a straight reads the raw slip
        // channels (no modelled angle can be trusted at that speed and slip),
        // with a floor so mild scrubs do not register.
        internal const double BrakingMinPct = 50.0;

        /// <summary>
        /// 20 m/s is 72 km/h.
        /// </summary>
        internal const double BrakingMinSpeedMps = 20.0;
        internal const double StraightLatAccMs2 = 2.0;
        /// <summary>
        /// A curvature of 0.002 1/m is a 500 m radius.
        /// </summary>
        internal const double StraightCurvature = 0.002;
        internal const double MinBrakingSeconds = 0.2;

        // Braking instability: a straight brake with locking, or a wandering
        // yaw rate rather than a held line.
        internal const double AxleLockMargin = 0.05;

        // Lift-off.
        internal const double LiftOffTriggerSeconds = 0.3;

        // Matches esr.lua's ESR_LIFT_LAT_FRACTION.
        internal const double LiftOffLatFraction = 0.50;

        // Matches esr.lua's ESR_LIFT_BETA_RISE: 2 deg.
        internal const double LiftOffBetaRiseDeg = 2.0;

        internal const double GearMaskSeconds = 0.3;
        /// <summary>
        /// Clutch engagement under 0.98 counts as not fully engaged.
        /// </summary>
        internal const double ClutchEngaged = 0.98;

        // Power oversteer: throttle while the rear is already slipping.
        internal const double PowerThrottlePct = 50.0;

        // Matches esr.lua's ESR_POWER_BETA_RISE: the rear visibly stepped out
        // (deg beyond the window's own floor) or is rotating fast enough to be
        // oversteer before it shows in the angle.
        internal const double PowerBetaRiseDeg = 2.0;

        internal const double PowerBetaRateDegS = 5.0;

        // Oversteer snap at handover. ONE shared 20 deg/s for snaps.
        internal const double SnapRateDegS = 20.0;

        /// <summary>
        /// The length of the held-heading window that must precede a snap's onset.
        /// </summary>
        internal const double SnapStableSeconds = 0.5;

        // Stable-first screen: before the abrupt rotation the line must hold
        // its heading (10.3's ruling).
        internal const double SnapStableBetaDeg = 1.5;

        internal const double SnapStableRateDegS = 5.0;

        // The natural driver response to an oversteer snap: a real
        // countersteer starting within this of the rate blink.
        internal const double SnapCountersteerSeconds = 0.5;

        /// <summary>
        /// Rear-axle sliding beyond this corner's own rear slip envelope,
        /// sustained through the entry or mid window. Steering-independent,
        /// and never attached to lift-off: Source B's ruling separates
        /// rear-initiated rotation (Oversteer-RearSlide) from forward-
        /// initiated (Oversteer-LiftOff).
        /// </summary>
        public static void RearSlide(DetectionInput d, SymptomSet output)
        {
            // Runs only when slip is available and balance is not.
            if (!d.Slip.Available || d.Balance.Available) return;
            // The setting is a percent, and the pool takes a fraction: 95 becomes 0.95.
            double envelope = d.Pools.RearSlipQuantile(d.Settings.RearSlipPercentile / 100.0);
            if (double.IsNaN(envelope)) return;
            double limit = envelope + RearSlipMarginDeg;
            LapTrace t = d.Trace;

            foreach (CornerPhases c in d.Corners)
            {
                if (c.Excluded) continue;
                foreach (SetupPhase phase in new[] { SetupPhase.Entry, SetupPhase.Mid })
                {
                    double runSeconds = 0;
                    double worst = 0;
                    int start = -1;
                    PhaseWindow w = c.Window(phase);
                    // Clamped so a window reaching past the trace end is not indexed.
                    for (int i = w.Start; i < Math.Min(w.End, t.Count); i++)
                    {
                        // Owner-gated, like every exit-family detector: in a
                        // shared window the rear angle there belongs to the
                        // neighbouring corner while it is the other's circle.
                        double beta = d.Slip.RearSlipDeg[i];
                        // A NaN angle or a non-owned sample breaks the run like a sub-limit one.
                        if (c.Owns(phase, t, i) && !double.IsNaN(beta) && beta > limit)
                        {
                            if (start < 0) start = i;
                            // Run length runs from the run's first sample to this one, plus one
                            // sample period, so a lone sample counts as Dt. For example, samples
                            // at 1.00 s and 1.25 s with Dt 0.05 give 0.30 s, which meets
                            // RearSlideSeconds. Only the longest run is kept.
                            runSeconds = Math.Max(runSeconds, t.TimeS[i] - t.TimeS[start] + d.Dt);
                            // Worst is taken over every qualifying sample in the phase, not only
                            // the longest run. It is measured from the envelope, so it includes
                            // the 1 deg margin: envelope 4, beta 6 gives 2.0.
                            worst = Math.Max(worst, beta - envelope);
                        }
                        else
                        {
                            start = -1;
                        }
                    }
                    if (runSeconds < RearSlideSeconds) continue;
                    SetupSymptom symptom = phase == SetupPhase.Entry
                        ? SetupSymptom.EntryOversteer : SetupSymptom.MidOversteer;
                    output.Add(new SymptomObservation(
                        symptom,
                        cornerId: c.Corner.Id, phase: phase, speedBand: c.Band,
                        lapsWithSymptom: 1, lapsObserved: 1,
                        magnitude: worst, robustT: double.NaN,
                        confidence: SymptomKinds.TierCap(TelemetryTier.A, symptom),
                        evidence: string.Format(CultureInfo.InvariantCulture,
                            "{0} {1}: rear sliding {2:0.0} deg beyond its usual angle for {3:0.00} s",
                            SymptomKinds.CornerLabel(c.Corner.Id), BalanceDetector.PhaseName(phase),
                            worst, runSeconds),
                        tier: TelemetryTier.A));
                }
            }
        }

        /// <summary>
        /// Section 11.2.5's "UNDERSTEER, INFERRED FROM MOTION": the corner is
        /// at the grip limit at its speed with negligible rear slip, and the
        /// line is running wide. STRICTLY degraded corpus rows only (Source
        /// B's ruling): with steering observable this is not consulted,
        /// because "wide" then needs no inference at all.
        /// </summary>
        public static void InferredUndersteer(DetectionInput d, SymptomSet output)
        {
            LapTrace t = d.Trace;
            if (!d.Slip.Available || d.Balance.Available) return;           // degraded rows only
            if (d.Envelope == null || !d.Envelope.IsValid) return;

            // The "wide" side of the test is the line-follower's own signal,
            // normalised through the reference the scenario supplied (10.8);
            // without an aligned lane, there is no "wide" to measure.
            if (d.Aligned == null || d.ReferenceAligned == null || t.LatAccMs2 == null
                || d.Aligned.LateralErrorM == null) return;
            LapTrace refTrace = d.ReferenceAligned.Trace;
            // The reference curvature needs both yaw rate and speed from the reference trace.
            if (refTrace == null || refTrace.YawRateRadS == null || refTrace.SpeedMs == null) return;

            foreach (CornerPhases c in d.Corners)
            {
                if (c.Excluded) continue;
                double runSeconds = 0;
                int start = -1;
                var wide = new List<double>();
                for (int i = c.Mid.Start; i < Math.Min(c.Mid.End, t.Count); i++)
                {
                    if (c.Owns(SetupPhase.Mid, t, i) && Wide(d, i))
                    {
                        if (start < 0) start = i;
                        runSeconds = Math.Max(runSeconds, t.TimeS[i] - t.TimeS[start] + d.Dt);
                        wide.Add(d.Aligned.LateralErrorM[i]);
                    }
                    else
                    {
                        start = -1;
                    }
                }
                if (runSeconds < UndersteerSeconds) continue;
                // A run of at least 0.25 s needs at least one sample, so the list is never empty
                // here. The median covers every wide sample in the mid window, not just the
                // longest run.
                double[] toMedian = wide.ToArray();
                double error = Signal.Median(toMedian, toMedian.Length);
                output.Add(new SymptomObservation(
                    SetupSymptom.MidUndersteer,
                    cornerId: c.Corner.Id, phase: SetupPhase.Mid, speedBand: c.Band,
                    lapsWithSymptom: 1, lapsObserved: 1,
                    magnitude: error, robustT: double.NaN,
                    confidence: AdviceConfidence.Low,
                    evidence: string.Format(CultureInfo.InvariantCulture,
                        "{0} mid-corner: at the grip limit and {1:0.0} m wide of the reference line (inferred without steering)",
                        SymptomKinds.CornerLabel(c.Corner.Id), error),
                    tier: TelemetryTier.A));
            }
        }

        private static bool Wide(DetectionInput d, int i)
        {
            LapTrace t = d.Trace;
            double v = t.SpeedMs[i];
            double lat = Math.Abs(t.LatAccMs2[i]);
            // Below 15 m/s, or under 95% of the envelope limit at this speed, the car is not at
            // the grip limit.
            if (double.IsNaN(v) || v < 15.0 || lat < UndersteerEnvelopeFraction * d.Envelope.LimitAt(v))
            {
                return false;
            }
            // Written negated so that a NaN rear slip or lateral error rejects the sample.
            if (!(d.Slip.RearSlipDeg[i] < UndersteerMaxRearSlipDeg)) return false;
            if (!(d.Aligned.LateralErrorM[i] > RunningWideM)) return false;

            // Running wide while holding less than 95% of the reference
            // curvature at this point of the line.
            double refS = d.Aligned.RefS[i];
            double refYaw = d.ReferenceAligned.ValueAtRefS(d.ReferenceAligned.Trace.YawRateRadS, refS);
            double refV = d.ReferenceAligned.ValueAtRefS(d.ReferenceAligned.Trace.SpeedMs, refS);
            // A reference speed under 1 m/s would make the reference curvature blow up, so such
            // points are skipped.
            if (double.IsNaN(refYaw) || double.IsNaN(refV) || refV < 1.0) return false;
            // Curvature is yaw rate over speed: 0.5 rad/s at 25 m/s is 0.02 1/m. Against a
            // reference of 0.022, the bar is 0.0209, so 0.02 counts as wide.
            double curvature = Math.Abs(t.YawRateRadS[i]) / v;
            double refCurvature = Math.Abs(refYaw) / refV;
            return curvature < RunningWideCurvatureFraction * refCurvature;
        }

        /// <summary>
        /// Brake locking and a yawing straight. Severity is the body slip
        /// value itself over this track's braking episodes.
        /// </summary>
        public static void BrakingInstability(DetectionInput d, SymptomSet output)
        {
            LapTrace t = d.Trace;
            if (!d.Slip.Available || t.BrakePct == null || t.BodySlipRad == null) return;

            // One episode at a time: a contiguous run of straight braking long
            // enough to matter.
            var episodes = new List<int[]>();
            int start = -1;
            // Iterating to Count inclusive, with braking forced false there, closes a run that
            // reaches the trace end.
            for (int i = 0; i <= t.Count; i++)
            {
                bool braking = i < t.Count && IsStraightBraking(t, i);
                if (braking && start < 0) start = i;
                if (!braking && start >= 0)
                {
                    // Duration uses the last braking sample, i - 1, plus one period. The episode
                    // end stored below is exclusive.
                    if (t.TimeS[i - 1] - t.TimeS[start] + d.Dt >= MinBrakingSeconds)
                    {
                        episodes.Add(new[] { start, i });
                    }
                    start = -1;
                }
            }

            // Pool this track's straight braking for the wider envelope (10.12).
            var pooledSlip = new List<float>();
            var pooledYaw = new List<float>();
            foreach (int[] e in episodes)
            {
                for (int i = e[0]; i < e[1]; i++)
                {
                    pooledSlip.Add((float)Math.Abs(t.BodySlipRad[i] * SlipSignals.RadToDeg));
                    pooledYaw.Add(Math.Abs(t.YawRateRadS[i]));
                }
            }
            // The pool is fed before the quantiles are read, so this lap's own episodes, excluded
            // ones included, shape the 95% thresholds they are then judged against.
            d.Pools.AddBraking(pooledSlip.ToArray(), pooledYaw.ToArray());
            double slipThreshold = d.Pools.BrakeBetaQuantile(0.95);
            double yawThreshold = d.Pools.BrakeYawQuantile(0.95);

            foreach (int[] e in episodes)
            {
                // Exclusion is checked only after pooling, so excluded episodes still widen the
                // envelope.
                if (d.ExcludedAt(e[0])) continue;
                double worstSlip = 0;
                double yawSumSquared = 0;
                double frontMin = 0, rearMin = 0;
                int count = 0;
                int slipCount = 0;
                for (int i = e[0]; i < e[1]; i++)
                {
                    worstSlip = Math.Max(worstSlip, Math.Abs(t.BodySlipRad[i] * SlipSignals.RadToDeg));
                    // Cast before multiplying so the square is formed in double.
                    yawSumSquared += (double)t.YawRateRadS[i] * t.YawRateRadS[i];
                    count++;
                    if (t.SlipFL != null && t.SlipFR != null && t.SlipRL != null && t.SlipRR != null)
                    {
                        frontMin += Math.Min(t.SlipFL[i], t.SlipFR[i]);
                        rearMin += Math.Min(t.SlipRL[i], t.SlipRR[i]);
                        slipCount++;
                    }
                }
                // Every stored episode has e[1] > e[0], so count is at least 1.
                double rms = Math.Sqrt(yawSumSquared / count);
                // Both bars must be cleared: the absolute setting and this track's pooled 95%
                // quantile. The quantile alone would flag the calmest lap's worst moment, and the
                // setting alone would ignore the track.
                bool slipping = worstSlip > d.Settings.BrakingInstabilitySlipDeg
                    && worstSlip >= slipThreshold;
                bool wandering = rms > d.Settings.BrakingInstabilityYawRms
                    && rms >= yawThreshold;
                if (!slipping && !wandering) continue;

                string axle = "neither axle locking";
                if (slipCount > 0)
                {
                    // Each axle's per-sample wheel minimum is averaged. The lower average is named
                    // only when it is more than 0.05 below the other. For example, front 0.90 and
                    // rear 0.82 gives 0.82 < 0.85, so the rear is named.
                    frontMin /= slipCount;
                    rearMin /= slipCount;
                    if (rearMin < frontMin - AxleLockMargin) axle = "rear wheels closer to locking";
                    else if (frontMin < rearMin - AxleLockMargin) axle = "front wheels closer to locking";
                }
                // A corner id below 1 yields evidence without a corner label.
                int cornerId = d.CornerIdAt(e[0]);
                output.Add(new SymptomObservation(
                    SetupSymptom.BrakingInstability,
                    cornerId: cornerId, phase: SetupPhase.Braking,
                    speedBand: SymptomKinds.BandOfSpeed(d.Speed(e[0])),
                    lapsWithSymptom: 1, lapsObserved: 1,
                    magnitude: worstSlip, robustT: double.NaN,
                    confidence: SymptomKinds.TierCap(TelemetryTier.A, SetupSymptom.BrakingInstability),
                    evidence: string.Format(CultureInfo.InvariantCulture,
                        "{0}braking: body slip up to {1:0.0} deg, yaw {2:0.00} rad/s RMS, {3}",
                        cornerId >= 1 ? SymptomKinds.CornerLabel(cornerId) + " " : "",
                        worstSlip, rms, axle),
                    tier: TelemetryTier.A));
            }
        }

        /// <summary>
        /// A straight brake, for detector (4): hard braking at speed with
        /// little lateral acceleration or curvature.
        /// </summary>
        internal static bool IsStraightBraking(LapTrace t, int i)
        {
            double speedMs = t.SpeedMs[i];
            // The negated form also rejects NaN brake or speed, since every comparison with NaN is
            // false.
            if (!(t.BrakePct[i] >= BrakingMinPct) || !(speedMs > BrakingMinSpeedMps)) return false;
            double lat = t.LatAccMs2 != null ? Math.Abs(t.LatAccMs2[i]) : double.NaN;
            double curvature = t.YawRateRadS != null
                ? Math.Abs(t.YawRateRadS[i]) / speedMs : double.NaN;
            // Either half suffices. A missing or NaN channel fails only its own half. At 30 m/s, a
            // yaw of 0.05 rad/s gives a curvature of 0.0017, which is below 0.002, so the brake
            // counts as straight even with high lateral acceleration.
            return lat < StraightLatAccMs2 || curvature < StraightCurvature;
        }

        /// <summary>
        /// Lift-off oversteer: the rear stepping out within the lift-off
        /// window after a throttle drop at a corner's speed.
        /// </summary>
        public static void LiftOff(DetectionInput d, SymptomSet output)
        {
            LapTrace t = d.Trace;
            if (!d.DerivativesAllowed || !d.Slip.Available || !d.Slip.RateAvailable) return;
            if (d.Envelope == null || !d.Envelope.IsValid || t.LatAccMs2 == null) return;
            float[] throttle = DetectionInput.HasValues(t.ThrottleInputPct)
                ? t.ThrottleInputPct : t.ThrottlePct;
            if (throttle == null) return;

            int triggerSamples = d.Samples(LiftOffTriggerSeconds);
            int windowSamples = d.Samples(d.Settings.LiftOffWindowSeconds);
            int maskSamples = d.Samples(GearMaskSeconds);
            double rateThreshold = d.Settings.SnapOversteerRateDegS;
            // The excess floor is converted from deg to rad. It is scaled by the balance threshold
            // scale only when balance is available.
            double excessFloor = d.Settings.OversteerExcessDeg * Math.PI / 180.0
                * (d.Balance.Available ? d.Balance.ThresholdScale : 1.0);

            // Starts at 1 because the edge test reads i - 1.
            for (int i = 1; i < t.Count; i++)
            {
                // Edge trigger: only the first sample where the drop reaches the setting counts,
                // because the previous sample's drop must still be below it. A throttle held low
                // therefore does not re-fire every sample.
                if (Drop(throttle, i, triggerSamples) < d.Settings.LiftOffDropPct) continue;
                if (Drop(throttle, i - 1, triggerSamples) >= d.Settings.LiftOffDropPct) continue;

                double v = t.SpeedMs[i];
                if (double.IsNaN(v)) continue;
                // Straight lifts oversteer nothing.
                if (Math.Abs(t.LatAccMs2[i]) <= LiftOffLatFraction * d.Envelope.LimitAt(v)) continue;
                // The mask spans the throttle lookback plus a gear mask before the lift, and a
                // gear mask after it, clamped to the trace.
                if (GearChange(t, Math.Max(0, i - triggerSamples - maskSamples),
                    Math.Min(t.Count - 1, i + maskSamples))) continue;   // shift-blip classification
                if (d.ExcludedAt(i)) continue;

                // The oversteer window (7.3.1 kinds), with an absolute body-slip
                // rise as the field-measured floor for the same thing.
                double beta0 = d.Slip.BetaInDeg[i];
                double rise = 0;
                bool rotatingFast = false;
                bool offsetExcess = false;
                bool asmActive = false;
                // The window covers up to windowSamples after the lift sample, clamped to the
                // trace end.
                for (int j = i + 1; j <= Math.Min(t.Count - 1, i + windowSamples); j++)
                {
                    rise = Math.Max(rise, d.Slip.BetaInDeg[j] - beta0);
                    if (d.Slip.BetaInRateDegS[j] > rateThreshold) rotatingFast = true;
                    if (d.Balance.Available && d.Balance.ExcessRad[j] < -excessFloor)
                    {
                        offsetExcess = true;
                    }
                    if (t.Flags != null && GtFlags.Has(t.Flags[j], GtFlags.Asm)) asmActive = true;
                }
                // Any one trigger suffices: fast rotation, a rise over 2 deg, balance excess
                // beyond the floor, or ASM acting.
                if (!((rotatingFast || rise > LiftOffBetaRiseDeg) || offsetExcess || asmActive)) continue;

                int cornerId = d.CornerIdAt(i);
                output.Add(new SymptomObservation(
                    SetupSymptom.LiftOffOversteer,
                    cornerId: cornerId, phase: SetupPhase.Any,
                    speedBand: SymptomKinds.BandOfSpeed(v),
                    lapsWithSymptom: 1, lapsObserved: 1,
                    magnitude: rise, robustT: double.NaN,
                    confidence: SymptomKinds.TierCap(TelemetryTier.A, SetupSymptom.LiftOffOversteer),
                    evidence: string.Format(CultureInfo.InvariantCulture,
                        "{0}lift-off: rear stepped out {1:0.0} deg within {2:0.0} s{3}",
                        cornerId >= 1 ? SymptomKinds.CornerLabel(cornerId) + " " : "",
                        rise, d.Settings.LiftOffWindowSeconds,
                        asmActive ? " (ASM acted)" : ""),
                    tier: TelemetryTier.A));
                // One symptom per lift: do not re-fire inside its own window.
                i += windowSamples;
            }
        }

        // Recent maximum of throttle input over the lookback, minus the
        // current value: positive means throttle was just removed.
        private static double Drop(float[] throttle, int i, int lookback)
        {
            // No lookback exists before index 1, and a NaN current value cannot show a drop; both
            // report 0.
            if (i < 1 || float.IsNaN(throttle[i])) return 0;
            double recent = double.NaN;
            // The lookback stops before i, so the current sample never masks its own drop. For
            // example, with a lookback of 3 at i = 10, samples 7 to 9 are checked; a recent
            // maximum of 80 and a current 20 give a drop of 60.
            for (int j = Math.Max(0, i - lookback); j < i; j++)
            {
                if (!float.IsNaN(throttle[j]) && (double.IsNaN(recent) || throttle[j] > recent))
                {
                    recent = throttle[j];
                }
            }
            // A lookback holding only NaN gives no drop.
            return double.IsNaN(recent) ? 0 : recent - throttle[i];
        }

        // A window is contaminated when the gear changes, the clutch flag
        // drops, or the clutch is not fully engaged inside it (5.13).
        internal static bool GearChange(LapTrace t, int a, int b)
        {
            // Both ends are inclusive. Gear is compared with the window's first sample, and a
            // sample without the clutch flag counts as contaminated.
            for (int i = a; i <= b; i++)
            {
                if (t.Gear != null && t.Gear[i] != t.Gear[a]) return true;
                if (t.Flags != null && !GtFlags.Has(t.Flags[i], GtFlags.Clutch)) return true;
                if (t.ClutchEngagement != null && t.ClutchEngagement[i] < ClutchEngaged) return true;
            }
            return false;
        }

        /// <summary>
        /// Power oversteer and wheelspin: the driven axle's slip ratio rising
        /// under throttle, front-driven vehicles excluded. Attached to the
        /// exit phase.
        /// </summary>
        public static void Power(DetectionInput d, SymptomSet output)
        {
            LapTrace t = d.Trace;
            float[] throttle = DetectionInput.HasValues(t.ThrottleInputPct)
                ? t.ThrottleInputPct : t.ThrottlePct;
            // The throttle input channel is preferred when it holds values; otherwise applied
            // throttle is used.
            if (!d.Slip.Available || d.Axle == DrivenAxle.Front
                || t.SlipRL == null || t.SlipRR == null || throttle == null) return;

            foreach (CornerPhases c in d.Corners)
            {
                if (c.Excluded) continue;
                bool oversteer = false;
                bool spinning = false;
                double worstRise = 0;
                int runStart = -1;
                // Iterating to the end inclusive lets the out-of-window sample close a run still
                // open at the window's end.
                for (int i = c.Exit.Start; i <= Math.Min(c.Exit.End, t.Count); i++)
                {
                    // Owner-gated (10.6): across a shared window the rear slip
                    // there belongs to the neighbouring corner while it is the
                    // other corner's circle. The loop runs one past the window
                    // so a run reaching its end is still closed.
                    bool underThrottle = i < Math.Min(c.Exit.End, t.Count)
                        && c.Owns(SetupPhase.Exit, t, i)
                        && throttle[i] >= PowerThrottlePct
                        && (t.SlipRL[i] + t.SlipRR[i]) / 2f > d.Settings.PowerOversteerSlip;
                    if (underThrottle)
                    {
                        if (runStart < 0) runStart = i;
                        continue;
                    }
                    if (runStart < 0) continue;
                    // A run covers [runStart, end).
                    int end = i;
                    double rise = 0;
                    double rate = 0;
                    bool traction = false;
                    for (int j = runStart; j < end; j++)
                    {
                        // Rise is measured from the run's first sample, not from the window's.
                        rise = Math.Max(rise, d.Slip.BetaInDeg[j] - d.Slip.BetaInDeg[runStart]);
                        if (!float.IsNaN(d.Slip.BetaInRateDegS[j]))
                        {
                            rate = Math.Max(rate, d.Slip.BetaInRateDegS[j]);
                        }
                        if (t.Flags != null && GtFlags.Has(t.Flags[j], GtFlags.Tc))
                        {
                            traction = true;
                        }
                    }
                    bool countersteer = CornerPhaseWindows.Overlaps(d.Events,
                        LapEventKind.Countersteer, runStart, end);
                    // Angle rise and rate count only when the rate channel is available; a
                    // countersteer event alone is enough.
                    if ((d.Slip.RateAvailable && (rise > PowerBetaRiseDeg
                            || rate > PowerBetaRateDegS)) || countersteer)
                    {
                        oversteer = true;
                        worstRise = Math.Max(worstRise, rise);
                    }
                    else if (traction)
                    {
                        spinning = true;
                    }
                    runStart = -1;
                }
                string cornerLabel = SymptomKinds.CornerLabel(c.Corner.Id);
                // At most one observation per corner, and oversteer wins over wheelspin.
                if (oversteer)
                {
                    output.Add(new SymptomObservation(
                        SetupSymptom.PowerOversteer,
                        cornerId: c.Corner.Id, phase: SetupPhase.Exit,
                        speedBand: c.Band,
                        lapsWithSymptom: 1, lapsObserved: 1,
                        magnitude: worstRise, robustT: double.NaN,
                        confidence: SymptomKinds.TierCap(TelemetryTier.A, SetupSymptom.PowerOversteer),
                        evidence: string.Format(CultureInfo.InvariantCulture,
                            "{0} exit: rear slides {1:0.0} deg on throttle",
                            cornerLabel, worstRise),
                        tier: TelemetryTier.A));
                }
                else if (spinning)
                {
                    // Wheelspin carries a fixed magnitude of 1.0; no measured size is attached.
                    output.Add(new SymptomObservation(
                        SetupSymptom.Wheelspin,
                        cornerId: c.Corner.Id, phase: SetupPhase.Exit,
                        speedBand: c.Band,
                        lapsWithSymptom: 1, lapsObserved: 1,
                        magnitude: 1.0, robustT: double.NaN,
                        confidence: SymptomKinds.TierCap(TelemetryTier.A, SetupSymptom.Wheelspin),
                        evidence: cornerLabel + " exit: rear wheels spinning with traction control acting",
                        tier: TelemetryTier.A));
                }
            }
        }

        /// <summary>
        /// 10.3's SNAP at handover: the angle rate itself is the oversteer
        /// signature. Stable-first screen, kerb masking, and a countersteer
        /// must follow.
        /// </summary>
        public static void Snap(DetectionInput d, SymptomSet output)
        {
            LapTrace t = d.Trace;
            if (!d.DerivativesAllowed || !d.Slip.Available || !d.Slip.RateAvailable) return;

            int stable = d.Samples(SnapStableSeconds);
            int response = d.Samples(SnapCountersteerSeconds);
            // Starting at stable leaves room for the stable window before any onset.
            for (int i = stable; i < t.Count; i++)
            {
                double rate = d.Slip.BetaInRateDegS[i];
                if (double.IsNaN(rate) || Math.Abs(rate) <= SnapRateDegS) continue;

                // Walk back to where the rotation began; the stable window
                // ends there.
                int onset = i;
                // The rotation's onset is the earliest sample in an unbroken run of rate magnitude
                // at or above the stable-rate bar. A NaN rate stops the walk.
                while (onset > 0 && !float.IsNaN(d.Slip.BetaInRateDegS[onset - 1])
                    && Math.Abs(d.Slip.BetaInRateDegS[onset - 1]) >= SnapStableRateDegS)
                {
                    onset--;
                }
                // The walk-back may pass the trace start. This guard keeps StableBefore's first
                // index, onset - stable, at zero or above.
                if (onset < stable) continue;                      // not held long enough before
                if (!StableBefore(d, onset, stable)) continue;     // rotating already: it was a slide
                // The countersteer must start within [i, i + response], both ends inclusive.
                if (!CountersteerStarts(d.Events, i, i + response)) continue;   // no snap response follows
                // Kerbs rotate the body too; check both surface slots at the onset.
                if (t.Surfaces != null
                    && (LapTrace.SurfaceOf(t.Surfaces[onset], 2) == SurfaceType.Kerb
                        || LapTrace.SurfaceOf(t.Surfaces[onset], 3) == SurfaceType.Kerb))
                {
                    continue;
                }
                if (d.ExcludedAt(i)) continue;

                int cornerId = d.CornerIdAt(i);
                output.Add(new SymptomObservation(
                    SetupSymptom.SnapOversteer,
                    cornerId: cornerId, phase: SetupPhase.Any,
                    speedBand: SymptomKinds.BandOfSpeed(d.Speed(i)),
                    lapsWithSymptom: 1, lapsObserved: 1,
                    magnitude: Math.Abs(rate), robustT: double.NaN,
                    confidence: SymptomKinds.TierCap(TelemetryTier.A, SetupSymptom.SnapOversteer),
                    evidence: string.Format(CultureInfo.InvariantCulture,
                        "{0}snap: rear rotated at {1:0} deg/s after stable grip, then a countersteer",
                        cornerId >= 1 ? SymptomKinds.CornerLabel(cornerId) + " " : "",
                        Math.Abs(rate)),
                    tier: TelemetryTier.A));
                i += response;   // one handover, one symptom
            }
        }

        /// <summary>
        /// Checks the samples in [i - samples, i). Each must hold |beta| &lt; 1.5 deg and |rate|
        /// &lt; 5 deg/s, and a NaN in either fails the screen.
        /// </summary>
        private static bool StableBefore(DetectionInput d, int i, int samples)
        {
            for (int j = i - samples; j < i; j++)
            {
                double beta = d.Slip.BetaInDeg[j];
                double rate = d.Slip.BetaInRateDegS[j];
                if (double.IsNaN(beta) || Math.Abs(beta) >= SnapStableBetaDeg) return false;
                if (double.IsNaN(rate) || Math.Abs(rate) >= SnapStableRateDegS) return false;
            }
            return true;
        }

        private static bool CountersteerStarts(LapEvent[] events, int from, int to)
        {
            // Without events, no countersteer can follow, so no snap is reported.
            if (events == null) return false;
            foreach (LapEvent e in events)
            {
                if (e != null && e.Kind == LapEventKind.Countersteer
                    && e.StartIndex >= from && e.StartIndex <= to)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
