/*
 * Tracks the last five valid full laps and summarizes them for the pit box. AddLap filters and
 * stores the lap times, lap numbers and per-corner metrics, then calls Publish. Publish rebuilds
 * an immutable DashboardPitboxSnapshot holding the times with their median, spread and trend, plus
 * a text line for the corners that most often lose time. Reset empties all history and publishes
 * an empty snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core;

public sealed class DashboardPitboxSnapshot
{
    /// <summary>
    /// For even counts the median averages the middle pair, so {90000, 91000, 92000, 94000} gives
    /// 91500. The deviation divides by the count, and the trend is the newest time minus the
    /// oldest, which is NaN below two laps.
    /// </summary>
    internal DashboardPitboxSnapshot(int[] times, int[] laps, string losses, string reference) { TimesMs = new ReadOnlyCollection<int>(times); LapNumbers = new ReadOnlyCollection<int>(laps); Count = times.Length; var sorted = times.OrderBy(v => v).ToArray(); MedianMs = Count == 0 ? double.NaN : Count % 2 == 1 ? sorted[Count / 2] : (sorted[Count / 2 - 1] + sorted[Count / 2]) / 2.0; var mean = Count > 0 ? times.Average() : double.NaN; StandardDeviationMs = Count < 2 ? double.NaN : Math.Sqrt(times.Average(v => (v - mean) * (v - mean))); TrendMs = Count < 2 ? double.NaN : times[times.Length - 1] - times[0]; RecurringLosses = losses; Reference = reference; }
    public int Count { get; }
    public double MedianMs { get; }
    public double StandardDeviationMs { get; }
    public double TrendMs { get; }
    public IReadOnlyList<int> TimesMs { get; }
    public IReadOnlyList<int> LapNumbers { get; }
    public string RecurringLosses { get; }
    public string Reference { get; }
}

public sealed class DashboardPitbox
{
    private readonly List<int> _times = new(), _laps = new();
    private readonly List<CornerMetricsSet> _corners = new();
    private string _reference = "", _identity = "";
    public DashboardPitboxSnapshot Snapshot { get; private set; } = new(Array.Empty<int>(), Array.Empty<int>(), "Need 3 comparable valid laps", "No reference");
    public void Reset() { _times.Clear(); _laps.Clear(); _corners.Clear(); _reference = _identity = ""; Publish(); }
    /// <summary>
    /// Corner history is cleared when the comparison identity changes or, when no identity is
    /// given, when the corner map version differs from the last stored set. Lap times are kept
    /// either way. A null corner set still takes one of the five slots.
    /// </summary>
    public void AddLap(int ms, bool valid, bool partial, int number = 0, CornerMetricsSet corners = null, string reference = "", string comparisonIdentity = null) { if (!valid || partial || ms <= 0) return; var identity = comparisonIdentity ?? reference; if (_identity != identity || (comparisonIdentity == null && _corners.Count > 0 && corners != null && _corners[_corners.Count - 1] != null && _corners[_corners.Count - 1].Map.Version != corners.Map.Version)) _corners.Clear(); _reference = reference; _identity = identity; _times.Add(ms); _laps.Add(number); _corners.Add(corners); if (_times.Count > 5) { _times.RemoveAt(0); _laps.RemoveAt(0); } if (_corners.Count > 5) _corners.RemoveAt(0); Publish(); }
    private void Publish()
    {
        // A corner is reported only when at least three laps lose more than 0.01 s there. The two
        // corners with the largest mean loss are listed, and every valid metric for that corner
        // counts as comparable, as in "T4 +0.123 s · 3 / 5 comparable laps".
        var groups = _corners.Where(c => c != null).SelectMany(c => c.Lap.Where(m => m.Valid && DashboardTiming.Finite(m.SegmentDeltaS)))
            .GroupBy(m => m.CornerId).Select(g => new { g.Key, Losses = g.Where(m => m.SegmentDeltaS > .01).ToArray(), Comparable = g.Count() }).Where(g => g.Losses.Length >= 3).OrderByDescending(g => g.Losses.Average(m => m.SegmentDeltaS)).Take(2).ToArray();
        var losses = groups.Length == 0 ? "Need 3 comparable valid laps" : string.Join("\n", groups.Select(g => "T" + g.Key + " +" + g.Losses.Average(m => m.SegmentDeltaS).ToString("0.000", CultureInfo.InvariantCulture) + " s · " + g.Losses.Length + " / " + g.Comparable + " comparable laps"));
        Snapshot = new DashboardPitboxSnapshot(_times.ToArray(), _laps.ToArray(), losses, _reference.Length > 0 ? _reference : "No corner reference");
    }
}
