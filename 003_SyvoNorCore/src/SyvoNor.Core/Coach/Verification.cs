using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// One observed lap: interpreted symptoms, lap time, and the lap's metrics.
    /// </summary>
    internal sealed class LapSample
    {
        public List<SymptomObservation> Observations = new List<SymptomObservation>();
        public HandlingLapMetrics Metrics;
        public SymptomSet Measurements;
        public int LapTimeMs = -1;
    }

    /// <summary>
    /// Post-change verification against the journal.
    ///
    /// When a persisted pending advice is resumed after a restart, only its baseline symptom
    /// metric is known; the symptom is looked up from the rule table by rule id.
    /// </summary>
    internal sealed class Verification
    {
        public string AdviceId;
        public SetupSymptom Symptom;
        public readonly List<double> BaselineMetric = new List<double>();
        public readonly List<int> BaselineLapMs = new List<int>();
        public readonly List<double> AfterMetric = new List<double>();
        public readonly List<int> AfterLapMs = new List<int>();
        public bool Resumed;
        public JournalEntry Entry;
        public SetupAdvice Advice;

        /// <summary>
        /// Relative symptom change that counts either way.
        /// </summary>
        internal const double SymptomChangeFraction = 0.30;

        /// <summary>
        /// Mean lap time shift, in ms, that together with a significant t decides the verdict.
        /// </summary>
        internal const double LapTimeStepMs = 100.0;
        /// <summary>Minimum Welch t, in either direction, for a lap time comparison.</summary>
        internal const double MinWelchT = 2.0;

        /// <summary>
        /// Sum of the finite magnitudes of <paramref name="symptom"/> in the observations.
        /// </summary>
        public static double Metric(IList<SymptomObservation> observations,
                                    SetupSymptom symptom)
        {
            double total = 0.0;
            if (observations == null)
                return total;
            foreach (var o in observations)
            {
                if (o == null || o.Symptom != symptom)
                    continue;
                // Only finite values belong in a verdict.
                if (Double.IsNaN(o.Magnitude) || Double.IsInfinity(o.Magnitude))
                    continue;
                total += o.Magnitude;
            }
            return total;
        }

        /// <summary>Mean of the values, NaN when there are none.</summary>
        public static double Mean(List<double> values)
        {
            if (values.Count == 0)
                return Double.NaN;
            double sum = 0.0;
            foreach (double v in values)
                sum += v;
            return sum / values.Count;
        }

        private static void Stats(List<int> values, out double mean, out double variance)
        {
            double sum = 0.0;
            foreach (int v in values)
                sum += v;
            mean = sum / values.Count;
            double squares = 0.0;
            foreach (int v in values)
                squares += (v - mean) * (v - mean);
            variance = values.Count > 1 ? squares / (values.Count - 1) : 0.0;
        }

        /// <summary>
        /// Rebuild verification state from a persisted pending advice after a restart. The
        /// rule table maps the pending rule id to its symptom; an unknown baseline counts as 0.
        /// </summary>
        public static Verification Resume(JournalEntry pending, SetupRuleTable rules)
        {
            var v = new Verification
            {
                AdviceId = pending.AdviceId,
                Entry = pending,
                Resumed = true
            };
            foreach (var r in rules.Rules)
            {
                if (String.Equals(r.RuleId, pending.RuleId, StringComparison.Ordinal))
                    v.Symptom = r.Symptom;
            }
            v.BaselineMetric.Add(Double.IsNaN(pending.BaselineMetric) ? 0.0 : pending.BaselineMetric);
            return v;
        }

        /// <summary>
        /// The verdict: significantly slower laps are Worse; a clear symptom drop or
        /// significantly faster laps are Improved; a clear symptom rise is Worse.
        /// </summary>
        public AdviceStatus Decide(out double lapDeltaMs, out double symptomChange)
        {
            double before = Mean(BaselineMetric);
            double after = Mean(AfterMetric);
            symptomChange = before > 0.0
                ? (after - before) / before
                : (after > 0.0 ? 1.0 : 0.0);

            lapDeltaMs = Double.NaN;
            double t = Double.NaN;
            if (BaselineLapMs.Count >= 2 &&
                AfterLapMs.Count >= 2)
            {
                double bm, bv, am, av;
                Stats(BaselineLapMs, out bm, out bv);
                Stats(AfterLapMs, out am, out av);
                lapDeltaMs = am - bm;
                t = Signal.WelchT(bm, bv, BaselineLapMs.Count, am, av, AfterLapMs.Count);
            }
            bool lapsSlower = !Double.IsNaN(t) && lapDeltaMs >= LapTimeStepMs && t <= -MinWelchT;
            bool lapsFaster = !Double.IsNaN(t) && lapDeltaMs <= -LapTimeStepMs && t >= MinWelchT;

            if (lapsSlower)
                return AdviceStatus.Worse;
            if (symptomChange <= -SymptomChangeFraction || lapsFaster)
                return AdviceStatus.Improved;
            if (symptomChange >= SymptomChangeFraction)
                return AdviceStatus.Worse;
            return AdviceStatus.NoChange;
        }
    }
}
