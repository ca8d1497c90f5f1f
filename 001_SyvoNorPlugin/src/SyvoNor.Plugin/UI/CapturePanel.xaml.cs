/*
 * Code-behind for a panel that chooses the replay capture source (SimHub or UDP forwarding),
 * applies the forwarding port, and sends arm, cancel, clear-offset and discard requests to
 * ReplayCaptureModule. Each settings change is written to _ctx.Settings and saved at once. A 500
 * ms timer runs only between Loaded and Unloaded. On each tick, Refresh advances the module and
 * redraws the state, detail, capture and offset texts and the button states from the module's
 * Status. The _loading flag keeps the change handlers from writing settings back while
 * Panel_Loaded fills the controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// "Capture replay reference": arm the capture of the player's own replay, point SimHub's
    /// GT7 UDP forwarding at us, drive a valid lap at speed.
    /// </summary>
    public partial class CapturePanel : UserControl
    {
        private readonly ReplayCaptureModule _module;
        private readonly PluginContext _ctx;
        /// <summary>
        /// The timer is started in Panel_Loaded and stopped in Panel_Unloaded, so the module is
        /// ticked from the panel only while it is shown.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// True while Panel_Loaded copies saved values into the controls; the change handlers
        /// return early, so filling the controls neither changes nor saves settings.
        /// </summary>
        private bool _loading;

        public CapturePanel(ReplayCaptureModule module, PluginContext ctx)
        {
            _module = module;
            _ctx = ctx;
            InitializeComponent();
            // The handler is attached once here rather than in Panel_Loaded, so repeated Loaded
            // events do not add extra refresh handlers.
            _timer.Tick += (s, e) => Refresh();
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            _loading = true;
            // Combo index 1 means UdpForward and index 0 means SimHub;
            // SourceCombo_SelectionChanged and UpdateForwardHelp use the same mapping.
            SourceCombo.SelectedIndex = _ctx.Settings.ReplayCaptureSource == ReplayCaptureSource.UdpForward ? 1 : 0;
            PortBox.Text = _ctx.Settings.UdpForwardPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            OwnLapCheck.IsChecked = _module.OwnLapChecked;
            _loading = false;
            // This must come after the combo is set, because UpdateForwardHelp reads
            // SourceCombo.SelectedIndex.
            UpdateForwardHelp();
            Refresh();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        private void SourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            _ctx.Settings.ReplayCaptureSource = SourceCombo.SelectedIndex == 1
                ? ReplayCaptureSource.UdpForward : ReplayCaptureSource.SimHub;
            _ctx.SaveSettings();
            UpdateForwardHelp();
        }

        private void ApplyPortButton_Click(object sender, RoutedEventArgs e)
        {
            int port;
            // The port is parsed with the invariant culture and Integer style, so surrounding
            // spaces and a sign are accepted: "33745" parses, but "33745.0" fails.
            if (!int.TryParse(PortBox.Text.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out port))
            {
                ShowPortError("Type a whole number, for example 33745.");
                return;
            }
            string rejection;
            // ReplayCaptureAnalyzer decides which ports are allowed, and its rejection text is
            // shown unchanged; a rejected entry leaves the previously applied port in place.
            if (!ReplayCaptureAnalyzer.IsAllowedForwardPort(port, out rejection))
            {
                ShowPortError(rejection);
                return;
            }
            // After a valid port, any earlier error message is hidden before the port is stored.
            PortValidationText.Visibility = Visibility.Collapsed;
            _ctx.Settings.UdpForwardPort = port;
            _ctx.SaveSettings();
            UpdateForwardHelp();
        }

        /// <summary>The help text shows the currently applied port rather than the entry box.</summary>
        private void UpdateForwardHelp()
        {
            bool forwarding = SourceCombo.SelectedIndex == 1;
            ForwardPanel.Visibility = forwarding ? Visibility.Visible : Visibility.Collapsed;
            string applied = "127.0.0.1:" + _ctx.Settings.UdpForwardPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ForwardHelpText.Text = forwarding
                ? "In SimHub's Gran Turismo 7 game settings, enable UDP forwarding and forward to " + applied
                    + ". SimHub keeps port 33740. The plugin listens on 127.0.0.1 only, and only while a capture is armed."
                : "The plugin records the replay frames SimHub passes to it. If the state turns to Unavailable, choose UDP forwarding.";
        }

        private void ShowPortError(string text)
        {
            PortValidationText.Text = text;
            PortValidationText.Visibility = Visibility.Visible;
        }

        private void OwnLapCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            _module.OwnLapChecked = OwnLapCheck.IsChecked == true;
        }

        private void ArmButton_Click(object sender, RoutedEventArgs e)
        {
            // Arming passes the checkbox state directly instead of relying on the module's
            // OwnLapChecked.
            _module.RequestArm(OwnLapCheck.IsChecked == true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _module.RequestCancel();
        }

        private void ClearOffsetButton_Click(object sender, RoutedEventArgs e)
        {
            _module.RequestClearOffset();
        }

        private void DiscardButton_Click(object sender, RoutedEventArgs e)
        {
            // Status is read once, so the track and car come from the same snapshot.
            var status = _module.Status;
            TrackKey track = status.CapturedTrack;
            CarIdentity car = status.CapturedCar;
            // Both values and CanDiscard are checked again here, because the button state can be
            // up to one timer tick old.
            if (track == null || car == null) return;
            if (!_module.CanDiscard) return;
            // No is the default result, so pressing Enter in the dialog does not delete the
            // reference.
            var answer = MessageBox.Show(
                "Delete the captured reference for " + car.Name + " at " + track.DisplayName
                + "? This cannot be undone.",
                "SyvoNor", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            // The button is disabled at once after a successful delete; the next Refresh
            // recomputes it from Status.
            if (_module.Discard(track, car)) DiscardButton.IsEnabled = false;
        }

        private void Refresh()
        {
            // The module is ticked before Status is read, so the text shows the state after this
            // tick.
            _module.TickFromPanel();
            var status = _module.Status;
            StateText.Text = StateLabel(status.State);
            MessageText.Text = status.Message;

            string detail = "Source: " + (status.Source == "UdpForward" ? "UDP forwarding" : "SimHub")
                + "    Replay frames seen: " + (status.ReplayFramesSeen ? "yes" : "no")
                + "    Frames recorded: " + status.FramesRecorded.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var listener = _module.Listener;
            // Listener figures are appended only while a listener exists and is running.
            if (listener != null && listener.IsRunning)
            {
                detail += "    Listening on 127.0.0.1:" + listener.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ", packets " + listener.Datagrams.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ", undecodable " + listener.DecodeFailures.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            DetailText.Text = detail;

            CaptureText.Text = string.IsNullOrEmpty(status.CaptureText)
                ? "No replay captured yet." : status.CaptureText;
            DiscardButton.IsEnabled = status.CapturedTrack != null && status.CapturedCar != null && _module.CanDiscard;

            OffsetText.Text = string.IsNullOrEmpty(status.OffsetText)
                ? "Replay offset: shown after your first lap with this car."
                : "Replay offset for " + status.OffsetText;

            // These five states count as an ongoing capture, which disables Arm and enables
            // Cancel; Completed, Rejected, Unavailable and any other state allow arming again.
            bool capturing = status.State == "Armed" || status.State == "WaitingForReplay"
                || status.State == "WaitingForLine" || status.State == "Recording" || status.State == "Validating";
            ArmButton.IsEnabled = !capturing;
            CancelButton.IsEnabled = capturing;
        }

        private static string StateLabel(string state)
        {
            switch (state)
            {
                case "Armed": return "●  Armed";
                case "WaitingForReplay": return "●  Waiting for the replay";
                case "WaitingForLine": return "●  Waiting for the start line";
                case "Recording": return "●  Recording";
                case "Validating": return "●  Checking the lap";
                case "Completed": return "✓  Completed";
                case "Rejected": return "✕  Rejected";
                case "Unavailable": return "✕  Unavailable";
                // Any state not listed, including null, is shown as Idle.
                default: return "○  Idle";
            }
        }
    }
}
