/*
 * Keeps the last three recorded magnitudes for each symptom and corner pair, and grades confidence
 * from them. Record adds a clamped magnitude and drops the oldest one past Window. Observe only
 * reads that history, so its grade reflects the laps recorded before the call; Clear empties all
 * of it.
 */
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Raw, revision-internal per symptom magnitude history for cross lap confidence.
    /// </summary>
    internal sealed class GaSymptomHistory
    {
        public const int Window = 3;
        private readonly Dictionary<long, List<double>> _byKey = new Dictionary<long, List<double>>();

        /// <summary>
        /// The symptom goes in the high 32 bits and cornerId + 1 in the low bits, so corner -1 maps
        /// to 0 and stays distinct from corner 0.
        /// </summary>
        private static long Key(SetupSymptom symptom, int cornerId)
            => ((long)(int)symptom << 32) | (uint)(cornerId + 1);

        public void Record(SetupSymptom symptom, int cornerId, double magnitude)
        {
            long key = Key(symptom, cornerId);
            if (!_byKey.TryGetValue(key, out var list)) { list = new List<double>(); _byKey[key] = list; }
            // NaN, infinite, zero and negative magnitudes are stored as 0, so they count as
            // observed laps but not as present ones.
            list.Add(magnitude > 0 && !double.IsInfinity(magnitude) ? magnitude : 0.0);
            if (list.Count > Window) list.RemoveAt(0);
        }

        public void Clear() => _byKey.Clear();

        /// <summary>Confidence floors as a pure function of history, never the model's weight.</summary>
        public SymptomObservation Observe(SetupSymptom symptom, int cornerId, SetupPhase phase,
                                          SpeedBand band, double magnitude, string evidence,
                                          TelemetryTier tier, bool capLow)
        {
            _byKey.TryGetValue(Key(symptom, cornerId), out var list);
            int lapsObserved = list != null ? list.Count : 0;
            int lapsPresent = 0;
            var mags = new double[lapsObserved];
            for (int i = 0; i < lapsObserved; i++)
            {
                mags[i] = list[i];
                if (list[i] > 0) lapsPresent++;
            }
            // With fewer than two laps the severity is NaN, which fails the 2.0 test below and
            // leaves confidence Low.
            double lapsSeverity = lapsObserved >= 2 ? Signal.RobustT(mags, lapsObserved) : double.NaN;

            AdviceConfidence adviceConfidence = AdviceConfidence.Low;
            if (!capLow && lapsPresent >= 2 && lapsSeverity >= 2.0)
            {
                // High needs all three stored laps present; for example, magnitudes 0.3, 0.4 and 0
                // give two present of three, so Medium at best.
                adviceConfidence = lapsPresent == lapsObserved
                                  && lapsObserved >= 3
                                  && lapsSeverity > 4.0
                    ? AdviceConfidence.High : AdviceConfidence.Medium;
            }

            return new SymptomObservation(symptom, cornerId, phase, band, lapsPresent, lapsObserved,
                magnitude, lapsSeverity, adviceConfidence, evidence ?? "", tier);
        }
    }
}
