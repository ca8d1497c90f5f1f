/*
 * Runs a WPF tab that shows the current track, car and reference laps from the module's status
 * board, and lets the user pick the reference mode, pick a track, delete references, set or clear
 * a target lap and update the data pack. A 500 ms DispatcherTimer, started on load, calls Refresh.
 * Refresh reads IdentityStatus, CarLiveStatus, ReferenceStatus and ReferenceReadinessStatus
 * snapshots and rewrites the texts, visibilities and enabled states from them. Reference changes
 * are validated on the UI thread and then handed to the engine through Engine.Post, and the next
 * tick shows their effect. The reference-pick setting is saved directly. The pack update runs on a
 * worker task with a 120-second cancellation, which unloading also triggers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Plugin "References" tab: the user-visible side of personal reference management — which
    /// track and car they are driving, where each starting point comes from and how old it is,
    /// how to delete it, how to set a target time, and the data-pack update.
    /// </summary>
    public partial class ReferencesPanel : UserControl
    {
        /// <summary>
        /// Minutes are optional and take one or two digits plus a colon, seconds take one or two
        /// digits, and an optional fraction takes one to three digits. Surrounding whitespace is
        /// allowed. For example, "1:08.412" gives the groups 1, 08 and 412, and "68.4" gives no
        /// minutes, 68 and 4.
        /// </summary>
        static readonly Regex LapTimePattern = new Regex(
            @"^\s*(?:([0-9]{1,2}):)?([0-9]{1,2})(?:\.([0-9]{1,3}))?\s*$",
            RegexOptions.CultureInvariant);

        readonly ReferencesModule _module;
        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so Refresh can touch controls directly.
        /// </summary>
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// This flag is set while Panel_Loaded restores the stored pick, so that restoring the
        /// selection does not write the setting back through PickCombo_SelectionChanged.
        /// </summary>
        bool _loadingPick;
        /// <summary>
        /// This flag is true while an update runs. It blocks a second click, and Refresh copies its
        /// inverse into UpdateButton.IsEnabled so ticks do not re-enable the button mid-update.
        /// </summary>
        bool _updating;
        /// <summary>
        /// Holds the running update's token source so Panel_Unloaded can cancel it.
        /// </summary>
        CancellationTokenSource _updateCancel;

        public ReferencesPanel(ReferencesModule module)
        {
            _module = module;
            InitializeComponent();
            SharingHost.Content = new ReferenceSharingSection(module);
            _timer.Tick += delegate { Refresh(); };
            // Tracks are sorted by name, ignoring case. Each item keeps the track id in Tag and
            // the name in Content, and PickTrackButton_Click reads both back.
            foreach (var t in module.Pack.Tracks.All.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList())
                TrackCombo.Items.Add(new ComboBoxItem { Content = t.Name, Tag = t.TrackId });
        }

        void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            _loadingPick = true;
            // The enum is compared by its name against the item Tag strings. If no tag matches,
            // the selection is left as it was.
            string stored = _module.Context.Settings.ReferencePick.ToString();
            foreach (ComboBoxItem item in PickCombo.Items)
                if ((string)item.Tag == stored) PickCombo.SelectedItem = item;
            _loadingPick = false;
            Refresh();
            _timer.Start();
        }

        void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // The field is read once so the null check and Cancel act on the same instance.
            var cancel = _updateCancel;
            if (cancel != null) cancel.Cancel();
        }

        // ---- live state ----

        CoachEngine Engine { get { return _module.Context.Engine; } }
        /// <summary>
        /// Every action handler checks this before posting, and the delete and target buttons are
        /// enabled only when it holds.
        /// </summary>
        bool V2Ready { get { return Engine != null && Engine.Services != null && _module.Manager != null; } }

        void Refresh()
        {
            var board = _module.Board;
            var identity = board == null ? null : board.Get<IdentityStatus>();
            var car = board == null ? null : board.Get<CarLiveStatus>();
            var reference = board == null ? null : board.Get<ReferenceStatus>();

            // When the pipeline is not ready, that message takes precedence over any identity
            // shown on the board.
            if (!V2Ready)
                TrackText.Text = "Track: references need the v2 pipeline (setting EnableV2Pipeline).";
            else if (identity == null || identity.TrackKey == "unknown")
                TrackText.Text = "Track: not identified yet. Drive a lap from the start line.";
            else
                TrackText.Text = "Track: " + identity.TrackName + "  (" + identity.TrackKey + ", " + identity.MatchQuality + ")";

            // The numeric car code is appended only when it is positive.
            CarText.Text = "Car: " + (car == null
                ? "unknown"
                : car.CarName + (car.CarCode > 0 ? "  (#" + car.CarCode.ToString(CultureInfo.InvariantCulture) + ")" : ""));
            var readiness = board == null ? null : board.Get<ReferenceReadinessStatus>();
            if (readiness != null) CarText.Text += " · " + readiness.Reason;

            // The manual track-pick row and its hint appear only when the track was identified by
            // fingerprint.
            bool fingerprintTrack = V2Ready && identity != null && identity.IsFingerprint;
            PickTrackRow.Visibility = fingerprintTrack ? Visibility.Visible : Visibility.Collapsed;
            PickTrackHint.Visibility = PickTrackRow.Visibility;

            // A missing status passes -1, which Lap renders as "-".
            OwnBestTime.Text = Lap(reference == null ? -1 : reference.OwnBestLapMs);
            CompositeTime.Text = Lap(reference == null ? -1 : reference.CompositeLapMs);
            CapturedTime.Text = Lap(reference == null ? -1 : reference.CapturedLapMs);
            OwnBestSource.Text = reference == null ? "" : reference.OwnBestSource ?? "";
            CompositeSource.Text = reference == null ? "" : reference.CompositeSource ?? "";
            CapturedSource.Text = reference == null ? "" : reference.CapturedSource ?? "";
            // Each delete button is enabled only when its kind holds a positive lap time.
            DeleteOwnBest.IsEnabled = V2Ready && reference != null && reference.OwnBestLapMs > 0;
            DeleteComposite.IsEnabled = V2Ready && reference != null && reference.CompositeLapMs > 0;
            DeleteCaptured.IsEnabled = V2Ready && reference != null && reference.CapturedLapMs > 0;

            // Both a missing status and ActiveKind "None" produce the first-lap message.
            ActiveText.Text = reference == null || reference.ActiveKind == "None"
                ? "No reference yet: your first clean lap becomes one."
                : "Cues follow: " + reference.ActiveKind + (reference.ActiveLapText.Length > 0 ? " " + reference.ActiveLapText : "")
                  + (reference.Source.Length > 0 ? "  (" + reference.Source + ")" : "");
            CapturedNote.Text = reference == null ? "" : reference.CapturedNote ?? "";
            CapturedNote.Visibility = CapturedNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            StaleNote.Visibility = reference != null && reference.IsStale ? Visibility.Visible : Visibility.Collapsed;
            SuppressedNote.Visibility = reference != null && reference.StoredSuppressed ? Visibility.Visible : Visibility.Collapsed;

            bool hasKey = V2Ready && identity != null && identity.TrackKey != "unknown";
            ApplyTargetButton.IsEnabled = hasKey;
            ClearTargetButton.IsEnabled = hasKey && reference != null && reference.HasTarget;
            // The stored target is prefilled only when the box is empty and not focused, so a tick
            // does not overwrite what the user is typing.
            if (reference != null && reference.HasTarget && !TargetBox.IsKeyboardFocusWithin && TargetBox.Text.Length == 0)
                TargetBox.Text = Lap(reference.TargetLapMs);

            GapText.Text = GapLine(reference);
            // When the status has no era, the pack's current era is shown instead.
            EraText.Text = "Physics era: " + (reference == null || reference.PhysicsEra.Length == 0 ? _module.Pack.Eras.Current : reference.PhysicsEra)
                + (reference != null && reference.ActiveEra.Length > 0 ? "   reference recorded in " + reference.ActiveEra : "");
            // The status's own pack text wins. Otherwise the panel shows the version and folder,
            // or "none" when the version is empty.
            PackText.Text = "Data pack: " + ((reference == null ? null : reference.DataPackText) ?? (_module.Pack.PackVersion.Length == 0
                ? "none" : _module.Pack.PackVersion + " (" + _module.Pack.SourceFolder + ")"));
            UpdateButton.IsEnabled = !_updating;
        }

        static string GapLine(ReferenceStatus st)
        {
            // No text is shown until a last lap with a positive time exists.
            if (st == null || st.LastLapMs <= 0) return "";
            string text = "Last lap " + Lap(st.LastLapMs) + (st.LastLapClean ? "" : " (not clean)");
            // NaN marks a gap that is not available. For example, GapToTargetMs 412 gives "+0.41
            // s".
            if (st.HasTarget && !double.IsNaN(st.GapToTargetMs))
                text += "   vs target " + Signed(st.GapToTargetMs / 1000.0) + " s (" + Signed(st.GapToTargetPct) + " %)";
            if (!double.IsNaN(st.GapToReferenceMs))
                text += "   vs reference " + Signed(st.GapToReferenceMs / 1000.0) + " s";
            return text;
        }

        static string Signed(double v)
        {
            // Zero and positive values get a "+". For example, 0.412 gives "+0.41" and -1.2 gives
            // "-1.20".
            return (v >= 0 ? "+" : "") + v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        static string Lap(int ms)
        {
            // For example, 68412 gives 1 minute, 8 seconds and 412 ms, which is "1:08.412". Zero
            // or a negative value gives "-".
            if (ms <= 0) return "-";
            return (ms / 60000).ToString(CultureInfo.InvariantCulture) + ":" + (ms % 60000 / 1000).ToString("00", CultureInfo.InvariantCulture)
                   + "." + (ms % 1000).ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>Parses m:ss.fff (also ss.fff and m:ss); rejects anything else.</summary>
        internal static bool TryParseLapTime(string text, out int ms)
        {
            ms = 0;
            var m = LapTimePattern.Match(text ?? "");
            if (!m.Success) return false;
            // Without a minutes group the seconds may exceed 59, so "68.4" parses as 68400 ms.
            int min = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            int sec = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // When minutes are given, the seconds must be 0 to 59. This also keeps the largest
            // value, 99:59.999, well inside int range.
            if (m.Groups[1].Success && sec > 59) return false;
            // The fraction is padded on the right, so ".4" becomes 400 ms and ".41" becomes 410
            // ms.
            int frac = m.Groups[3].Success ? int.Parse(m.Groups[3].Value.PadRight(3, '0'), CultureInfo.InvariantCulture) : 0;
            ms = min * 60000 + sec * 1000 + frac;
            // A zero time such as "0:00" matches the pattern but is still rejected.
            return ms > 0;
        }

        // ---- actions (posted so the engine thread owns the mutation) ----

        void PickCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingPick) return;
            var item = PickCombo.SelectedItem as ComboBoxItem;
            ReferencePick choice;
            // The item's Tag must be a ReferencePick name. Anything else is ignored.
            if (item == null || !Enum.TryParse((string)item.Tag, out choice)) return;
            var context = _module.Context;
            // The settings are not saved again when the pick is unchanged.
            if (context.Settings.ReferencePick == choice) return;
            context.Settings.ReferencePick = choice;
            context.SaveSettings();
        }

        void PickTrackButton_Click(object sender, RoutedEventArgs e)
        {
            var item = TrackCombo.SelectedItem as ComboBoxItem;
            if (item == null || !V2Ready) return;
            // The key is built from the stored id and display name, and a key that resolves as
            // unknown is not posted.
            var key = TrackKey.FromTrackId((string)item.Tag, (string)item.Content);
            if (key.IsUnknown) return;
            var manager = _module.Manager;
            // The manager is read on the UI thread and captured, so the engine-thread delegate
            // uses the instance seen at click time.
            Engine.Post(delegate { manager.UserPickTrack(key); });
        }

        void Delete_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            ReferenceKind kind;
            if (button == null || !V2Ready || !Enum.TryParse((string)button.Tag, out kind)) return;
            // The OwnBest wording warns that the composite built from it goes too. Other kinds are
            // named by their lowercased enum name.
            string what = (kind == ReferenceKind.OwnBest ? "your own best (and the composite built from it)" : "the " + kind.ToString().ToLowerInvariant() + " reference");
            // No is the default button, and any answer other than Yes cancels the delete.
            if (MessageBox.Show("Delete " + what + " for this track and car? This cannot be undone.",
                    "SyvoNor", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                != MessageBoxResult.Yes) return;
            var manager = _module.Manager;
            Engine.Post(delegate { manager.DeleteReference(kind); });
        }

        void ApplyTargetButton_Click(object sender, RoutedEventArgs e)
        {
            int ms;
            // A failed parse shows the format hint and posts nothing. A successful parse hides the
            // hint even when the pipeline is not ready.
            if (!TryParseLapTime(TargetBox.Text, out ms))
            {
                TargetValidation.Text = "Type the time as m:ss.fff, for example 1:08.412.";
                TargetValidation.Visibility = Visibility.Visible;
                return;
            }
            TargetValidation.Visibility = Visibility.Collapsed;
            // A valid time is dropped without posting when the pipeline is not ready.
            if (!V2Ready) return;
            var manager = _module.Manager;
            Engine.Post(delegate { manager.SetTargetLapMs(ms); });
        }

        void ClearTargetButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box lets Refresh prefill it again once a new target exists. The value
            // -1 is what is sent to clear the target.
            TargetBox.Text = "";
            if (!V2Ready) return;
            var manager = _module.Manager;
            Engine.Post(delegate { manager.SetTargetLapMs(-1); });
        }

        async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            _updating = true;
            UpdateButton.IsEnabled = false;
            UpdateText.Text = "Checking the SyvoNor releases page.";
            var context = _module.Context;
            // The URL and the loaded pack version are read on the UI thread before the work moves
            // to the worker task.
            string url = context.Settings.DataPackUpdateUrl;
            string loaded = _module.Pack.PackVersion;
            // The update gets a 120-second limit, and Panel_Unloaded may cancel it sooner.
            _updateCancel = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var token = _updateCancel.Token;
            try
            {
                var updater = new DataPackUpdater(context.DataRoot, context.Log);
                // Task.Run keeps the check off the UI thread. The await resumes on the UI thread,
                // so the returned message can be assigned directly.
                UpdateText.Text = await Task.Run(() => updater.CheckAndInstallAsync(url, loaded, token));
            }
            catch (Exception ex)
            {
                // Any exception the check throws is shown as text instead of reaching the caller
                // of this async void handler.
                UpdateText.Text = "Update failed: " + ex.Message;
            }
            finally
            {
                // The finally block re-enables updating whether the check succeeded, failed or was
                // cancelled.
                _updating = false;
                UpdateButton.IsEnabled = true;
            }
        }
    }
}
