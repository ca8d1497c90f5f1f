/*
 * Keeps a bounded log of coaching cues for the dashboard, merging three inputs into one entry
 * each: feedback lifecycle events keyed by message id, and brake cues and brake grades keyed by
 * "brake/lap/target". Each call finds or creates its entry through Add, which numbers it and
 * evicts the oldest entry past Capacity, then updates the Played, Skipped, Failed, Hits and Misses
 * tallies as the entry changes state. Snapshot turns the visible entries into DashboardCueEvent
 * records, newest first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core;

public sealed class DashboardCueEvents
{
    public const int Capacity = 32;
    private sealed class Entry
    {
        public string Id = "";
        public int Lap, Corner, Target = -1;
        public double At;
        public string Text = "", Audio = "Unknown", Outcome = "Ungraded", Detail = "";
        public long MessageId, Sequence;
        public bool Visible;
    }
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// _retiredThrough holds the highest message id evicted so far, so Feedback drops late events
    /// for messages already pushed out instead of adding them again. _sequence breaks ties between
    /// entries with the same wall time.
    /// </summary>
    private long _retiredThrough, _sequence;
    private string _context = "";
    public int Played { get; private set; }
    public int Skipped { get; private set; }
    public int Failed { get; private set; }
    public int Hits { get; private set; }
    public int Misses { get; private set; }
    public void Reset(string context) { _entries.Clear(); _context = context; Skipped = Played = Failed = Hits = Misses = 0; }
    public void Feedback(FeedbackLifecycleEvent ev)
    {
        var m = ev?.Message;
        if (m == null || !m.Coaching || m.Id <= _retiredThrough || m.Key.StartsWith("test:", StringComparison.Ordinal)) return;
        var e = _entries.FirstOrDefault(x => x.MessageId == m.Id);
        if (e == null) { e = new Entry { Id = "message/" + m.Id, MessageId = m.Id, Lap = m.LapNumber, Corner = m.CornerId, Text = m.DisplayText.Length > 0 ? m.DisplayText : m.SpokenText, At = m.CreatedWallMs }; Add(e); }
        var next = ev.State switch { FeedbackDeliveryState.PlaybackCompleted => "Played", FeedbackDeliveryState.PlaybackFailed => "Failed", FeedbackDeliveryState.Suppressed or FeedbackDeliveryState.Expired or FeedbackDeliveryState.Displayed or FeedbackDeliveryState.PlaybackInterrupted => "Skipped", FeedbackDeliveryState.PlaybackStarted => "Requested", FeedbackDeliveryState.PlaybackUnobserved => "Unknown", _ => "Scheduled" };
        // Played, Failed and Skipped are final: once an entry reaches one of them, later events
        // are ignored, so each counter rises at most once per message.
        if (e.Audio is "Played" or "Failed" or "Skipped") return;
        e.Audio = next; e.Visible |= next != "Scheduled";
        if (next == "Played") Played++; if (next == "Skipped") Skipped++; if (next == "Failed") Failed++;
    }
    public void BrakeCue(int lap, int corner, int target, double at, bool muted)
    {
        var id = "brake/" + lap + "/" + target;
        var e = _entries.FirstOrDefault(x => x.Id == id);
        if (e == null) { e = new Entry { Id = id, Lap = lap, Corner = corner, Target = target, Text = "Brake cue", Outcome = "Pending", At = at, Visible = true }; Add(e); }
        // A muted cue is counted as skipped only once, and once skipped it stays skipped even if
        // later calls are unmuted.
        if (muted && e.Audio != "Skipped") { e.Audio = "Skipped"; Skipped++; }
        else if (e.Audio != "Skipped") e.Audio = "Requested";
    }
    public void Grade(BrakeGradeObservation grade)
    {
        if (grade == null || grade.Grade == BrakeGrade.None) return;
        var id = "brake/" + grade.LapNumber + "/" + grade.OnsetIndex;
        // A grade shares the brake-cue id when OnsetIndex equals the cue's target, so the outcome
        // lands on that cue's entry; otherwise a separate outcome entry is created.
        var e = _entries.FirstOrDefault(x => x.Id == id) ?? new Entry { Id = id, Lap = grade.LapNumber, Corner = grade.CornerId, Target = grade.OnsetIndex, Text = "Brake outcome", At = grade.WallTimeMs, Visible = true };
        if (!_entries.Contains(e)) Add(e);
        // The entry's previous grade is undone before the new one is applied, so a regraded entry
        // moves between Hits and Misses instead of being counted twice.
        if (e.Outcome == "Hit") Hits--;
        if (e.Outcome == "Miss") Misses--;
        e.Outcome = grade.Grade == BrakeGrade.Good ? "Hit" : "Miss";
        if (e.Outcome == "Hit") Hits++; else Misses++;
        // Grades other than good or missed show the error rounded to whole metres, with positive
        // meaning early: an ErrorM of -12.4 gives "12 m late".
        e.Detail = grade.Grade == BrakeGrade.Good ? "On target" : grade.Grade == BrakeGrade.Missed ? "No brake input" : Math.Abs(grade.ErrorM).ToString("0", CultureInfo.InvariantCulture) + " m " + (grade.ErrorM > 0 ? "early" : "late");
    }
    /// <summary>
    /// Ages are in seconds and clamped at zero: with now at 5000 and At at 2000, the age is 3.
    /// </summary>
    public IReadOnlyList<DashboardCueEvent> Snapshot(double now) => new ReadOnlyCollection<DashboardCueEvent>(_entries.Where(e => e.Visible).OrderByDescending(e => e.At).ThenByDescending(e => e.Sequence).Select(e => new DashboardCueEvent(e.Id, _context, e.Lap, e.Corner, e.Target, e.Text, e.Audio, e.Outcome, e.Detail, Math.Max(0, now - e.At) / 1000)).ToArray());
    private void Add(Entry entry) { entry.Sequence = ++_sequence; _entries.Add(entry); if (_entries.Count > Capacity) { _retiredThrough = Math.Max(_retiredThrough, _entries[0].MessageId); _entries.RemoveAt(0); } }
}
