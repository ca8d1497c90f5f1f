/*
 * Runs one practice exercise at a time: Choose starts it, Observe collects five eligible baseline
 * passes and sets a target at 90% of their median error, Start accepts it, and five eligible
 * active passes trigger a median-based review. After every state change the exercise is written to
 * a per-exercise file and to practice/current.bin. The constructor reloads current.bin, validates
 * it, and pauses any unfinished exercise. PracticeRecommendations keeps rolling five-pass windows
 * per family, unit and context, and Best ranks windows whose error recurs consistently at a
 * comparable entry speed.
 */
namespace SyvoNor.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>Bounded local baseline, active focus, and five-pass incomplete/completed review.</summary>
public sealed class PracticeExercise
{
    private readonly FileStore _store;
    /// <summary>
    /// Replaced wholesale by Choose or by the unreadable-file fallback; every mutation path ends in
    /// Save so the files track this object.
    /// </summary>
    private PracticeStatus _status = new();
    /// <summary>
    /// Set when current.bin exists but fails to load; it blocks Choose so a new exercise cannot
    /// overwrite the retained file.
    /// </summary>
    private bool _storedUnreadable;
    public PracticeExercise(FileStore store)
    {
        _store = store;
        try
        {
            if (store.Exists("practice/current.bin"))
            {
                // The file is rejected above 8 MiB before any parsing, so a corrupt length cannot
                // drive large reads.
                if (store.SizeOf("practice/current.bin") > 8L * 1024 * 1024) throw new InvalidDataException("Practice file exceeds bounds");
                using var r = new BinaryReader(store.OpenRead("practice/current.bin"), System.Text.Encoding.UTF8);
                if (r.ReadString() != "GTB-PRACTICE") throw new InvalidDataException("Unsupported practice schema");
                // Only versions 1 and 2 load; version 1 has no exit-speed outcome, so that field
                // keeps its default.
                int version = r.ReadInt32(); if (version is < 1 or > 2) throw new InvalidDataException("Unsupported practice schema");
                _status.Id = Text(r);
                _status.Family = (PracticeFamily)r.ReadInt32();
                _status.State = (PracticeState)r.ReadInt32();
                // Must be 32 hex digits, the shape Choose produces with Guid format "N".
                if (_status.Id.Length != 32 || _status.Id.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Invalid exercise identity");
                _status.UnitId = r.ReadInt32();
                _status.Context = Text(r);
                _status.Target = r.ReadDouble();
                _status.TechniqueOutcome = Text(r);
                _status.PerformanceOutcome = Text(r);
                if (version >= 2) _status.ExitSpeedOutcome = Text(r);
                int count = r.ReadInt32();
                // The 1000-pass limit matches the capacity check in Observe, and the enum casts
                // above are only accepted here if they name defined values.
                if (count is < 0 or > 1000 || !Enum.IsDefined(typeof(PracticeState), _status.State) || !Enum.IsDefined(typeof(PracticeFamily), _status.Family)) throw new InvalidDataException("Invalid practice file");
                for (int i = 0; i < count; i++) _status.Passes.Add(new PracticePass { SourceId = Text(r), Context = Text(r), Exclusion = Text(r), Metric = r.ReadDouble(), TimeS = r.ReadDouble(), ExitSpeedMs = r.ReadDouble(), EntrySpeedMs = r.ReadDouble(), RecordedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc), Baseline = r.ReadBoolean() });
                // Any byte after the last pass means the layout does not match what Save writes,
                // so the file is refused.
                if (r.BaseStream.ReadByte() != -1) throw new InvalidDataException("Unexpected practice content");
                ValidateStored();
                // A reloaded exercise never continues silently; the user must call Start with a
                // matching live context.
                if (_status.State is not PracticeState.Completed and not PracticeState.Cancelled) Pause("Restarted: verify current context, then resume explicitly");
                // The counters are not stored, so they are rebuilt from the loaded passes.
                Count();
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException)
        { _storedUnreadable = true; _status = new PracticeStatus { Reason = "Stored practice could not be read; original file retained. Recover/export it before creating a new exercise" }; }
    }
    public PracticeStatus Snapshot => EvidenceSnapshots.Copy(_status);
    public void Choose(PracticeFamily family, int unit)
    {
        if (_storedUnreadable) throw new InvalidOperationException(_status.Reason);
        if (unit < 1 || !Enum.IsDefined(typeof(PracticeFamily), family)) throw new ArgumentException("Choose a valid family and unit");
        // The context stays empty until the first eligible pass supplies it in Observe.
        _status = new PracticeStatus { Id = Guid.NewGuid().ToString("N"), Family = family, UnitId = unit, State = PracticeState.CollectingBaseline, Reason = "Collecting five eligible comparable baseline passes" };
        Save();
    }
    public bool Start(string liveContext)
    {
        // An empty context means no eligible pass has arrived yet. Pause then moves a collecting
        // exercise to Paused before the refusal.
        if (_status.Context.Length == 0 || liveContext != _status.Context)
        { Pause("Waiting for the exercise's exact game/car/physics/reference/conditions"); return false; }
        // Only Ready or Paused can resume. A pause during baseline collection with, say, three
        // eligible baseline passes returns to CollectingBaseline, not Active.
        if (_status.State is not (PracticeState.Ready or PracticeState.Paused)) return false;
        int baseline = _status.Passes.Count(p => p.Baseline && p.Exclusion.Length == 0);
        _status.State = baseline >= 5 ? PracticeState.Active : PracticeState.CollectingBaseline;
        _status.Reason = _status.State == PracticeState.Active ? "Practise this one focus for five eligible passes" : "Continue collecting baseline";
        Save(); return true;
    }
    public void Pause(string reason)
    { if (_status.State is PracticeState.Completed or PracticeState.Cancelled or PracticeState.Idle) return; _status.State = PracticeState.Paused; _status.Reason = reason; Save(); }
    /// <summary>
    /// Applies in any state, including Completed.
    /// </summary>
    public void Cancel() { _status.State = PracticeState.Cancelled; _status.Reason = "Cancelled; references, settings and history retained"; Save(); }
    public bool Observe(PracticePass? input)
    {
        if (_status.State is PracticeState.Idle or PracticeState.Completed or PracticeState.Cancelled || input is null) return false;
        // Duplicate or empty source ids are dropped without being recorded, so replaying the same
        // pass is harmless.
        if (_status.Passes.Any(p => p.SourceId == input.SourceId) || input.SourceId.Length == 0) return false;
        var p = EvidenceSnapshots.Copy(input);
        if (p.Context.Length == 0 && p.Exclusion.Length == 0) p.Exclusion = "Unknown game/car/physics/reference/conditions";
        if (p.Exclusion.Length == 0 && !ValidMeasures(p)) p.Exclusion = "Required technique or performance measure unavailable";
        // The first eligible pass fixes the exercise context, and every later pass is compared
        // against it.
        if (_status.Context.Length == 0 && p.Exclusion.Length == 0) _status.Context = p.Context;
        // After Pause the state is Paused, so the next step keeps this exclusion reason.
        if (_status.Context.Length > 0 && _status.Context != p.Context) { p.Exclusion = "Incompatible context"; Pause("Context changed; choose a new exercise or return and resume explicitly"); }
        if (_status.State == PracticeState.Paused) p.Exclusion = p.Exclusion.Length == 0 ? "Exercise paused" : p.Exclusion;
        // In Ready any reason is overwritten, so no pass counts until Start moves the exercise to
        // Active.
        if (_status.State == PracticeState.Ready) p.Exclusion = "Baseline ready; accept the exercise before active passes";
        // Excluded passes still carry the baseline flag during collection; the eligible counts
        // only use passes without an exclusion.
        p.Baseline = _status.State == PracticeState.CollectingBaseline;
        var baseline = _status.Passes.Where(x => x.Baseline && x.Exclusion.Length == 0).ToArray();
        if (_status.State is PracticeState.Active or PracticeState.CollectingBaseline && baseline.Length > 0)
        {
            double comparableEntry = Median(baseline.Select(x => x.EntrySpeedMs));
            // Tolerance is the larger of 1 and 5% of the baseline median: at a median entry of 40
            // the limit is 2, so an entry of 42.5 is excluded. This can replace an earlier
            // exclusion reason.
            if (Math.Abs(p.EntrySpeedMs - comparableEntry) > Math.Max(1.0, comparableEntry * 0.05)) p.Exclusion = "Entry speed differs from the personal baseline";
        }
        // Adding the pass must also keep every existing baseline entry within tolerance of the new
        // median, otherwise the stored-baseline check in ValidateStored would fail.
        if (_status.State == PracticeState.CollectingBaseline && p.Exclusion.Length == 0 && baseline.Length > 0)
        {
            var entries = baseline.Select(x => x.EntrySpeedMs).Concat([p.EntrySpeedMs]).ToArray();
            double m = Median(entries);
            if (entries.Any(x => Math.Abs(x - m) > Math.Max(1.0, m * 0.05))) p.Exclusion = "Entry speed would make the baseline incomparable";
        }
        // The pass is dropped and false returned, matching the 1000-pass limit enforced on load.
        if (_status.Passes.Count >= 1000) { Pause("Exercise evidence capacity reached; review or choose a new exercise"); return false; }
        _status.Passes.Add(p);
        Count();
        // The baseline array was taken before the add, so the new pass counts only if it stayed
        // eligible.
        if (_status.State == PracticeState.CollectingBaseline && baseline.Length + (p.Exclusion.Length == 0 ? 1 : 0) >= 5)
        {
            // Example: baseline metrics 8, 9, 10, 11, 12 give a median of 10 and a target of 9.
            _status.Target = Median(_status.Passes.Where(x => x.Baseline && x.Exclusion.Length == 0).Select(x => x.Metric)) * 0.90;
            _status.State = PracticeState.Ready; _status.Reason = "Five baseline passes ready; target is a bounded 10% reduction of your measured error. Accept to start";
        }
        // Eligible comes from Count and covers only non-baseline eligible passes.
        if (_status.State == PracticeState.Active && _status.Eligible >= 5) Review();
        Save(); return true;
    }
    private void Review()
    {
        _status.State = PracticeState.Reviewing;
        var baseline = _status.Passes.Where(p => p.Baseline && p.Exclusion.Length == 0).ToArray();
        // Only the first five eligible active passes are reviewed; Review runs as soon as the
        // fifth arrives.
        var active = _status.Passes.Where(p => !p.Baseline && p.Exclusion.Length == 0).Take(5).ToArray();
        double b = Median(baseline.Select(p => p.Metric)), a = Median(active.Select(p => p.Metric));
        // Improvement needs both the target reached and the median strictly below the baseline
        // median.
        _status.TechniqueOutcome = a <= _status.Target && a < b ? "Technique improved against the personal target" : "Technique target not demonstrated";
        double timeDelta = Median(active.Select(p => p.TimeS)) - Median(baseline.Select(p => p.TimeS));
        // The tolerance is twice the baseline's median absolute deviation, with a 20 ms floor.
        // Times 59.9, 60.0, 60.0, 60.1, 60.2 have deviations with median 0.1, so the tolerance is
        // 0.2 and an active median of 59.7 counts as improved.
        double tol = Math.Max(0.020, Median(baseline.Select(p => Math.Abs(p.TimeS - Median(baseline.Select(x => x.TimeS))))) * 2.0);
        _status.PerformanceOutcome = timeDelta < -tol ? "Whole-unit time improved" : timeDelta > tol ? "Whole-unit time worsened" : "Whole-unit time unchanged within baseline variability";
        double speedDelta = Median(active.Select(p => p.ExitSpeedMs)) - Median(baseline.Select(p => p.ExitSpeedMs));
        // Higher exit speed is better, so the sign tests are reversed from time, with a 0.5 floor
        // on the tolerance.
        double speedTol = Math.Max(0.5, Median(baseline.Select(p => Math.Abs(p.ExitSpeedMs - Median(baseline.Select(x => x.ExitSpeedMs))))) * 2.0);
        _status.ExitSpeedOutcome = speedDelta > speedTol ? "Exit speed improved" : speedDelta < -speedTol ? "Exit speed worsened" : "Exit speed unchanged within baseline variability";
        _status.State = PracticeState.Completed; _status.Reason = "Five eligible passes reviewed; completion does not mean mastery";
    }
    private void Count()
    { _status.BaselineEligible = _status.Passes.Count(p => p.Baseline && p.Exclusion.Length == 0); _status.Eligible = _status.Passes.Count(p => !p.Baseline && p.Exclusion.Length == 0); _status.Excluded = _status.Passes.Count(p => p.Exclusion.Length > 0); }
    private void Save()
    {
        // Without an id nothing has been chosen, for example after an unreadable load, so nothing
        // is written and the retained file stays untouched.
        if (_status.Id.Length == 0) return; void Write(System.IO.Stream stream)
        { using var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true); w.Write("GTB-PRACTICE"); w.Write(2); w.Write(_status.Id); w.Write((int)_status.Family); w.Write((int)_status.State); w.Write(_status.UnitId); w.Write(_status.Context); w.Write(_status.Target); w.Write(_status.TechniqueOutcome); w.Write(_status.PerformanceOutcome); w.Write(_status.ExitSpeedOutcome); w.Write(_status.Passes.Count); foreach (var p in _status.Passes) { w.Write(p.SourceId); w.Write(p.Context); w.Write(p.Exclusion); w.Write(p.Metric); w.Write(p.TimeS); w.Write(p.ExitSpeedMs); w.Write(p.EntrySpeedMs); w.Write(p.RecordedUtc.Ticks); w.Write(p.Baseline); } }
        // The per-exercise archive is written first and current.bin second.
        _store.WriteAtomic("practice/" + _status.Id + ".gtbp", Write); _store.WriteAtomic("practice/current.bin", Write);
    }
    /// <summary>
    /// Caps each stored string at 8192 characters.
    /// </summary>
    private static string Text(BinaryReader r) { string s = r.ReadString(); if (s.Length > 8192) throw new InvalidDataException("Practice text exceeds bounds"); return s; }
    private void ValidateStored()
    {
        // Unit ids run from 1 to 10000, source ids must be non-empty and unique, and every
        // eligible pass needs valid measures and the exercise context.
        if (_status.UnitId is < 1 or > 10000 || _status.Passes.Any(p => p.SourceId.Length == 0) || _status.Passes.GroupBy(p => p.SourceId).Any(g => g.Count() > 1) || _status.Passes.Any(p => p.Exclusion.Length == 0 && (!ValidMeasures(p) || p.Context.Length == 0 || p.Context != _status.Context))) throw new InvalidDataException("Inconsistent stored practice evidence");
        var baseline = _status.Passes.Where(p => p.Baseline && p.Exclusion.Length == 0).ToArray();
        // At most five eligible baseline passes are allowed, each within the same entry-speed
        // tolerance that Observe applies.
        if (baseline.Length > 5 || (baseline.Length > 0 && baseline.Any(p => Math.Abs(p.EntrySpeedMs - Median(baseline.Select(x => x.EntrySpeedMs))) > Math.Max(1, Median(baseline.Select(x => x.EntrySpeedMs)) * 0.05)))) throw new InvalidDataException("Incomparable stored baseline");
        // Five baseline passes, or any state from Ready on, requires exactly five, a finite target
        // equal to 0.9 times their median within 1e-9, and for Completed exactly five eligible
        // active passes.
        if ((baseline.Length == 5 || _status.State is PracticeState.Ready or PracticeState.Active or PracticeState.Reviewing or PracticeState.Completed) && (baseline.Length != 5 || !Finite(_status.Target) || Math.Abs(_status.Target - Median(baseline.Select(p => p.Metric)) * 0.90) > 1e-9 || (_status.State == PracticeState.Completed && _status.Passes.Count(p => !p.Baseline && p.Exclusion.Length == 0) != 5))) throw new InvalidDataException("Invalid stored practice target or state");
    }
    /// <summary>
    /// Metric may be zero (no error), while time and both speeds must be strictly positive.
    /// </summary>
    private static bool ValidMeasures(PracticePass p) => Finite(p.Metric) && p.Metric >= 0 && Finite(p.TimeS) && p.TimeS > 0 && Finite(p.ExitSpeedMs) && p.ExitSpeedMs > 0 && Finite(p.EntrySpeedMs) && p.EntrySpeedMs > 0;
    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    /// <summary>
    /// Empty input gives NaN; an even count averages the two middle values, so 1, 3, 5, 7 gives 4.
    /// </summary>
    private static double Median(IEnumerable<double> input)
    { var v = input.OrderBy(x => x).ToArray(); return v.Length == 0 ? double.NaN : v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2; }
}
/// <summary>
/// A default instance with Score 0 and Family None means Best found no qualifying window.
/// </summary>
public sealed class PracticeRecommendation
{
    public PracticeFamily Family { get; set; } = PracticeFamily.None;
    public int UnitId { get; set; }
    public string Context { get; set; } = "";
    public double Score { get; set; }
    public string Reason { get; set; } = "Collect five comparable passes with supported technique and whole-unit measures";
    public PracticePass[] Baseline { get; set; } = Array.Empty<PracticePass>();
}
public sealed class PracticeRecommendations
{
    /// <summary>
    /// Last holds the recorded time of the newest pass and is used to pick the window to evict.
    /// </summary>
    private sealed class Window { public PracticeFamily Family; public int Unit; public DateTime Last; public readonly List<Tuple<PracticePass,double>> Passes = new(); }
    private readonly Dictionary<string, Window> _windows = new();
    public void Observe(PracticeFamily family, int unit, PracticePass pass, double timeLossS)
    {
        // Excluded, context-less, id-less or non-finite passes are ignored, so windows hold only
        // usable evidence.
        if (pass is null || pass.Context.Length == 0 || pass.SourceId.Length == 0 || pass.Exclusion.Length > 0 || !Finite(pass.Metric) || !Finite(pass.TimeS) || !Finite(pass.EntrySpeedMs) || !Finite(pass.ExitSpeedMs) || !Finite(timeLossS)) return;
        string key = family + "|" + unit + "|" + pass.Context;
        // With 64 windows, the one whose latest pass is oldest is removed before a new key is
        // added.
        if (!_windows.TryGetValue(key, out var w)) { if (_windows.Count >= 64) _windows.Remove(_windows.OrderBy(x => x.Value.Last).First().Key); _windows[key] = w = new Window { Family = family, Unit = unit }; }
        if (w.Passes.Any(x => x.Item1.SourceId == pass.SourceId)) return;
        w.Last = pass.RecordedUtc;
        w.Passes.Add(Tuple.Create(EvidenceSnapshots.Copy(pass), timeLossS));
        // Keeps a rolling window of the last five passes, dropping the oldest first.
        if (w.Passes.Count > 5) w.Passes.RemoveAt(0);
    }
    public PracticeRecommendation Best(string contextPrefix, Func<string, bool>? compatible = null)
    {
        var best = new PracticeRecommendation();
        // Only full five-pass windows are ranked.
        foreach (var w in _windows.Values.Where(x => x.Passes.Count == 5))
        {
            var p = w.Passes.Select(x => x.Item1).ToArray();
            if (!p[0].Context.StartsWith(contextPrefix, StringComparison.Ordinal) || compatible is not null && !compatible(p[0].Context)) continue;
            double error = Median(p.Select(x => x.Metric)), spread = Median(p.Select(x => Math.Abs(x.Metric - error))), loss = Median(w.Passes.Select(x => x.Item2));
            // Windows are skipped when there is no error, when the spread exceeds half the error,
            // or when the median loss is 0.02 s or less.
            if (error <= 0 || spread > error * .5 || loss <= .02) continue;
            double entry = Median(p.Select(x => x.EntrySpeedMs)); if (p.Any(x => Math.Abs(x.EntrySpeedMs - entry) > Math.Max(1, entry * .05))) continue;
            // Example: loss 0.3, error 2, spread 0.5 gives 0.3 / 1.25 = 0.24; steadier error
            // scores closer to the full loss.
            double score = loss / (1 + spread / error);
            // Only a strictly higher score replaces the current best, so ties keep the earlier
            // window.
            if (score > best.Score) best = new PracticeRecommendation { Family = w.Family, UnitId = w.Unit, Context = p[0].Context, Baseline = p.Select(EvidenceSnapshots.Copy).ToArray(), Score = score, Reason = $"Five comparable passes show recurring {w.Family} error at unit {w.Unit}; median whole-unit loss {loss.ToString("0.00", CultureInfo.InvariantCulture)} s. Accept one focus or choose another supported goal" };
        }
        return best;
    }
    private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
    /// <summary>
    /// Takes the element at index Length/2 with no averaging; for the five-value windows used here
    /// that is the third smallest.
    /// </summary>
    private static double Median(IEnumerable<double> values) { var s = values.OrderBy(v => v).ToArray(); return s[s.Length / 2]; }
}
