/*
 * Shows the stored session journal and lets the user manage it. Reload reads the session index
 * from the module's journal, and ApplyFilter narrows it by text and optionally by the current
 * track and car before filling the list. Selecting an entry loads the full session into the
 * debrief, the lap/message/note text, the evidence list and a lap-time trend. The pin, export,
 * delete, assign, prune and reset buttons call the journal, report in ActionText, and then reload
 * so the list and the retention text match the files. A one-second timer refreshes the recording
 * status only while the panel is loaded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>The Session journal tab: recorded sessions (debrief, lap times, what was said during
    /// the drive, evidence shown per lap), pinning, export, deletion and retention.</summary>
    public partial class JournalPanel : UserControl
    {
        /// <summary>
        /// Invariant culture keeps parsed retention limits and shown numbers and dates the same
        /// whatever the user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly PluginContext _ctx;
        private readonly JournalModule _module;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// The full index from the last Reload; the filter never changes it, so the filter can be
        /// reapplied without reading the journal again.
        /// </summary>
        private JournalIndexEntry[] _entries = new JournalIndexEntry[0];
        /// <summary>
        /// The filtered entries, in the same order as the SessionList items, so a list index maps
        /// straight into this array.
        /// </summary>
        private JournalIndexEntry[] _shown = new JournalIndexEntry[0];
        /// <summary>
        /// The loaded session behind the evidence list. ShowSession clears it first, so evidence
        /// selection never shows details from a previously selected session.
        /// </summary>
        private JournalSession _session;
        /// <summary>
        /// The last status object rendered; ShowStatus skips the redraw when the module returns the
        /// same reference.
        /// </summary>
        private JournalStatus _status;
        /// <summary>
        /// True while this code itself fills controls, so selection, filter, check and policy
        /// handlers ignore the events that causes.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// The first Reset click only arms the button; the second one deletes.
        /// </summary>
        private bool _resetArmed;

        public JournalPanel(PluginContext ctx, JournalModule module)
        {
            _ctx = ctx;
            _module = module;
            InitializeComponent();
            // The guard is raised while saved settings are copied into the controls, so those
            // handlers do not write the same values back.
            _loading = true;
            EnabledCheck.IsChecked = ctx.Settings.JournalEnabled;
            AgeBox.Text = ctx.Settings.JournalMaxAgeDays.ToString(Inv);
            SizeBox.Text = ctx.Settings.JournalMaxSizeMb.ToString(Inv);
            _loading = false;
            // The timer is created stopped; Panel_Loaded starts it and Panel_Unloaded stops it.
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, args) => ShowStatus();
        }

        private SessionJournal Journal => _module.Journal;
        /// <summary>
        /// Null when nothing is selected (index -1) or the index does not fit _shown.
        /// </summary>
        private JournalIndexEntry Selected => SessionList.SelectedIndex >= 0 && SessionList.SelectedIndex < _shown.Length
            ? _shown[SessionList.SelectedIndex] : null;

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            Reload(null);
            ShowStatus();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        /// <summary>
        /// A failed read leaves an empty list and shows the reason, rather than letting the
        /// exception escape the UI handler.
        /// </summary>
        private void Reload(string selectId)
        {
            try
            {
                _entries = Journal == null ? new JournalIndexEntry[0] : Journal.Sessions();
            }
            catch (Exception ex)
            {
                _entries = new JournalIndexEntry[0];
                ActionText.Text = "The journal could not be read: " + ex.Message;
            }

            // Selected still reads the old _shown here, so without a selectId the previously
            // selected session stays selected if it is still listed.
            ApplyFilter(selectId ?? Selected?.SessionId);
            ShowPolicy();
        }

        private void ApplyFilter(string selectId)
        {
            string needle = (FilterBox.Text ?? "").Trim();
            // Unknown identities fall back to the placeholder keys, so "current only" then shows
            // sessions stored under "unknown" and "car-unknown".
            string track = _module.Identity()?.TrackKey ?? "unknown";
            string car = _module.Car()?.CarKey ?? "car-unknown";
            bool currentOnly = CurrentOnlyCheck.IsChecked == true;
            // The text filter runs case-insensitively against the same line shown in the list, so
            // the user searches exactly what they see.
            _shown = _entries.Where(e =>
                (!currentOnly || (e.Track == track && e.Car == car)) &&
                (needle.Length == 0 || JournalText.SessionLine(e).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();

            // Clearing and refilling the list fires SelectionChanged several times; the guard
            // suppresses those, and ShowSession runs once at the end.
            _loading = true;
            SessionList.Items.Clear();
            foreach (JournalIndexEntry e in _shown)
            {
                SessionList.Items.Add(JournalText.SessionLine(e));
            }
            int index = Array.FindIndex(_shown, e => e.SessionId == selectId);
            // Keeps the requested session if it is still shown, otherwise selects the first line,
            // or nothing when the list is empty.
            SessionList.SelectedIndex = index >= 0 ? index : (_shown.Length > 0 ? 0 : -1);
            _loading = false;
            ShowSession();
        }

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire before the panel is loaded, when the list and module state are
            // not ready yet.
            if (_loading || !IsLoaded)
            {
                return;
            }
            ApplyFilter(Selected?.SessionId);
        }

        private void CurrentOnlyCheck_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter(Selected?.SessionId);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            ActionText.Text = "";
            Reload(null);
        }

        private void SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            ShowSession();
        }

        /// <summary>The debrief, lap table, messages and evidence of the selected session.</summary>
        private void ShowSession()
        {
            // Every detail view is reset first, so an early return or a failed load leaves no
            // stale content from the previous session.
            JournalIndexEntry entry = Selected;
            _session = null;
            EvidenceList.Items.Clear();
            EvidenceText.Text = LapsText.Text = "";
            TrendPanel.Visibility = Visibility.Collapsed;

            bool anySelection = entry != null;
            bool readable = anySelection && entry.Readable;
            // Pin and export need a readable file. Delete is allowed for unreadable files but not
            // for the session still being recorded. Assign is only for finished, readable sessions
            // that lack a known track or car.
            PinButton.IsEnabled = ExportButton.IsEnabled = readable;
            DeleteButton.IsEnabled = anySelection && entry.State != JournalSessionState.Open;
            PinButton.Content = anySelection && entry.Pinned ? "Unpin" : "Pin";
            AssignButton.IsEnabled = anySelection && entry.Readable && entry.State != JournalSessionState.Open &&
                (!entry.TrackKnown || !entry.CarKnown);

            if (entry == null)
            {
                DebriefText.Text = _entries.Length == 0
                    ? "No session stored yet. Drive a lap and it appears here."
                    : "No session matches the filter.";
                return;
            }
            // An unreadable file is described with its problem and location, and Load is never
            // attempted on it.
            if (!entry.Readable)
            {
                DebriefText.Text = "This file cannot be read (" + entry.Problem + "). It is kept as it is and never changed or removed automatically: " +
                    Journal.Describe(entry.Path);
                return;
            }

            try
            {
                JournalSession session = Journal.Load(entry.SessionId);
                if (session == null)
                {
                    DebriefText.Text = "The session could not be read.";
                    return;
                }
                // _session is set before evidence is selected below, because that selection runs
                // EvidenceList_SelectionChanged, which reads it.
                _session = session;
                var summary = JournalSummary.Compute(session);
                DebriefText.Text = JournalText.Debrief(session, summary, Journal.Return(session));
                foreach (CoachingEvidence evidence in session.Evidence)
                {
                    // Items are added in session.Evidence order, so the evidence handler can index
                    // back into that list. Each line reads: optional unit label, producer, topic,
                    // and confidence in brackets.
                    EvidenceList.Items.Add((evidence.UnitLabel.Length > 0 ? evidence.UnitLabel + "  " : "") + evidence.Producer + " " + evidence.Topic + "  [" +
                        JournalText.Confidence(evidence) + "]");
                }
                if (session.Evidence.Count > 0)
                {
                    // Selecting the first item fills EvidenceText through the selection handler.
                    EvidenceList.SelectedIndex = 0;
                }
                else
                {
                    EvidenceText.Text = "No recommendation or decision was recorded in this session.";
                }
                LapsText.Text = Details(session);
                DrawTrend(session, summary);
            }
            catch (Exception ex)
            {
                DebriefText.Text = "The session could not be shown: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds the lap table, then a MESSAGES and a NOTES section, each heading only when its
        /// list is non-empty. TrimEnd drops the trailing line breaks.
        /// </summary>
        private static string Details(JournalSession s)
        {
            var sb = new StringBuilder(JournalText.LapTable(s));
            if (s.Deliveries.Count > 0)
            {
                sb.AppendLine().AppendLine().AppendLine("MESSAGES");
            }
            foreach (DeliveryRecord d in s.Deliveries)
            {
                // A delivery with an empty EvidenceId is marked as having no evidence behind it.
                sb.AppendLine("Lap " + d.LapNumber.ToString(Inv) + "  \"" + d.Text + "\": " + JournalText.Delivery(d) + (d.EvidenceId.Length > 0 ? "" : "  [unsupported producer: no evidence]"));
            }
            if (s.Annotations.Count > 0)
            {
                sb.AppendLine().AppendLine("NOTES");
            }
            foreach (JournalAnnotation a in s.Annotations)
            {
                // Note times are shown in local time; a CornerId of 0 or more adds a corner tag,
                // for example " T3".
                sb.AppendLine(a.CreatedUtc.ToLocalTime().ToString("HH:mm:ss", Inv) + "  " + a.Kind + (a.CornerId >= 0 ? " T" + a.CornerId.ToString(Inv) : "") + ": " + a.Text);
            }
            return sb.ToString().TrimEnd();
        }

        private void EvidenceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            JournalSession s = _session;
            int i = EvidenceList.SelectedIndex;
            // The bounds check covers the -1 index after Clear and a null session after a failed
            // load.
            EvidenceText.Text = s != null && i >= 0 && i < s.Evidence.Count ? JournalText.EvidenceDetail(s, s.Evidence[i]) : "";
        }

        /// <summary>Counted lap times in order, with the typical time as a dashed reference. No axis labels
        /// beyond the fastest and slowest, so the picture cannot promise precision it does not have.</summary>
        private void DrawTrend(JournalSession s, SessionSummary summary)
        {
            // Only clean laps in the summary's timing class are plotted; an unresolved class plots
            // nothing.
            var times = s.Laps.Where(l => l.Clean && l.TimingClass == summary.Timing && summary.Timing != LapTimingClass.Unresolved)
                .Select(l => (double)l.LapTimeMs).ToList();
            // With fewer than three laps the panel stays collapsed, as ShowSession left it.
            if (times.Count < 3)
            {
                return;
            }
            double min = times.Min(), max = times.Max();
            double width = TrendCanvas.Width, height = TrendCanvas.Height, pad = 8;
            // Span is at least 1 ms, so identical lap times do not divide by zero; all points then
            // sit on the top padding line.
            double span = Math.Max(1, max - min);

            var line = new Polyline { Stroke = Brushes.White, StrokeThickness = 1.5 };
            for (int i = 0; i < times.Count; i++)
            {
                // Laps are spaced evenly and canvas y grows downward, so the fastest lap is at the
                // top. With width 200, height 60, pad 8 and times 90000, 91000 and 92000 ms, the
                // points are (8,8), (100,30) and (192,52).
                double x = pad + (width - 2 * pad) * i / (times.Count - 1);
                double y = pad + (height - 2 * pad) * (times[i] - min) / span;
                line.Points.Add(new Point(x, y));
            }
            // The typical lap uses the same mapping, so it lands outside the padded band when it
            // is outside the plotted min..max.
            double typicalY = pad + (height - 2 * pad) * (summary.TypicalMs - min) / span;
            // The previous session's drawing is only removed here, just before the new one is
            // added.
            TrendCanvas.Children.Clear();
            TrendCanvas.Children.Add(new Line
            {
                X1 = pad, X2 = width - pad, Y1 = typicalY, Y2 = typicalY,
                Stroke = (System.Windows.Media.Brush)FindResource("Muted"), StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 },
            });
            TrendCanvas.Children.Add(line);
            TrendLabel.Text = "Counted laps in order (" + JournalText.Timing(summary.Timing) + "): fastest " + JournalText.LapTime((int)min) +
                " at the top, slowest " + JournalText.LapTime((int)max) + " at the bottom; the dashed line is the typical lap. Excluded laps are not drawn.";
            TrendPanel.Visibility = Visibility.Visible;
        }

        private void EnabledCheck_Click(object sender, RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            // The setting is saved immediately, then the status line is refreshed.
            _ctx.Settings.JournalEnabled = EnabledCheck.IsChecked == true;
            _ctx.SaveSettings();
            ShowStatus();
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            JournalIndexEntry entry = Selected;
            if (entry == null)
            {
                return;
            }
            // entry is the index entry from before the toggle, so its Pinned value picks the
            // message for the new state. The reload keeps the session selected.
            ActionText.Text = Journal.SetPinned(entry.SessionId, !entry.Pinned)
                ? (entry.Pinned ? "Unpinned." : "Pinned: this session is kept when old sessions are removed.")
                : "The session could not be changed.";
            Reload(entry.SessionId);
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            JournalIndexEntry entry = Selected;
            if (entry == null)
            {
                return;
            }
            try
            {
                string written = Journal.Export(entry.SessionId);
                // A null path means the session could not be read, so nothing was exported.
                ActionText.Text = written == null ? "The session could not be read." : "Exported to " + written + " (with a copy of the record next to it).";
            }
            catch (Exception ex)
            {
                ActionText.Text = "Export failed: " + ex.Message;
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            JournalIndexEntry entry = Selected;
            if (entry == null)
            {
                return;
            }
            // After deletion Reload(null) finds the old selection gone and selects the first shown
            // session.
            ActionText.Text = Journal.Delete(entry.SessionId) ? "Session deleted. Reference laps, setup history and captures are untouched." : "The session could not be deleted.";
            Reload(null);
        }

        private void EndButton_Click(object sender, RoutedEventArgs e)
        {
            // The list is not reloaded here; the ended session appears after a later Refresh.
            _module.EndSession();
            ActionText.Text = "The session being recorded ends now; press Refresh in a moment to see it.";
        }

        private void Policy_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            // Text that is not a number, or is negative, reverts to the saved value, and both
            // boxes are rewritten with the result. For example, "abc" with 30 saved shows 30 again
            // and saves nothing. Zero is accepted.
            int age;
            if (!int.TryParse(AgeBox.Text, NumberStyles.Integer, Inv, out age) || age < 0)
            {
                age = _ctx.Settings.JournalMaxAgeDays;
            }
            int mb;
            if (!int.TryParse(SizeBox.Text, NumberStyles.Integer, Inv, out mb) || mb < 0)
            {
                mb = _ctx.Settings.JournalMaxSizeMb;
            }
            AgeBox.Text = age.ToString(Inv);
            SizeBox.Text = mb.ToString(Inv);
            // Settings are saved only when a value actually changed.
            if (age == _ctx.Settings.JournalMaxAgeDays && mb == _ctx.Settings.JournalMaxSizeMb)
            {
                return;
            }
            _ctx.Settings.JournalMaxAgeDays = age;
            _ctx.Settings.JournalMaxSizeMb = mb;
            _ctx.SaveSettings();
            ShowPolicy();
        }

        private void PruneButton_Click(object sender, RoutedEventArgs e)
        {
            if (Journal == null)
            {
                return;
            }
            // Prune returns how many sessions it removed, which is reported before the list
            // reloads.
            ActionText.Text = Journal.Prune().ToString(Inv) + " session(s) removed. Pinned sessions, exports and every other SyvoNor file are untouched.";
            Reload(null);
        }

        private void AssignButton_Click(object sender, RoutedEventArgs e)
        {
            JournalIndexEntry entry = Selected;
            IdentityStatus identity = _module.Identity();
            CarLiveStatus car = _module.Car();
            if (entry == null)
            {
                return;
            }
            // Unknown current identity passes null keys; a false result means nothing could be
            // assigned.
            bool changed = Journal.ResolveIdentity(entry.SessionId, identity?.TrackKey, identity?.TrackName, car?.CarKey, car?.CarName);
            ActionText.Text = changed ? "Assigned. The session says that you chose its track or car, and it is never used as a comparable session."
                : "Nothing to assign: the current track and car are unknown too.";
            Reload(entry.SessionId);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (Journal == null)
            {
                return;
            }
            // The armed state has no timeout: it lasts until the next Reset click.
            if (!_resetArmed)
            {
                _resetArmed = true;
                ResetButton.Content = "Really delete every session?";
                return;
            }
            _resetArmed = false;
            ResetButton.Content = "Reset the journal";
            ActionText.Text = Journal.Reset().ToString(Inv) + " session(s) deleted. Exports, reference laps, setup history and captures are untouched.";
            Reload(null);
        }

        private void ShowStatus()
        {
            JournalStatus status = _module.Status();
            // The first call always renders, because StatusText starts empty.
            if (ReferenceEquals(status, _status) && StatusText.Text.Length > 0)
            {
                return;
            }
            _status = status;
            // The checks run in order: recording off, then no analyzer, then no active session,
            // then the live recording line.
            if (!_ctx.Settings.JournalEnabled)
            {
                StatusText.Text = "Off: nothing is recorded. Stored sessions stay readable.";
                return;
            }
            if (_module.Analyzer == null)
            {
                StatusText.Text = "Recording needs the v2 pipeline (EnableV2Pipeline). Stored sessions stay readable.";
                return;
            }
            if (status == null || status.SessionId.Length == 0)
            {
                StatusText.Text = status != null && status.LastError.Length > 0 ? status.LastError : "Waiting for the next drive.";
                return;
            }
            // For example, no error, 5 laps, 3 counted and a known typical time give "Recording 5
            // laps, 3 counted, typical …", followed by the previous focus when there is one.
            StatusText.Text = (status.LastError.Length > 0 ? status.LastError + " " : "") + "Recording " +
                status.Laps.ToString(Inv) + " laps, " + status.CountedLaps.ToString(Inv) + " counted" +
                (status.CountedLaps > 0 ? ", typical " + JournalText.LapTime(status.TypicalMs) : "") + "." +
                (status.PreviousFocus.Length > 0 ? " Last time here: " + status.PreviousFocus : "");
        }

        private void ShowPolicy()
        {
            if (Journal == null)
            {
                return;
            }
            // The total size comes from the index byte counts; for example, 3145728 bytes is shown
            // as "3.0 MB".
            long bytes = _entries.Sum(e => e.Bytes);
            JournalIndexEntry[] due;
            try
            {
                // A failure listing prune candidates is shown as nothing due, rather than blocking
                // the rest of the text.
                due = Journal.PruneCandidates();
            }
            catch (Exception)
            {
                due = new JournalIndexEntry[0];
            }
            // At most three due session start dates are listed, followed by an ellipsis when more
            // are due.
            PolicyText.Text = _entries.Length.ToString(Inv) + " sessions, " + (bytes / 1048576.0).ToString("0.0", Inv) + " MB. Sessions older than the limit, and the oldest ones beyond the size limit, are removed when SimHub starts. Pinned sessions, the session being recorded and files this version cannot read are never removed, and nothing outside the journal folder is ever touched. " +
                (due.Length == 0 ? "Nothing is due for removal." : due.Length.ToString(Inv) + " session(s) are due at the next start: pin or export them first (" + string.Join(", ", due.Take(3).Select(d => d.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd", Inv))) + (due.Length > 3 ? ", ..." : "") + ")."); 
            FolderText.Text = "Folder: " + Journal.Describe("journal");
        }
    }
}
