/*
 * Turns an adaptive braking decision or a spoken feedback message into a CoachingEvidence record.
 * The record holds the observations behind the statement, the sample window it came from and a
 * list of graded rules. FromMessage dispatches on the key prefix to Corner, Throttle or
 * BrakeTechnique, which add producer-specific observations and rules, while FromAdaptive builds
 * its rules inline. Both paths end in Grade, which sets the confidence to the weakest rule and
 * demotes a supported record whose weakest rule is None to Insufficient with a reason. Most
 * observations pass through Add, so NaN or infinite values are left out instead of shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace SyvoNor.Core {
 // Confidence may never exceed the weakest contributing rule.
 public static class EvidenceRules {
  public const string NotInTelemetry =
   "Tyres, fuel, weather, setup changes and traffic are not in the telemetry.";
  public const string Association =
   "This is an association in comparable passes, not proof of a cause.";
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  // The weakest contributing rule; none when no rule contributed.
  public static EvidenceConfidence Weakest(CoachingEvidence e) {
   if (e == null || e.Support != EvidenceSupport.Supported || e.Rules.Count == 0)
    return EvidenceConfidence.None;
   var w = EvidenceConfidence.High;
   foreach (var r in e.Rules) if (r.Grade < w) w = r.Grade;
   return w;
  }
  // The cap and the incompleteness invariant, both enforced once here.
  public static CoachingEvidence Grade(CoachingEvidence e) {
   e.Confidence = Weakest(e);
   if (e.Support == EvidenceSupport.Supported && e.Confidence == EvidenceConfidence.None) {
    e.Support = EvidenceSupport.Insufficient;
    if (e.WithheldReason.Length == 0) {
     var why = new List<string>();
     foreach (var r in e.Rules)
      if (r.Grade == EvidenceConfidence.None) why.Add(r.Name + ": " + r.Detail);
     e.WithheldReason = why.Count == 0 ? "No rule could be evaluated."
                                       : string.Join("; ", why);
    }
   }
   return e;
  }
  public static CoachingEvidence FromAdaptive(AdaptiveDecision d, bool conditionsDeclared) {
   if (d == null) throw new ArgumentNullException("d");
   // Candidate and test-start decisions become recommendations, and every other kind becomes a
   // decision. Null strings from the decision become empty, and the message key stays empty for
   // unit ids below 1.
   var e = new CoachingEvidence {
    EvidenceId = d.DecisionId, DecisionId = d.DecisionId,
    Producer = EvidenceProducer.AdaptiveBraking,
    Kind = d.Kind == AdaptiveDecisionKind.CandidateObserved
        || d.Kind == AdaptiveDecisionKind.TestStarted
     ? EvidenceKind.Recommendation : EvidenceKind.Decision,
    SourceSessionId = d.SessionId ?? "", SourceLapId = d.LapId ?? "",
    RecordedUtc = d.RecordedUtc, Topic = d.Kind.ToString(),
    UnitId = d.UnitId, UnitLabel = d.UnitLabel ?? "", ContextId = d.ContextId ?? "",
    ReferenceId = d.ReferenceId ?? "", ReferenceSource = d.ReferenceSource ?? "",
    Interpretation = d.Explanation ?? "", Availability = NotInTelemetry,
    MessageKey = d.UnitId >= 1 ? "adaptive:" + d.UnitId.ToString(Inv) : "",
   };
   // Both offsets are added directly rather than through Add, so they appear even when NaN. The
   // candidate offset below is kept only when finite.
   e.Observations.Add(new EvidenceMetric("offset before", d.OffsetBeforeM, "m"));
   e.Observations.Add(new EvidenceMetric("offset after", d.OffsetAfterM, "m"));
   if (Finite(d.CandidateOffsetM))
    e.Observations.Add(new EvidenceMetric("candidate offset", d.CandidateOffsetM, "m"));
   var m = d.Evidence;
   if (m == null) {
    // A suspension made of a deliberate offset change or of a missing
    // target is not "insufficient data"; a suspended test ended early.
    bool test = d.Kind == AdaptiveDecisionKind.Suspended;
    // Neither outcome is Supported, so Grade below leaves the support as set here and gives the
    // record None confidence.
    e.Support = test ? EvidenceSupport.NotProduced : EvidenceSupport.NotApplicable;
    e.WithheldReason = test
     ? "The test ended without a verdict: " + d.Explanation
     : "No comparison stands behind this entry: it records a driver action or a change of context.";
    return Grade(e);
   }
   // Samples are copied through the reflective deep copy, so the record shares no lists with the
   // decision's metrics. The window counts as complete only with at least one sample and no
   // samples dropped for exceeding the bound.
   e.Samples = EvidenceSnapshots.Copy(m.Samples);
   e.WindowComplete = m.OmittedExcludedSamples == 0 && e.Samples.Count > 0;
   if (m.OmittedExcludedSamples > 0)
    e.Availability += " " + m.OmittedExcludedSamples.ToString(Inv)
     + " excluded source samples exceeded the bounded window.";
   // From here the record is Supported, and the four rules below decide whether Grade keeps it so.
   e.Support = EvidenceSupport.Supported;
   e.EligibleCount = m.BaselineCount + m.CandidateCount;
   e.ExcludedCount = m.ExcludedCount;
   e.ExcludedReasons = m.ExcludedReasons ?? "";
   e.WindowFirstLapId = m.FirstLapId ?? "";
   e.WindowLastLapId = m.LastLapId ?? "";
   e.Observations.Add(new EvidenceMetric("baseline passes", m.BaselineCount, "passes"));
   e.Observations.Add(new EvidenceMetric("candidate passes", m.CandidateCount, "passes"));
   Add(e, "baseline unit time (median)", m.BaselineTimeS, "s");
   Add(e, "candidate unit time (median)", m.CandidateTimeS, "s");
   Add(e, "gain (baseline - candidate)", m.GainS, "s");
   Add(e, "variation (larger median absolute deviation)", m.VariationS, "s");
   // Exit speeds arrive in m/s and are shown in km/h: 25 m/s times 3.6 is 90 km/h.
   Add(e, "baseline exit speed (median)", m.BaselineExitMs * 3.6, "km/h");
   Add(e, "candidate exit speed (median)", m.CandidateExitMs * 3.6, "km/h");
   Add(e, "baseline brake onset from unit start (median)", m.BaselineOnsetM, "m");
   Add(e, "candidate brake onset from unit start (median)", m.CandidateOnsetM, "m");
   // The group-size rule: the smaller group caps confidence, 6 for High.
   int smaller = Math.Min(m.BaselineCount, m.CandidateCount);
   // With baseline 8 and candidate 4 the smaller group is 4, which gives Medium. A group of 0
   // gives None and makes the whole record Insufficient.
   e.Rules.Add(new EvidenceRule("samples",
    smaller >= 6 ? EvidenceConfidence.High : smaller >= 3 ? EvidenceConfidence.Medium
     : smaller >= 1 ? EvidenceConfidence.Low : EvidenceConfidence.None,
    "the smaller group has " + smaller.ToString(Inv) + " comparable passes "
    + "(6 for High, 3 for Medium)"));
   bool measured = Finite(m.GainS) && Finite(m.VariationS);
   // Only the gain's size counts, so a loss is graded the same way as a gain. With gain -0.250 s
   // and variation 0.100 s, 0.25 exceeds 0.2 and the rule is High; with variation 0.150 s it is
   // Medium, and with 0.300 s it is Low. A non-finite gain or variation grades None.
   double a = Math.Abs(m.GainS);
   e.Rules.Add(new EvidenceRule("gain-against-variation",
    !measured ? EvidenceConfidence.None
     : a > 2.0 * m.VariationS ? EvidenceConfidence.High
     : a > m.VariationS ? EvidenceConfidence.Medium : EvidenceConfidence.Low,
    measured ? "gain " + m.GainS.ToString("+0.000;-0.000", Inv) + " s against a variation of "
     + m.VariationS.ToString("0.000", Inv) + " s (above twice for High, above once for Medium)"
     : "gain or variation was not measured"));
   // Undeclared conditions cap the whole record at Medium.
   e.Rules.Add(new EvidenceRule("conditions",
    conditionsDeclared ? EvidenceConfidence.High : EvidenceConfidence.Medium,
    conditionsDeclared ? "the driver described the conditions"
     : "conditions unknown: only passes of one session are compared"));
   // Only more excluded passes than used ones caps at Medium, so 5 excluded against 6 used stays
   // High.
   e.Rules.Add(new EvidenceRule("exclusions",
    m.ExcludedCount <= e.EligibleCount ? EvidenceConfidence.High : EvidenceConfidence.Medium,
    m.ExcludedCount.ToString(Inv) + " passes excluded, " + e.EligibleCount.ToString(Inv) + " used"));
   // Replaces the explanation-only text set in the initializer with the explanation followed by
   // the association caveat.
   e.Interpretation = (d.Explanation ?? "").Trim() + " " + Association;
   // Candidate observations measure the move to the candidate offset, while other kinds measure
   // the move actually made.
   double delta = (d.Kind == AdaptiveDecisionKind.CandidateObserved
       ? d.CandidateOffsetM : d.OffsetAfterM) - d.OffsetBeforeM;
   string where = string.IsNullOrEmpty(d.UnitLabel) ? "this corner" : d.UnitLabel;
   // A negative delta reads as earlier: a before offset of 10.0 m and a candidate of 8.76 m give
   // -1.24, shown as "1.2 m earlier". Moves under 0.05 m, or a non-finite delta, leave the amount
   // empty.
   string amount = Finite(delta) && Math.Abs(delta) >= 0.05
    ? Math.Abs(delta).ToString("0.#", Inv) + " m " + (delta < 0 ? "earlier" : "later") : "";
   // Kinds without a case here, such as Suspended, leave SuggestedAction as initialized, and a
   // candidate without an amount gets an empty action.
   switch (d.Kind) {
    case AdaptiveDecisionKind.CandidateObserved:
     e.SuggestedAction = amount.Length > 0
      ? "Try braking about " + amount + " at " + where + "." : ""; break;
    case AdaptiveDecisionKind.TestStarted:
     e.SuggestedAction = "Brake on the cue at " + where
      + (amount.Length > 0 ? ": its target is " + amount + " while it is tested." : "."); break;
    case AdaptiveDecisionKind.Retained:
     e.SuggestedAction = "Keep braking on the new target at " + where + "."; break;
    case AdaptiveDecisionKind.Reverted:
     e.SuggestedAction = "Brake on the previous target at " + where + "."; break;
   }
   return Grade(e);
  }
  /// <summary>
  /// Returns null for a null message or input, and for any key without one of the three producer
  /// prefixes. The reference rule below applies to every producer, and an empty ReferenceId grades
  /// None, so Grade makes such a record Insufficient.
  /// </summary>
  public static CoachingEvidence FromMessage(FeedbackMessage m, MessageEvidenceInputs input) {
   if (m == null || input == null) return null;
   EvidenceProducer producer;
   if (m.Key.StartsWith("corner:c", StringComparison.Ordinal)) producer = EvidenceProducer.Corner;
   else if (m.Key.StartsWith("throttle:c", StringComparison.Ordinal)) producer = EvidenceProducer.Throttle;
   else if (m.Key.StartsWith("bt:c", StringComparison.Ordinal)) producer = EvidenceProducer.BrakeTechnique;
   else return null;
   // The evidence id joins the lap id and the message key, e.g. lap "L1" and key
   // "corner:c3:better" give "L1/corner:c3:better". Corner ids below 0 leave the unit label empty.
   var e = new CoachingEvidence {
    EvidenceId = input.LapId + "/" + m.Key,
    Producer = producer,
    Kind = EvidenceKind.Recommendation,
    Support = EvidenceSupport.Supported,
    SessionId = input.SessionId, LapId = input.LapId, SourceLapId = input.SourceLapId,
    FeedbackId = m.Id, RecordedUtc = input.RecordedUtc,
    UnitId = m.CornerId,
    UnitLabel = m.CornerId >= 0 ? "T" + m.CornerId.ToString(Inv) : "",
    Topic = m.Topic.ToString(), ContextId = input.ContextId,
    ReferenceId = input.ReferenceId, ReferenceSource = input.ReferenceSource,
    Interpretation = m.DisplayText, SuggestedAction = m.SpokenText, Availability = NotInTelemetry,
    MessageKey = m.Key, MessageLap = m.LapNumber, WindowLastLapId = input.LapId,
   };
   // Rule: a standing comparison must exist for the observation at all.
   e.Rules.Add(new EvidenceRule("reference",
    input.ReferenceId.Length > 0 ? EvidenceConfidence.High : EvidenceConfidence.None,
    input.ReferenceId.Length > 0 ? "compared with " + input.ReferenceSource
     : "no reference lap: nothing to compare with"));
   // Rule: the lap that produced the observation was itself counted.
   e.Rules.Add(new EvidenceRule("lap-counted",
    input.LapClean ? EvidenceConfidence.High : EvidenceConfidence.Medium,
    input.LapClean ? "the lap that triggered it is clean"
     : "the lap that triggered it is not counted (" + input.LapExclusion + ")"));
   // Each helper adds a repeated-laps rule graded at most Medium, so evidence built here never
   // reaches High. The default branch is reached only by BrakeTechnique, the one producer left
   // after the prefix checks.
   switch (producer) {
    case EvidenceProducer.Corner: Corner(e, m, input); break;
    case EvidenceProducer.Throttle: Throttle(e, m, input); break;
    default: BrakeTechnique(e, m, input); break;
   }
   List<EvidenceSample> window;
   // Without a published window for this key, no completeness rule is added and the helpers' lap
   // counts stay in place.
   if (input.Windows != null && input.Windows.ByMessage.TryGetValue(m.Key, out window)) {
    e.Samples = EvidenceSnapshots.Copy(window);
    // Complete means a nonempty window in which every sample has a decision-input version above 0
    // and a source lap id, plus decision inputs stored under the same key. Otherwise the
    // completeness rule grades None and demotes the record.
    e.WindowComplete = window.Count > 0
     && window.TrueForAll(x => x.DecisionInputsVersion > 0 && x.SourceLapId.Length > 0)
     && input.Windows.Decisions.ContainsKey(m.Key);
    ProducerDecisionInputs decision;
    if (input.Windows.Decisions.TryGetValue(m.Key, out decision)) {
     e.DecisionParameters = EvidenceSnapshots.Copy(decision.Parameters);
     e.DecisionStatistics = EvidenceSnapshots.Copy(decision.Statistics);
     e.BaselineFeedbackId = decision.BaselineFeedbackId;
    }
    e.Rules.Add(new EvidenceRule("source-window-completeness",
     e.WindowComplete ? EvidenceConfidence.High : EvidenceConfidence.None,
     e.WindowComplete
      ? "exact source membership, decisive inputs, thresholds and evaluated statistics were frozen"
      : "the producer did not publish a complete decision-input window"));
    // These overwrite the confirmation lap count and the -1 exclusion count set by the producer
    // helper, which is why the helpers run before this block.
    e.EligibleCount = window.FindAll(x => x.Eligible).Count;
    e.ExcludedCount = window.FindAll(x => !x.Eligible).Count;
    if (window.Count > 0) {
     // First and last follow the order in which the producer published the samples.
     e.WindowFirstLapId = window[0].SourceLapId;
     e.WindowLastLapId = window[window.Count - 1].SourceLapId;
     // Publish the final remembered reference, not a row-by-row projection.
     e.ReferenceObservations = EvidenceSnapshots.Copy(window[window.Count - 1].ReferenceObservations);
    }
   }
   return Grade(e);
  }
  /// <summary>
  /// The topic becomes the key's text after its last colon, and a "better" topic turns the record
  /// into a Decision.
  /// </summary>
  static void Corner(CoachingEvidence e, FeedbackMessage m, MessageEvidenceInputs input) {
   int colon = m.Key.LastIndexOf(':');
   e.Topic = colon >= 0 ? m.Key.Substring(colon + 1) : e.Topic;
   if (e.Topic == "better") e.Kind = EvidenceKind.Decision;
   // Repeated evidence: the analyzer refuses to speak before its own
   // window has seen the same thing this many valid laps in a row.
   int laps = Math.Max(1, input.CornerLapsToConfirm);
   // The lap count comes from the input and is raised to at least 1. ExcludedCount is set to -1,
   // which no real count can equal.
   e.EligibleCount = laps; e.ExcludedCount = -1;
   var set = input.Corners;
   if (set != null && set.Map != null)
    for (int i = 0; i < set.Lap.Length && i < set.Reference.Length; i++) {
     var a = set.Lap[i];
     var rf = set.Reference[i];
     if (a == null || rf == null || a.CornerId != m.CornerId) continue;
     Add(e, "time against the reference, this lap", a.SegmentDeltaS, "s");
     Add(e, "entry speed against the reference", (a.EntrySpeedMs - rf.EntrySpeedMs) * 3.6, "km/h");
     Add(e, "minimum speed against the reference", (a.MinSpeedMs - rf.MinSpeedMs) * 3.6, "km/h");
     Add(e, "exit speed against the reference", (a.ExitSpeedMs - rf.ExitSpeedMs) * 3.6, "km/h");
    }
   // Fewer than three confirming laps give Low and three or more give Medium, so this rule never
   // reaches High.
   e.Rules.Add(new EvidenceRule("repeated-laps",
    laps >= 3 ? EvidenceConfidence.Medium : EvidenceConfidence.Low,
    "the corner analyzer speaks after " + laps.ToString(Inv) + " valid laps in a row agree"
    + " (3 or more adds its robust t test)"));
   var status = input.CornerStatus;
   // The analyzer's own label applies only when this corner is its worst one. The loss is given in
   // ms and shown in seconds, so 420 ms becomes 0.42 s.
   if (status != null && status.WorstCornerId == m.CornerId
    && !string.IsNullOrEmpty(status.WorstCornerConfidence)) {
    e.Rules.Add(new EvidenceRule("producer-confidence",
     Label(status.WorstCornerConfidence), "corner analyzer label: "
     + status.WorstCornerConfidence));
    Add(e, "median time loss over the confirming laps", status.WorstCornerLossMs / 1000.0, "s");
   }
  }
  /// <summary>
  /// Sets the eligible count to the confirming laps, at least 1, with -1 excluded, and adds the
  /// repeated-laps rule: Medium from 3 laps and Low below. The wording depends on the lock-up mode
  /// and on whether a source window was published.
  /// </summary>
  static void ConfirmedOverLaps(CoachingEvidence e, string analyzer, int laps,
   bool twoOfThree = false, bool sourceWindowAvailable = false) {
   int n = Math.Max(1, laps);
   e.EligibleCount = n; e.ExcludedCount = -1;
   string content = sourceWindowAvailable
    ? "source identities and retained exclusions are recorded"
    : "which laps and any excluded laps are not published";
   e.Rules.Add(new EvidenceRule("repeated-laps",
    n >= 3 ? EvidenceConfidence.Medium : EvidenceConfidence.Low,
    "the " + analyzer + " analyzer speaks " + (twoOfThree
     ? "a lock-up once it has " + n.ToString(Inv) + " clean laps and the lock-up shows on 2 of the last 3"
     : "after " + n.ToString(Inv) + " clean laps in a row agree")
    + "; " + content));
  }
  static void Throttle(CoachingEvidence e, FeedbackMessage m, MessageEvidenceInputs input) {
   // Throttle always confirms over 3 laps, so its repeated-laps rule is always Medium.
   ConfirmedOverLaps(e, "throttle", 3,
    sourceWindowAvailable: input.Windows != null && input.Windows.ByMessage.ContainsKey(m.Key));
   var status = input.Throttle;
   if (status != null) foreach (var t in status.Corners) {
    if (t == null || t.CornerId != m.CornerId) continue;
    Add(e, "throttle pickup against the reference", t.PickupDeltaM, "m");
    Add(e, "full throttle against the reference", t.FullDeltaM, "m");
    Add(e, "ramp smoothness", t.Smoothness, "0..1");
    Add(e, "TCS share of the exit", t.TcsExitShare * 100.0, "%");
    e.Observations.Add(new EvidenceMetric("wheelspin events", t.WheelspinEvents, "events"));
    Add(e, "exit speed", t.ExitSpeedMs * 3.6, "km/h");
   }
   // The label counts only when the analyzer's last message is exactly this spoken text; otherwise
   // the rule grades None and the record is demoted.
   bool has = status != null && status.LastMessage == m.SpokenText
    && !string.IsNullOrEmpty(status.LastMessageConfidence);
   e.Rules.Add(new EvidenceRule("producer-confidence",
    has ? Label(status.LastMessageConfidence) : EvidenceConfidence.None,
    has ? "throttle analyzer label: " + status.LastMessageConfidence
        : "the throttle analyzer published no label for this statement"));
  }
  static void BrakeTechnique(CoachingEvidence e, FeedbackMessage m, MessageEvidenceInputs input) {
   // Lock-up statements, found by a case-insensitive search of the spoken text, get the
   // two-of-three wording.
   ConfirmedOverLaps(e, "brake-technique", input.BrakeTechniqueLapsToConfirm,
    twoOfThree: (m.SpokenText ?? "").IndexOf("lock-up", StringComparison.OrdinalIgnoreCase) >= 0,
    sourceWindowAvailable: input.Windows != null && input.Windows.ByMessage.ContainsKey(m.Key));
   var status = input.BrakeTechnique;
   if (status != null) foreach (var t in status.Zones) {
    if (t == null || t.CornerId != m.CornerId) continue;
    Add(e, "trail braking distance", t.TrailM, "m");
    Add(e, "peak brake", t.PeakPct, "%");
    Add(e, "time to peak", t.TimeToPeakS, "s");
    Add(e, "release smoothness", t.ReleaseSmoothness, "R2");
    e.Observations.Add(new EvidenceMetric("re-applications", t.Reapplications, "count"));
    Add(e, "brake and steering overlap", t.BrakeSteerOverlapPct, "%");
   }
   // The statement itself carries the analyzer's confidence word.
   var text = m.DisplayText ?? "";
   // Takes the text after the last "confidence " and trims spaces, closing brackets and full
   // stops, so "... (confidence Medium)." gives "Medium". A missing or unknown word grades None.
   int at = text.LastIndexOf("confidence ", StringComparison.OrdinalIgnoreCase);
   var word = at < 0 ? "" : text.Substring(at + "confidence ".Length).Trim(' ', ')', '.');
   var grade = Label(word);
   e.Rules.Add(new EvidenceRule("producer-confidence", grade,
    grade == EvidenceConfidence.None ? "the brake-technique analyzer published no label for this statement"
     : "brake-technique analyzer label: " + word));
  }
  /// <summary>
  /// Matches the three words case-insensitively and exactly; anything else, including null or an
  /// empty string, is None.
  /// </summary>
  public static EvidenceConfidence Label(string text) {
   if (string.Equals(text, "High", StringComparison.OrdinalIgnoreCase)) return EvidenceConfidence.High;
   if (string.Equals(text, "Medium", StringComparison.OrdinalIgnoreCase)) return EvidenceConfidence.Medium;
   if (string.Equals(text, "Low", StringComparison.OrdinalIgnoreCase)) return EvidenceConfidence.Low;
   return EvidenceConfidence.None;
  }
  /// <summary>
  /// Drops NaN and infinite values, so a missing measurement is left out instead of shown.
  /// </summary>
  static void Add(CoachingEvidence e, string name, double value, string unit) {
   if (Finite(value)) e.Observations.Add(new EvidenceMetric(name, value, unit));
  }
  static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
 }
}
