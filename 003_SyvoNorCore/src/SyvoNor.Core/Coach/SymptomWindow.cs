/*
 * Keeps a rolling queue of per-lap symptom observation lists and merges them into one entry per
 * symptom for recommendation. Add enqueues each lap's non-null observations and trims the oldest
 * laps beyond maxLaps, never below one lap. Merge first groups observations into spans keyed by
 * symptom, corner and phase, keeping the strongest observation per lap in each span. It then
 * scores each span for persistence and confidence and folds spans of the same symptom into one
 * MergedSymptom. Confidence comes from a robust t when one is available, otherwise from hit
 * counts, and is then limited by the observations' own confidences and the tier cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>
    /// One symptom merged across the windowed laps for recommendation.
    ///
    /// Each corner + phase of a symptom is kept as its own span while laps are merged, so
    /// different corners never mix their per-lap evidence. The merged symptom collects every
    /// corner it was seen at; it only points at one place when exactly one corner remains.
    /// </summary>
    internal sealed class MergedSymptom
    {
        public SetupSymptom Symptom;
        /// <summary>
        /// Corner ids from every merged span, only ids of 1 or more, each listed once and sorted
        /// ascending by the end of Merge.
        /// </summary>
        public readonly List<int> Corners = new List<int>();
        public readonly HashSet<SetupPhase> Phases = new HashSet<SetupPhase>();
        public readonly HashSet<SpeedBand> Bands = new HashSet<SpeedBand>();
        /// <summary>
        /// One representative observation per merged span, taken from the newest lap that hit it;
        /// EvidenceContains searches only these.
        /// </summary>
        public readonly List<SymptomObservation> Latest = new List<SymptomObservation>();
        /// <summary>
        /// Max over merged spans: a windowed span's own count, otherwise the number of distinct
        /// laps on which any span of this symptom was seen.
        /// </summary>
        public int LapsWithSymptom;
        public int LapsObserved;
        /// <summary>Lap-to-lap t of the measurement, max over spans; NaN in count mode.</summary>
        public double RobustT = Double.NaN;
        public double Magnitude;
        public AdviceConfidence Confidence;
        public TelemetryTier Tier;
        public string Evidence = "";
        /// <summary>The spot the recommendation points at, or -1 unless exactly one corner was seen.</summary>
        public int CornerId
        {
            get
            {
                // Zero or several corners give no single spot, e.g. corners {44, 73} yield -1.
                if (Corners.Count != 1)
                    return -1;
                return Corners[0];
            }
        }

        /// <summary>True when any merged observation's evidence contains <paramref name="phrase"/>.</summary>
        public bool EvidenceContains(string phrase)
        {
            foreach (var o in Latest)
            {
                if (o.Evidence.IndexOf(phrase, StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        public SymptomObservation ToObservation()
        {
            // Phase and band collapse to Any when the merged spans disagree, in the same way
            // CornerId collapses to -1.
            var phase = Phases.Count == 1 ? Phases.First() : SetupPhase.Any;
            var band = Bands.Count == 1 ? Bands.First() : SpeedBand.Any;
            return new SymptomObservation(Symptom, CornerId, phase, band, LapsWithSymptom,
                LapsObserved, Magnitude, RobustT, Confidence, Evidence, Tier);
        }
    }

    /// <summary>
    /// Rolling window of per-lap symptom observations, merged across laps.
    /// </summary>
    internal sealed class SymptomWindow
    {
        private readonly Queue<List<SymptomObservation>> _laps = new Queue<List<SymptomObservation>>();
        /// <summary>Robust t above which a symptom is labelled High.</summary>
        internal const double HighT = 4.0;

        public int Laps { get { return _laps.Count; } }

        public void Clear() { _laps.Clear(); }

        public void Add(IEnumerable<SymptomObservation> observations, int maxLaps)
        {
            var kept = new List<SymptomObservation>();
            if (observations != null)
            {
                foreach (var o in observations)
                {
                    if (o != null)
                        kept.Add(o);
                }
            }
            _laps.Enqueue(kept);
            // Math.Max keeps the newest lap even when maxLaps is 0 or negative; with maxLaps 5, a
            // sixth Add drops the oldest lap.
            while (_laps.Count > Math.Max(1, maxLaps))
                _laps.Dequeue();
        }

        // One symptom + one corner + one setup phase is one span, accumulated across laps.
        /// <summary>
        /// Merge the windowed laps into one entry per symptom, sorted by symptom. Spans seen
        /// on fewer than two laps are dropped.
        /// </summary>
        public List<MergedSymptom> Merge(CoachSettings settings)
        {
            // The snapshot runs oldest lap first, so cell index li in every span lines up with the
            // same lap.
            var laps = _laps.ToArray();
            // One span = one spatial place. turnIn(44) and turnIn(73) do not merge.
            var order = new List<string>();
            var spans = new Dictionary<string, SymptomObservation[]>();
            for (int li = 0; li < laps.Length; li++)
            {
                foreach (var o in laps[li])
                {
                    string key = Key(o);
                    SymptomObservation[] cells;
                    if (!spans.TryGetValue(key, out cells))
                    {
                        cells = new SymptomObservation[laps.Length];
                        spans[key] = cells;
                        order.Add(key);
                    }
                    // If one lap reports the same span twice, higher confidence wins and magnitude
                    // breaks ties.
                    if (cells[li] == null || Stronger(o, cells[li]))
                        cells[li] = o;
                }
            }

            var merged = new Dictionary<SetupSymptom, MergedSymptom>();
            var laneLaps = new Dictionary<SetupSymptom, bool[]>();
            foreach (var key in order)
            {
                var cells = spans[key];
                SymptomObservation sample = null;
                var magnitudes = new List<double>();
                double minT = Double.PositiveInfinity;
                bool allRobust = true;
                AdviceConfidence computed = AdviceConfidence.High;
                AdviceConfidence cap = AdviceConfidence.High;
                foreach (var o in cells)
                {
                    if (o == null)
                        continue;
                    sample = o;
                    magnitudes.Add(o.Magnitude);
                    computed = SymptomKinds.Min(computed, o.Confidence);
                    cap = SymptomKinds.Min(cap, SymptomKinds.TierCap(o.Tier, o.Symptom));
                    if (Double.IsNaN(o.RobustT))
                        allRobust = false;
                    else
                        minT = Math.Min(minT, o.RobustT);
                }
                // sample is the last non-null cell, from the newest lap that hit the span, and is
                // never null because a span is only created with an observation. When its
                // LapsObserved exceeds 1 it already summarises a window, so its counts and t are
                // used instead of recounting the laps here.
                bool windowed = sample.LapsObserved > 1;
                int lapsWith = windowed ? sample.LapsWithSymptom : magnitudes.Count;
                int lapsObserved = windowed ? sample.LapsObserved : laps.Length;
                // A single hit does not show persistence, so it is dropped.
                if (lapsWith < 2)
                    continue;

                double t = Double.NaN;
                AdviceConfidence conf;
                if (windowed)
                {
                    t = sample.RobustT;
                    conf = Double.IsNaN(t) ? CountLabel(lapsWith, lapsObserved) : TLabel(t, settings);
                    conf = SymptomKinds.Min(conf, sample.Confidence);
                }
                else
                {
                    if (allRobust)
                    {
                        var arr = magnitudes.ToArray();
                        // With three or more per-lap magnitudes a robust t is computed over them;
                        // with exactly two, the smallest per-lap t is used.
                        t = arr.Length >= 3 ? Signal.RobustT(arr, arr.Length) : minT;
                        conf = TLabel(t, settings);
                    }
                    else
                        conf = CountLabel(lapsWith, lapsObserved);
                    conf = SymptomKinds.Min(conf, computed);
                }
                conf = SymptomKinds.Min(conf, cap);

                MergedSymptom m;
                if (!merged.TryGetValue(sample.Symptom, out m))
                {
                    m = new MergedSymptom
                    {
                        Symptom = sample.Symptom,
                        Confidence = conf,
                        Tier = sample.Tier,
                        Evidence = sample.Evidence
                    };
                    merged[sample.Symptom] = m;
                    laneLaps[sample.Symptom] = new bool[laps.Length];
                }
                else if (conf > m.Confidence)
                {
                    // Keep the evidence of the stronger witness.
                    m.Confidence = conf;
                    m.Tier = sample.Tier;
                    m.Evidence = sample.Evidence;
                }
                if (sample.CornerId >= 1 && !m.Corners.Contains(sample.CornerId))
                    m.Corners.Add(sample.CornerId);
                m.Phases.Add(sample.Phase);
                m.Bands.Add(sample.SpeedBand);
                m.Latest.Add(sample);
                // The merged magnitude is the largest per-span median, so one strong corner sets
                // it.
                m.Magnitude = Math.Max(m.Magnitude, Median(magnitudes));
                if (!Double.IsNaN(t))
                    m.RobustT = Double.IsNaN(m.RobustT) ? t : Math.Max(m.RobustT, t);
                // lanes marks, per symptom, which laps had a hit at any corner, so two corners on
                // one lap count once: corner 44 on laps 0 and 1 plus corner 73 on laps 1 and 2
                // gives 3.
                var lanes = laneLaps[sample.Symptom];
                for (int li = 0; li < cells.Length; li++)
                {
                    if (cells[li] != null)
                        lanes[li] = true;
                }
                int distinct = 0;
                foreach (bool b in lanes)
                {
                    if (b)
                        distinct++;
                }
                m.LapsWithSymptom = Math.Max(m.LapsWithSymptom,
                    windowed ? lapsWith : distinct);
                m.LapsObserved = Math.Max(m.LapsObserved, lapsObserved);
            }

            var ranked = new List<MergedSymptom>(merged.Values);
            foreach (var m in ranked)
                m.Corners.Sort();
            // The result is ordered by symptom enum value, not by confidence or magnitude.
            ranked.Sort(delegate (MergedSymptom a, MergedSymptom b)
            {
                return a.Symptom.CompareTo(b.Symptom);
            });
            return ranked;
        }

        private static AdviceConfidence TLabel(double t, CoachSettings settings)
        {
            // NaN or below the settings threshold is Low, up to and including HighT is Medium,
            // above it High; t = 4.0 is Medium, 4.1 is High.
            if (Double.IsNaN(t) || t < settings.SetupMinConfidenceT)
                return AdviceConfidence.Low;
            return t <= HighT ? AdviceConfidence.Medium : AdviceConfidence.High;
        }

        private static AdviceConfidence CountLabel(int withSymptom, int observed)
        {
            // High needs at least three laps and a hit on every observed lap: 3 of 3 is High, 3 of
            // 4 or 2 of 2 is Medium.
            return withSymptom >= 3 && withSymptom == observed
                ? AdviceConfidence.High : AdviceConfidence.Medium;
        }

        private static string Key(SymptomObservation o)
        {
            // Speed band is not in the key, so different bands at one corner and phase share a
            // span and are gathered into Bands.
            return ((int)o.Symptom).ToString(CultureInfo.InvariantCulture) + "|" +
                   o.CornerId.ToString(CultureInfo.InvariantCulture) + "|" +
                   ((int)o.Phase).ToString(CultureInfo.InvariantCulture);
        }

        private static bool Stronger(SymptomObservation a, SymptomObservation b)
        {
            if (a.Confidence != b.Confidence)
                return a.Confidence > b.Confidence;
            return a.Magnitude > b.Magnitude;
        }

        /// <summary>
        /// Signal.Median is given an array copy of the values together with its length.
        /// </summary>
        private static double Median(List<double> values)
        {
            var a = values.ToArray();
            return Signal.Median(a, a.Length);
        }
    }
}
