using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// One symptom observation on one lap (section 11.1, "the unit every
    /// downstream stage of the advisor consumes"): the adviser reads only
    /// observations, never raw telemetry.
    /// </summary>
    public sealed class SymptomObservation
    {
        public SymptomObservation(SetupSymptom symptom, int cornerId, SetupPhase phase,
            SpeedBand speedBand, int lapsWithSymptom, int lapsObserved, double magnitude,
            double robustT, AdviceConfidence confidence, string evidence, TelemetryTier tier)
        {
            Symptom = symptom;
            CornerId = cornerId;
            Phase = phase;
            SpeedBand = speedBand;
            LapsWithSymptom = lapsWithSymptom;
            LapsObserved = lapsObserved;
            Magnitude = magnitude;
            RobustT = robustT;
            Confidence = confidence;
            Evidence = evidence ?? "";
            Tier = tier;
        }

        public SetupSymptom Symptom { get; }

        // 0 when global (not corner-specific).
        public int CornerId { get; }

        public SetupPhase Phase { get; }
        public SpeedBand SpeedBand { get; }
        public int LapsWithSymptom { get; }
        public int LapsObserved { get; }
        public double Magnitude { get; }
        public double RobustT { get; }
        public AdviceConfidence Confidence { get; }
        public string Evidence { get; }
        public TelemetryTier Tier { get; }
    }

    public sealed class SymptomSet
    {
        private readonly System.Collections.Generic.List<SymptomObservation> _all
            = new System.Collections.Generic.List<SymptomObservation>();
        // Coverage the adviser may read separately from symptom rows: "The
        // symptom did not persist" is weaker than "this lap measured the
        // symptom absent", which requires the detector to have coverage on
        // that lap ( 11.8's graded assessment output).
        private readonly System.Collections.Generic.HashSet<SetupSymptom> _measured
            = new System.Collections.Generic.HashSet<SetupSymptom>();

        // Coverage for handling symptoms; when set, it alone decides them.
        internal System.Collections.Generic.HashSet<SetupSymptom> MeasuredHandling;

        internal void MarkMeasured(SetupSymptom symptom)
        {
            _measured.Add(symptom);
        }

        // Coverage the adviser reads outside its lap gate as well: a detector
        // that declines to measure a handling symptom because its ingredient
        // (a steering gain, a delta channel) is missing says so explicitly,
        // and the adviser must be able to tell "declined" from "never heard
        // of".
        internal bool CanMeasure(SetupSymptom symptom)
        {
            bool handling = SetupAdvisorAnalyzer.IsHandling(symptom);
            if (handling && MeasuredHandling != null)
            {
                return MeasuredHandling.Contains(symptom);
            }
            if (_measured.Contains(symptom)) return true;
            foreach (SymptomObservation existing in _all)
            {
                if (existing.Symptom == symptom && !double.IsNaN(existing.Magnitude)
                    && !double.IsInfinity(existing.Magnitude))
                {
                    return true;                 // a finite measurement is itself coverage
                }
            }
            return false;
        }

        public SymptomSet()
        {
            All = _all.AsReadOnly();
        }

        public void Add(SymptomObservation observation)
        {
            if (observation != null) _all.Add(observation);
        }

        public System.Collections.Generic.IList<SymptomObservation> All { get; }
    }
}
