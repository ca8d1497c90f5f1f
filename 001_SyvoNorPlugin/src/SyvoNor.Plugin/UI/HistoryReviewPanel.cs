/*
 * Lists stored journal sessions, filtered by date range, free text, current car and track,
 * population mode, game context and segment context, and writes a text report for the sessions the
 * user selects. Every filter change calls Reload, which rebuilds the list, restores the previous
 * selection by session id and then calls Show. Show loads each selected readable session and
 * narrows it to the chosen population. When more than one session is selected it adds an
 * oldest-to-newest median comparison, then prints either next-focus advice or detailed statistics,
 * depending on the stats flag. A one-second timer, running only while the panel is loaded,
 * refreshes the live audio outcome text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    internal sealed class HistoryReviewPanel : UserControl
    {
        private readonly PluginContext _ctx;
        private readonly SessionJournal _journal;
        /// <summary>
        /// Chooses the detailed statistics report over the next-focus report, and decides whether
        /// the live audio expander is added.
        /// </summary>
        private readonly bool _stats;
        private readonly ListBox _sessions = new ListBox { SelectionMode = SelectionMode.Extended, MaxHeight = 180 };
        private readonly DatePicker _from = new DatePicker { Width = 140 };
        private readonly DatePicker _to = new DatePicker { Width = 140 };
        private readonly TextBox _filter = new TextBox { MinWidth = 140 };
        private readonly TextBox _game = new TextBox { MinWidth = 100 };
        private readonly TextBox _segment = new TextBox { MinWidth = 160 };
        private readonly CheckBox _current = new CheckBox { Content = "Current car and track" };
        private readonly ComboBox _mode = new ComboBox { ItemsSource = new[] { "Full laps", "Partial attempts" }, SelectedIndex = 0 };
        private readonly TextBlock _body = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _live = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Holds the entries currently bound to the list. Show uses its length to tell "nothing
        /// matched the filters" apart from "nothing readable is selected".
        /// </summary>
        private JournalIndexEntry[] _shown = new JournalIndexEntry[0];

        public HistoryReviewPanel(PluginContext ctx, bool stats)
        {
            // The null-conditional makes _journal null when ctx.Slots is null. Reload then falls
            // back to an empty session array.
            _ctx = ctx; _journal = ctx.Slots?.Get<SessionJournal>(); _stats = stats;
            var root = new StackPanel();
            root.Children.Add(new TextBlock { Text = stats ? "Measured history" : "Recent improvement and next focus", FontSize = 20 });
            root.Children.Add(new TextBlock { Text = "Select one or more sessions with Ctrl/Shift. Comparisons require compatible car, track, physics, conditions, timing and segment population. Event/mission IDs are unavailable in older records.", TextWrapping = TextWrapping.Wrap });
            var filters = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            Add(filters, "From", _from);
            Add(filters, "Through", _to);
            Add(filters, "Car / track / date", _filter);
            Add(filters, "Population", _mode);
            Add(filters, "Game context (e.g. gt7)", _game);
            Add(filters, "Validated segment context", _segment);
            filters.Children.Add(_current);
            var refresh = new Button { Content = "Refresh history" };
            filters.Children.Add(refresh);
            root.Children.Add(filters);
            root.Children.Add(_sessions);
            root.Children.Add(_body);
            var liveExpander = new Expander { Header = "Live audio outcomes (requested is not heard)", IsExpanded = false, Content = _live, Margin = new Thickness(0, 8, 0, 8) };
            // The expander is added only in stats mode, but the timer still updates _live in
            // either mode.
            if (stats) root.Children.Add(liveExpander);
            Content = root;
            _from.SelectedDateChanged += delegate { Reload(); };
            _to.SelectedDateChanged += delegate { Reload(); };
            _filter.TextChanged += delegate { Reload(); };
            _current.Click += delegate { Reload(); };
            _mode.SelectionChanged += delegate { Reload(); };
            _game.TextChanged += delegate { Reload(); };
            _segment.TextChanged += delegate { Reload(); };
            _sessions.SelectionChanged += delegate { Show(); };
            refresh.Click += delegate { Reload(); };
            _timer.Tick += delegate { RefreshLive(); };
            // Reload and Show return early until IsLoaded is true, so this is the first real load.
            // The timer starts here and is stopped on Unloaded, so it does not tick while the
            // panel is detached.
            Loaded += delegate { Reload(); RefreshLive(); _timer.Start(); };
            Unloaded += delegate { _timer.Stop(); };
        }

        private static void Add(Panel parent, string label, Control value)
        {
            var p = new StackPanel { Margin = new Thickness(0, 0, 8, 4) };
            p.Children.Add(new TextBlock { Text = label });
            p.Children.Add(value);
            // Gives the input the same accessible name as its visible label, so assistive tools
            // announce it by that text.
            AutomationProperties.SetName(value, label);
            parent.Children.Add(p);
        }

        private void Reload()
        {
            if (!IsLoaded) return;
            try
            {
                // The selected ids are captured before ItemsSource is replaced, because replacing
                // the source drops the current selection.
                var selected = _sessions.SelectedItems.Cast<JournalIndexEntry>().Select(e => e.SessionId).ToArray();
                var identity = _ctx.Engine?.Board.Get<IdentityStatus>();
                var car = _ctx.Engine?.Board.Get<CarLiveStatus>();
                string query = _filter.Text.Trim();
                _shown = (_journal?.Sessions() ?? new JournalIndexEntry[0]).Where(e =>
                {
                    // Both bounds compare the session's local calendar date and are inclusive.
                    // With From set to the 10th, a session starting at 23:30 local time on the
                    // 10th is kept.
                    if (_from.SelectedDate.HasValue && e.StartedUtc.ToLocalTime().Date < _from.SelectedDate.Value.Date) return false;
                    if (_to.SelectedDate.HasValue && e.StartedUtc.ToLocalTime().Date > _to.SelectedDate.Value.Date) return false;
                    // If the identity or car status is missing, the compared key is null, so an
                    // entry is kept only when its own Track and Car are null as well.
                    if (_current.IsChecked == true && (e.Track != identity?.TrackKey || e.Car != car?.CarKey)) return false;
                    return query.Length == 0 || JournalText.SessionLine(e).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                }).Take(200).Where(MatchesPopulation).ToArray();
                _sessions.ItemsSource = _shown; _sessions.DisplayMemberPath = nameof(JournalIndexEntry.DisplayLabel);
                foreach (var item in _shown) if (selected.Contains(item.SessionId)) _sessions.SelectedItems.Add(item);
                // When no earlier selection survives, the first item is selected, which raises
                // SelectionChanged and runs Show. Show then runs again on the next line.
                if (_sessions.SelectedItems.Count == 0 && _shown.Length > 0) _sessions.SelectedIndex = 0;
                Show();
            }
            catch (Exception ex) { _body.Text = "History could not be read: " + ex.Message; }
        }


        /// <summary>
        /// Loads the full session for every candidate entry on each Reload, so every keystroke in a
        /// text filter reloads up to 200 sessions.
        /// </summary>
        private bool MatchesPopulation(JournalIndexEntry entry)
        {
            // Unreadable entries always pass, so damaged sessions stay listed. Show later skips
            // them.
            if (!entry.Readable) return true;
            var session = _journal.Load(entry.SessionId);
            // A session passes if at least one lap matches. SelectedIndex 1 is the "Partial
            // attempts" mode.
            return session != null && session.Laps.Any(l => HistoryReview.Matches(l, _mode.SelectedIndex == 1, _game.Text.Trim(), _segment.Text.Trim()));
        }
        private void Show()
        {
            if (!IsLoaded) return;
            try
            {
                // Unreadable entries and sessions whose Load returns null are dropped before any
                // reporting.
                var raw = _sessions.SelectedItems.Cast<JournalIndexEntry>().ToArray().Where(e => e.Readable).Select(e => _journal.Load(e.SessionId)).Where(s => s != null).ToArray();
                var sessions = raw.Select(s => HistoryReview.Population(s, _mode.SelectedIndex == 1, _game.Text.Trim(), _segment.Text.Trim())).ToArray();
                if (sessions.Length == 0) { _body.Text = _shown.Length == 0 ? "No stored sessions match this range. Driving evidence has not been collected yet." : "Select readable sessions; damaged files remain retained in System."; return; }
                var b = new System.Text.StringBuilder();
                if (sessions.Length > 1)
                {
                    // Compare receives the unfiltered sessions together with the filter values.
                    // When it reports an exclusion, no figures are printed. Otherwise, for
                    // example, 92500 ms prints as 92.500 and a change of -1200 ms prints as
                    // -1.200.
                    var cmp = HistoryReview.Compare(raw, _mode.SelectedIndex == 1, _game.Text.Trim(), _segment.Text.Trim());
                    b.AppendLine(cmp.Exclusion.Length > 0 ? "Comparison excluded: " + cmp.Exclusion : string.Format(System.Globalization.CultureInfo.InvariantCulture, "Oldest → newest median: {0:0.000} → {1:0.000} s; change {2:+0.000;-0.000;0.000} s. {3} counted, {4} excluded.", cmp.BaselineMs / 1000.0, cmp.CandidateMs / 1000.0, cmp.ChangeMs / 1000.0, cmp.Counted, cmp.Excluded));
                }
                // Sessions are reported newest first, regardless of their order in the selection.
                foreach (var session in sessions.OrderByDescending(s => s.StartedUtc))
                {
                    var summary = JournalSummary.Compute(session);
                    // Finds the unfiltered copy of the same session to count the records the
                    // filters removed. Twelve original laps with nine selected print "3 outside
                    // filters".
                    var original = raw.First(s => s.SessionId == session.SessionId);
                    b.AppendLine().AppendLine(session.StartedUtc.ToLocalTime().ToString("g") + "  " + session.CarName + " / " + session.TrackName + "  [" + session.SessionId + "]");
                    b.AppendLine("Selected population: " + session.Laps.Count + " records; " + (original.Laps.Count - session.Laps.Count) + " outside filters. Session-level durations and dropped-record counts cover the original session; audio below is evidence-attributed to this population.");
                    if (!_stats)
                    {
                        // Only the first opportunity is shown, or a fallback message when there is
                        // none.
                        var op = summary.Opportunities.FirstOrDefault();
                        b.AppendLine(op == null ? "Next focus: insufficient repeated compatible evidence. Inspect the exclusions in Stats." : "Next focus: " + op.Action + "\nMeasured: " + op.Measured + " (" + op.Laps + " passes; " + op.Confidence + ")");
                        b.AppendLine(JournalText.Debrief(session, summary, null));
                    }
                    else
                    {
                        b.AppendLine("Full laps: " + summary.TotalLaps + "; partial attempts: " + summary.TotalAttempts + "; counted full laps: " + summary.CountedLaps + "; excluded: " + summary.ExcludedLaps + ". " + summary.ExclusionText);
                        // A negative ConsistencyMs means the spread could not be computed, so
                        // "unavailable" is printed instead of a number.
                        b.AppendLine("Median: " + JournalText.LapTime(summary.TypicalMs) + "; consistency MAD: " + (summary.ConsistencyMs < 0 ? "unavailable" : ((summary.ConsistencyMs / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " s")) + "; clock: " + summary.Timing);
                        b.AppendLine("Dropped journal records: " + session.DroppedRecords + "; evidence records: " + session.Evidence.Count);
                        // Partial attempts are grouped by segment context. An empty key is
                        // labelled unvalidated, and durations of zero or less print as
                        // "unresolved".
                        foreach (var group in session.Laps.Where(l => l.PartialAttempt).GroupBy(l => l.SegmentContextId))
                            b.AppendLine("Partial segment " + (group.Key.Length == 0 ? "unvalidated (retained, no progress comparison)" : group.Key) + ": " + group.Count() + " attempts; durations in seconds: " + string.Join(", ", group.Select(l => l.LapTimeMs > 0 ? (l.LapTimeMs / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "unresolved")));
                        // Deliveries are grouped on the combined "state: detail" text, so the same
                        // state with different details is counted separately.
                        foreach (var group in session.Deliveries.GroupBy(d => d.State + ": " + d.Detail)) b.AppendLine("Audio " + group.Key + " = " + group.Count());
                        b.AppendLine(JournalText.LapTable(session));
                        foreach (var u in summary.Units) b.AppendLine(u.Label + ": " + u.ValidPasses + " valid, " + u.ExcludedPasses + " excluded; median " + u.MedianS.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " s; " + u.Verdict + ". " + u.ExcludedReasons);
                    }
                }
                _body.Text = b.ToString();
            }
            catch (Exception ex) { _body.Text = "Selected evidence could not be read: " + ex.Message; }
        }
        private void RefreshLive()
        {
            // Any feedback object that is not a FeedbackQueue, or a null one, shows the no-queue
            // message instead of outcomes.
            var queue = _ctx.Feedback as FeedbackQueue;
            _live.Text = queue == null ? "No live feedback queue" : string.Join("\n", queue.Outcomes.Snapshot().Select(p => p.Key + " = " + p.Value));
        }
    }
}
