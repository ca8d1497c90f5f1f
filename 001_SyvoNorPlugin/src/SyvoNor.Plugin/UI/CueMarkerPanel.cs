/*
 * Settings-screen view of the cue-marker store and module: it loads the marker options into the
 * controls, lists the stored markers and runs per-marker file actions through the store. _markers
 * holds the list in the same order as MarkerList's items, so the selected index maps straight to a
 * marker. After each action, Reload re-reads the store and restores the selection by marker id. A
 * one-second timer calls ShowStatus, which refreshes the status and acknowledgement text and
 * reloads the list once the module's count changes and no marker is still recording. _loading is
 * raised whenever the code sets controls itself, so their change handlers do not save settings or
 * re-run the selection logic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>Cue markers on the settings screen: the status of the mechanism, the stored
    /// markers with what they were, the buttons that decide what happens to them (note, pin,
    /// export, delete, prune), and the usage. Pure file actions, UI thread,
    /// no reader attached, no network: the wheel work lives in <see cref="CueMarkerModule"/>.</summary>
    public partial class CueMarkerPanel : UserControl
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly PluginContext _ctx;
        private readonly CueMarkerModule _module;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Kept parallel to MarkerList.Items: index i in the list box is _markers[i].
        /// </summary>
        private CueMarkerEvent[] _markers = new CueMarkerEvent[0];
        private bool _loading;
        /// <summary>
        /// Starts at -1 so it differs from any real count; Reload sets it to the number of markers
        /// just listed.
        /// </summary>
        private int _shownCount = -1;

        public CueMarkerPanel(PluginContext ctx, CueMarkerModule module)
        {
            _ctx = ctx;
            _module = module;
            InitializeComponent();

            _loading = true;
            var settings = ctx.Settings;
            EnabledCheck.IsChecked = settings.CueMarkerEnabled;
            BufferCheck.IsChecked = settings.CueMarkerBufferEnabled;
            AckSoundCheck.IsChecked = settings.CueMarkerAckSound;
            PreBox.Text = CueMarkerContract.PreSeconds(settings).ToString(Inv);
            PostBox.Text = CueMarkerContract.PostSeconds(settings).ToString(Inv);
            CountBox.Text = Math.Max(0, settings.CueMarkerMaxEvents).ToString(Inv);
            SizeBox.Text = Math.Max(0, settings.CueMarkerMaxTotalMb).ToString(Inv);
            CategoryCombo.SelectedIndex = 0;
            _loading = false;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += delegate { ShowStatus(); };
        }

        private CueMarkerStore Store { get { return _module.Store; } }

        private CueMarkerEvent Selected
        {
            get
            {
                // SelectedIndex is -1 when nothing is selected, and the bounds check also covers
                // the list and the array disagreeing in length.
                return MarkerList.SelectedIndex >= 0 && MarkerList.SelectedIndex < _markers.Length
                    ? _markers[MarkerList.SelectedIndex]
                    : null;
            }
        }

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

        /// <summary>Re-reads the directory (keeping the selection if <paramref name="selectId"/> is
        /// null and the current marker is still there).</summary>
        private void Reload(string selectId)
        {
            // When no id is given, the id of the current selection is captured before _markers is
            // replaced.
            if (selectId == null) selectId = Selected?.MarkerId;
            try
            {
                // A missing store gives an empty list instead of an error; a read failure also
                // gives an empty list and puts the message in ActionText.
                _markers = Store != null ? Store.List() : new CueMarkerEvent[0];
            }
            catch (Exception ex)
            {
                _markers = new CueMarkerEvent[0];
                ActionText.Text = "The markers could not be read: " + ex.Message;
            }
            // Clearing and refilling Items raises SelectionChanged, so it is muted here and
            // ShowSelected runs once explicitly afterwards.
            _loading = true;
            MarkerList.Items.Clear();
            foreach (var m in _markers) MarkerList.Items.Add(CueMarkerText.ListLine(m));
            // FindIndex returns -1 when the id is gone, as after a delete, which leaves nothing
            // selected.
            MarkerList.SelectedIndex = Array.FindIndex(_markers, m => m.MarkerId == selectId);
            _loading = false;
            _shownCount = _markers.Length;
            ShowSelected();
            ShowPolicy();
        }

        private void ShowSelected()
        {
            var m = Selected;
            bool readable = m != null && m.Readable;
            // Note, category, pin and export need a readable marker, but delete only needs a
            // selection, so unreadable markers can still be removed.
            PinButton.IsEnabled = ExportButton.IsEnabled = SaveNoteButton.IsEnabled = CategoryCombo.IsEnabled = NoteBox.IsEnabled = readable;
            DeleteButton.IsEnabled = m != null;
            PinButton.Content = readable && m.Pinned ? "Unpin" : "Pin";

            _loading = true;
            // The combo's item positions are taken to match the numeric values of
            // CueMarkerCategory, since the category is cast to an index here and the index back to
            // a category when saving.
            CategoryCombo.SelectedIndex = readable ? (int)m.Category : 0;
            NoteBox.Text = readable ? m.Note : "";
            _loading = false;

            if (m == null)
            {
                ReviewText.Text = _markers.Length == 0
                    ? "No markers yet. Press the wheel button (or the test button above) after a cue that felt wrong."
                    : "Select a marker.";
                PreviewText.Text = "Select a marker.";
                return;
            }
            ReviewText.Text = CueMarkerText.Review(m);
            bool captured = false;
            // A failure while checking for a capture is swallowed, and the preview then says there
            // is no capture.
            try { captured = readable && Store.HasCapture(m.MarkerId); } catch (Exception) { }
            PreviewText.Text = readable ? CueMarkerText.Preview(m, captured) : "This marker cannot be exported: " + m.Problem + ".";
        }

        private void MarkerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            ShowSelected();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            ActionText.Text = "";
            Reload(null);
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // Bounce and None get fixed texts here; any other result shows whatever the module
            // reports through ShowAck.
            var result = _module.ReportCueProblem("settings test button");
            if (result == CueMarkerResult.Bounce)
                AckText.Text = "Ignored: pressed again within " + 0.75.ToString("0.##", Inv) + " s (button bounce).";
            else if (result == CueMarkerResult.None) AckText.Text = "Pressed: waiting for the next telemetry frame...";
            else ShowAck();
        }

        private void SaveNoteButton_Click(object sender, RoutedEventArgs e)
        {
            var m = Selected;
            if (m == null) return;
            // Math.Max turns an unselected combo (-1) into index 0, the first category.
            var category = (CueMarkerCategory)Math.Max(0, CategoryCombo.SelectedIndex);
            ActionText.Text = Store.SetCategory(m.MarkerId, category, NoteBox.Text)
                ? "Saved. The category and the note are yours: they change nothing in the coach."
                : Problem("The marker could not be changed");
            Reload(m.MarkerId);
        }

        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            var m = Selected;
            if (m == null) return;
            // m is the snapshot taken before the toggle, so m.Pinned is the old state. A marker
            // that was pinned reports "Unpinned.".
            ActionText.Text = Store.SetPinned(m.MarkerId, !m.Pinned)
                ? (m.Pinned ? "Unpinned." : "Pinned: this marker is kept when old markers are removed.")
                : Problem("The marker could not be changed");
            Reload(m.MarkerId);
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var m = Selected;
            if (m == null) return;
            var folder = Store.Export(m.MarkerId);
            ActionText.Text = folder == null
                ? Problem("Export failed")
                : "Exported to " + folder + ". Nothing was sent anywhere; the files are yours to share or not.";
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var m = Selected;
            if (m == null) return;
            bool ok = Store.Delete(m.MarkerId);
            // The journal note is removed only after the store delete succeeds and only when the
            // marker has an annotation id; an empty id means there is no journal copy.
            if (ok && m.JournalAnnotationId.Length > 0)
            {
                // The journal's copy of the note is stored independently of the marker file, so it
                // has to go too; nothing else in the journal is touched.
                try { _ctx.Slots?.Get<SessionJournal>()?.RemoveAnnotation(m.JournalAnnotationId); } catch (Exception) { }
            }
            ActionText.Text = ok
                ? "Marker deleted, with its capture and its journal note. Ordinary captures, the journal's sessions, references and exports are untouched."
                : Problem("The marker could not be deleted");
            // The analyzer is asked to refresh after the file is removed, and Reload(null) then
            // drops the selection, because the deleted id is no longer found.
            _module.Analyzer?.RequestRefresh();
            Reload(null);
        }

        private void PruneButton_Click(object sender, RoutedEventArgs e)
        {
            var removed = new List<CueMarkerEvent>();
            // Prune fills the list with the markers it removed, and those markers drive the
            // journal clean-up below; the count in the message is the length of that list.
            Store.Prune(null, removed);
            var journal = _ctx.Slots?.Get<SessionJournal>();
            foreach (var m in removed)
                if (journal != null && m.JournalAnnotationId.Length > 0)
                    try { journal.RemoveAnnotation(m.JournalAnnotationId); } catch (Exception) { }
            ActionText.Text = removed.Count.ToString(Inv) + " marker(s) removed, with their journal notes. Pinned markers, exports and every other SyvoNor file are untouched.";
            _module.Analyzer?.RequestRefresh();
            Reload(null);
        }

        private string Problem(string what)
        {
            var error = Store.LastError;
            // Appends the store's last error when there is one. For example, "Export failed:
            // <error>" is shown, or "Export failed." when the error is empty.
            return what + (error.Length > 0 ? ": " + error : ".");
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            var settings = _ctx.Settings;
            // All three checkboxes share this handler, so every click rewrites all three settings
            // from the current box states.
            settings.CueMarkerEnabled = EnabledCheck.IsChecked == true;
            settings.CueMarkerBufferEnabled = BufferCheck.IsChecked == true;
            settings.CueMarkerAckSound = AckSoundCheck.IsChecked == true;
            _ctx.SaveSettings();
            _module.Analyzer?.RequestRefresh();
            ShowStatus();
            ShowPolicy();
        }

        private void Policy_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            var settings = _ctx.Settings;
            // Each box is parsed against the stored setting and clamped, and the clamped value is
            // written back into the box. Pre-seconds range from 1 to 60, post-seconds from 0 to
            // 60.
            int pre = Read(PreBox, settings.CueMarkerPreSeconds, 1, 60);
            int post = Read(PostBox, settings.CueMarkerPostSeconds, 0, 60);
            int count = Read(CountBox, settings.CueMarkerMaxEvents, 0, 100000);
            int size = Read(SizeBox, settings.CueMarkerMaxTotalMb, 0, 1000000);
            // Settings are saved only when at least one clamped value differs from what is stored,
            // so leaving a box unchanged writes nothing.
            if (pre == settings.CueMarkerPreSeconds && post == settings.CueMarkerPostSeconds
                && count == settings.CueMarkerMaxEvents && size == settings.CueMarkerMaxTotalMb) return;
            settings.CueMarkerPreSeconds = pre;
            settings.CueMarkerPostSeconds = post;
            settings.CueMarkerMaxEvents = count;
            settings.CueMarkerMaxTotalMb = size;
            _ctx.SaveSettings();
            ShowPolicy();
        }

        /// <summary>Parses, clamps, writes back into the box. Unparsable box, keeps the value.</summary>
        private static int Read(TextBox box, int current, int min, int max)
        {
            int value;
            // Text that does not parse falls back to the current setting. For example, "abc" keeps
            // the stored value.
            if (!int.TryParse(box.Text, NumberStyles.Integer, Inv, out value)) value = current;
            // Clamps to [min, max]. For example, "75" with a range of 1 to 60 becomes 60, and "0"
            // becomes 1.
            value = Math.Max(min, Math.Min(max, value));
            box.Text = value.ToString(Inv);
            return value;
        }

        private void ShowStatus()
        {
            var settings = _ctx.Settings;
            var status = _module.Status();
            // The checks run in priority order: a missing analyzer wins over the enabled setting,
            // and only the enabled case reads the module's status details.
            if (_module.Analyzer == null)
                StatusText.Text = "Placing markers needs the v2 pipeline (EnableV2Pipeline). Stored markers stay readable.";
            else if (!settings.CueMarkerEnabled)
                StatusText.Text = "Off: a press stores nothing. Stored markers stay readable.";
            else
            {
                string text = settings.CueMarkerBufferEnabled
                    ? "Ready. The last " + CueMarkerContract.PreSeconds(settings).ToString(Inv)
                        + " s of telemetry are kept in memory while you drive; nothing is written until you press."
                    : "Ready, without telemetry: a marker stores the cue and the coach's state, but no frames. Switch the buffer on to keep what happened around a press.";
                if (status != null)
                {
                    // Prefixes are added in order, so a save error ends up before the recording
                    // notice, which ends up before the readiness sentence.
                    if (status.Pending > 0) text = "Recording the seconds after a press (" + status.Pending.ToString(Inv) + " marker(s))... " + text;
                    if (status.LastError.Length > 0) text = "The last marker could not be saved completely: " + status.LastError + " " + text;
                    if (status.BudgetFull) text += " The storage limit is exceeded and everything older is pinned: new markers are kept, nothing is removed. Unpin or delete markers, or raise the limit.";
                    if (status.Bounces > 0 || status.Overflows > 0)
                        text += " Since SimHub started: " + status.Bounces.ToString(Inv) + " press(es) ignored as button bounce, "
                            + status.Overflows.ToString(Inv) + " refused because too many markers were recording.";
                }
                StatusText.Text = text;
            }
            ShowAck();
            // New markers arrive from the UI thread too (test button), but recording finishes later; a
            // refresh here only happens when the count changes.
            if (status != null && status.Count != _shownCount && status.Pending == 0) Reload(null);
        }

        private void ShowAck()
        {
            string ack = _module.AckText();
            // A non-empty acknowledgement from the module always replaces the current text.
            if (ack.Length > 0) { AckText.Text = ack; return; }
            // The test button's own messages stay; anything else is cleared.
            if (!AckText.Text.StartsWith("Pressed", StringComparison.Ordinal)
                && !AckText.Text.StartsWith("Ignored", StringComparison.Ordinal)) AckText.Text = "";
        }

        private void ShowPolicy()
        {
            if (Store == null) return;
            var settings = _ctx.Settings;
            // Negative sizes count as zero. The MB figures divide byte totals by 1,048,576, so
            // 2,097,152 bytes shows as "2.0 MB".
            long bytes = _markers.Sum(m => Math.Max(0, m.Bytes));
            int unreadable = _markers.Count(m => !m.Readable);
            int pre = CueMarkerContract.PreSeconds(settings), post = CueMarkerContract.PostSeconds(settings);
            // Estimated memory for the pre-press ring is its frame capacity at the current
            // pre-seconds times the bytes per frame, converted to MB.
            double ringMb = (double)CueMarkerContract.RingCapacity(pre) * CueMarkerContract.FrameBytes / 1048576.0;
            // Per-marker recording memory is the segment capacity for pre plus post seconds, times
            // the bytes per frame.
            double recordingMb = (double)CueMarkerContract.SegmentCapacity(pre, post) * CueMarkerContract.FrameBytes / 1048576.0;
            PolicyText.Text = _markers.Length.ToString(Inv) + " marker(s), " + (bytes / 1048576.0).ToString("0.0", Inv) + " MB"
                + (unreadable > 0 ? ", " + unreadable.ToString(Inv) + " unreadable (never removed automatically)" : "")
                + ". After each new marker the oldest unpinned ones beyond the limits are removed; pinned markers, exports, ordinary captures, the journal and references are never touched. Memory while the buffer is on: about "
                + ringMb.ToString("0.0", Inv) + " MB, plus up to " + recordingMb.ToString("0.0", Inv) + " MB for each marker still recording (at most "
                + 4.ToString(Inv) + "; one marker never exceeds "
                + 10L.ToString(Inv) + " MB of frames).";
            FolderText.Text = "Folder: " + Store.Describe("cue-markers");
        }
    }
}
