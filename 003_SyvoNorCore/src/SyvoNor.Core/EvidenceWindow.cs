/*
 * Captures the inputs behind each producer statement as detached snapshots, so evidence can be
 * rebuilt without sharing mutable state. Producers turn laps and analyzer metrics into
 * EvidenceSample rows and metric lists through the EvidenceSnapshots helpers. They then store
 * these per message key in a ProducerEvidenceWindows held in the lap context's results. Publish
 * creates that holder when it is missing, while Decision only writes into one that already exists.
 * Every stored value goes through Copy, a reflective deep copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace SyvoNor.Core {
 /// <summary>
 /// One source lap or attempt in a producer's window, with its eligibility, exclusion text, group,
 /// and its measured and reference observations.
 /// </summary>
 public sealed class EvidenceSample {
  public string SourceLapId { get; set; } = "";
  public string JournalLapId { get; set; } = "";
  public DateTime RecordedUtc { get; set; }
  public int LapNumber { get; set; }
  public int DecisionInputsVersion { get; set; }
  public bool PartialAttempt { get; set; }
  public bool Eligible { get; set; }
  public string Group { get; set; } = "";
  public string Exclusion { get; set; } = "";
  public List<EvidenceMetric> Observations { get; set; } = new List<EvidenceMetric>();
  public List<EvidenceMetric> ReferenceObservations { get; set; } = new List<EvidenceMetric>();
 }
 public sealed class ProducerEvidenceWindows {
  /// <summary>
  /// Both maps use ordinal comparison, so message keys must match exactly and case-sensitively.
  /// </summary>
  public readonly Dictionary<string, ProducerDecisionInputs> Decisions =
   new Dictionary<string, ProducerDecisionInputs>(StringComparer.Ordinal);
  public readonly Dictionary<string, List<EvidenceSample>> ByMessage =
   new Dictionary<string, List<EvidenceSample>>(StringComparer.Ordinal);
  public static void Decision(LapContext ctx, string key,
   List<EvidenceMetric> parameters, List<EvidenceMetric> statistics,
   long baselineFeedbackId = 0) {
    // Skipped without notice when the context has no results or no holder yet, so Publish must
    // already have run on this context. A later call for the same key replaces the earlier inputs.
    var h = ctx.Results?.Get<ProducerEvidenceWindows>(); if (h == null) return;
    h.Decisions[key] = new ProducerDecisionInputs {
     Parameters = EvidenceSnapshots.Copy(parameters),
     Statistics = EvidenceSnapshots.Copy(statistics),
     BaselineFeedbackId = baselineFeedbackId,
    };
   }
  public static void Publish(LapContext ctx, string key, IEnumerable<EvidenceSample> samples) {
   if (ctx.Results == null) return;
   var h = ctx.Results.Get<ProducerEvidenceWindows>();
   if (h == null) { h = new ProducerEvidenceWindows(); ctx.Results.Set(h); }
   // Null samples are dropped and each sample is deep-copied, and publishing again for a key
   // replaces its window.
   h.ByMessage[key] = samples.Where(x => x != null)
    .Select(EvidenceSnapshots.Copy).ToList();
  }
 }
 public sealed class ProducerDecisionInputs {
  public List<EvidenceMetric> Parameters { get; set; } = new List<EvidenceMetric>();
  public List<EvidenceMetric> Statistics { get; set; } = new List<EvidenceMetric>();
  public long BaselineFeedbackId { get; set; }
 }
 public static class EvidenceSnapshots {
  /// <summary>
  /// Value types and strings are returned as they are. Lists are rebuilt with the same type and
  /// copied items. Any other object is created through its parameterless constructor and receives
  /// copies of every public property that can be both read and written. Fields and read-only
  /// properties are not copied, and a type without a public parameterless constructor makes
  /// Activator.CreateInstance throw.
  /// </summary>
  public static T Copy<T>(T value) where T : class {
   return (T)CopyValue(value);
  }
  static object CopyValue(object value) {
   if (value == null) return null;
   var type = value.GetType();
   if (type.IsValueType || value is string) return value;
   var list = value as System.Collections.IList;
   if (list != null) {
    var copy = (System.Collections.IList)System.Activator.CreateInstance(type);
    foreach (var item in list) copy.Add(CopyValue(item));
    return copy;
   }
   var result = System.Activator.CreateInstance(type);
   foreach (var p in type.GetProperties())
    if (p.CanRead && p.CanWrite) p.SetValue(result, CopyValue(p.GetValue(value)));
   return result;
  }
  /// <summary>
  /// A sample that is not eligible gets a generic producer exclusion text.
  /// </summary>
  public static EvidenceSample Lap(LapRecord lap, bool eligible = true) {
   return new EvidenceSample {
    SourceLapId = SourceId(lap), RecordedUtc = lap.RecordedUtc,
    LapNumber = lap.LapNumber, PartialAttempt = (lap.Flags & LapFlags.PartialAttempt) != 0,
    Eligible = eligible, Exclusion = eligible ? "" : "producer excluded this lap",
   };
  }
  /// <summary>
  /// The attempt id is used when present; otherwise the id is built from UTC ticks and the lap
  /// number, e.g. "lap/&lt;ticks&gt;/7" for lap 7.
  /// </summary>
  public static string SourceId(LapRecord lap) {
   return string.IsNullOrEmpty(lap.AttemptId) ? "lap/" + lap.RecordedUtc.ToUniversalTime().Ticks
    + "/" + lap.LapNumber : lap.AttemptId;
  }
  /// <summary>
  /// Descriptive metrics: non-finite values are dropped, unlike Input below.
  /// </summary>
  public static void Add(List<EvidenceMetric> metrics, string name, double value, string unit) {
   if (!double.IsNaN(value) && !double.IsInfinity(value))
    metrics.Add(new EvidenceMetric(name, value, unit));
  }
  // Evidence does not require a finite number: a decisive input is
  // recorded even when it is unavailable.
  public static void Input(List<EvidenceMetric> metrics, string name, double value, string unit) {
   metrics.Add(new EvidenceMetric(name, value, unit));
  }
  public static void Corner(List<EvidenceMetric> m, CornerMetrics c) {
   // A null metrics object records only an availability flag of 0. Otherwise the flag is 1,
   // followed by decisive inputs kept even when not finite, then descriptive ones kept only when
   // finite.
   if (c == null) { Input(m, "corner observations available", 0, "bool"); return; }
   Input(m, "corner observations available", 1, "bool");
   Input(m, "minimum speed position", c.MinSpeedS, "m");
   Input(m, "segment delta", c.SegmentDeltaS, "s");
   Add(m, "unit time", c.SegmentTimeS, "s");
   Add(m, "entry speed", c.EntrySpeedMs, "m/s"); Add(m, "minimum speed", c.MinSpeedMs, "m/s"); Add(m, "exit speed", c.ExitSpeedMs, "m/s");
   Add(m, "brake onset", c.BrakeOnS, "m"); Add(m, "throttle pickup", c.ThrottlePickupS, "m"); Add(m, "full throttle", c.FullThrottleS, "m");
  }
  public static void Throttle(List<EvidenceMetric> m, ThrottleMetrics c) {
   if (c == null) { Input(m, "throttle observations available", 0, "bool"); return; }
   Input(m, "throttle observations available", 1, "bool");
   Input(m, "wheelspin events", c.WheelspinEvents, "count");
   // The comparison with false records 1 for anything but an explicit false.
   Input(m, "shape low confidence", c.ShapeLowConfidence != false ? 1 : 0, "bool");
   Input(m, "reference shape reliable", c.ReferenceShapeReliable != false ? 1 : 0, "bool");
   Input(m, "reversals", c.Reversals, "count");
   Input(m, "hesitation delta", c.HesitationDeltaS, "s");
   Input(m, "hesitation duration", c.HesitationS, "s");
   Input(m, "lifts", c.Lifts, "count");
   Input(m, "reference lifts", c.ReferenceLifts, "count");
   Input(m, "reference flat at lift", c.ReferenceFlatAtLift != false ? 1 : 0, "bool");
   Input(m, "pickup timing reliable", c.PickupTimingReliable != false ? 1 : 0, "bool");
   Input(m, "full timing reliable", c.FullTimingReliable != false ? 1 : 0, "bool");
   Input(m, "exit speed delta", c.ExitSpeedDeltaKmh, "km/h");
   Add(m, "throttle pickup", c.PickupS, "m");
   Add(m, "full throttle", c.FullThrottleS, "m");
   // The TCS share is scaled to percent, so 0.12 becomes 12.
   Add(m, "ramp smoothness", c.Smoothness, "0..1"); Add(m, "TCS exit share", c.TcsExitShare * 100, "%");
   Add(m, "exit speed", c.ExitSpeedMs, "m/s"); Add(m, "exit loss", c.ExitLossMs, "ms");
   Add(m, "pickup delta", c.PickupDeltaM, "m"); Add(m, "full throttle delta", c.FullDeltaM, "m");
  }
  public static void Technique(List<EvidenceMetric> m, BrakeTechniqueMetrics c) {
   if (c == null) { Input(m, "brake observations available", 0, "bool"); return; }
   Input(m, "brake observations available", 1, "bool");
   Input(m, "front lockups", c.LockupsFront, "count");
   Input(m, "rear lockups", c.LockupsRear, "count");
   Input(m, "lockups available", c.LockupsAvailable != false ? 1 : 0, "bool");
   Input(m, "brake release position", c.BrakeOffS, "m");
   Input(m, "minimum speed", c.MinSpeedMs, "m/s");
   Input(m, "brake onset position", c.BrakeOnS, "m");
   Add(m, "trail braking distance", c.TrailM, "m"); Add(m, "peak brake", c.PeakPct, "%"); Add(m, "time to peak", c.TimeToPeakS, "s");
   Add(m, "release smoothness", c.ReleaseSmoothness, "R2"); Add(m, "re-applications", c.Reapplications, "count");
   Add(m, "brake steering overlap", c.BrakeSteerOverlapPct, "%");
  }
  public static EvidenceSample Adaptive(UnitAttempt a, string group) {
   var s = new EvidenceSample { SourceLapId = a.LapId, RecordedUtc = a.RecordedUtc, LapNumber = a.LapNumber };
   // A valid attempt in the "not selected" group is recorded but not eligible, and an invalid one
   // carries its exclusion and detail joined by a colon.
   s.Eligible = a.Valid && group != "not selected"; s.Group = group;
   s.Exclusion = a.Valid ? (group == "not selected" ? "not selected for this comparison" : "") : a.Exclusion + ": " + a.ExclusionDetail;
   Add(s.Observations, "unit time", a.UnitTimeS, "s");
   Add(s.Observations, "entry speed", a.EntrySpeedMs, "m/s"); Add(s.Observations, "minimum speed", a.MinSpeedMs, "m/s"); Add(s.Observations, "exit speed", a.ExitSpeedMs, "m/s");
   Add(s.Observations, "brake onset from unit start", a.OnsetFromStartM, "m");
   // Cue target and learned offset go to the reference observations rather than to the attempt's
   // own observations.
   Add(s.ReferenceObservations, "cue target", a.CueTargetS, "m");
   Add(s.ReferenceObservations, "learned offset", a.LearnedOffsetM, "m");
   return s;
  }
 }
}
