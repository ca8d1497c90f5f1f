/*
 * Lets the user choose an audio output device, set a lead time in milliseconds, and view or delete
 * the measured lead for each device. Device names fill a dropdown, and the chosen name and the
 * typed lead are written back into the shared plugin settings. While the panel is loaded, a 500 ms
 * timer calls Refresh. Refresh redraws the status line, the lead box and the list of leads, but
 * only when the stored values differ from what was last shown. The _loading flag keeps the
 * dropdown from writing settings while LoadDevices fills it from code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Audio output settings tab: pick where beeps go, measure your device's
    /// lead interactively, and inspect/clean the measured leads list.
    /// </summary>
    public partial class AudioOutputPanel : UserControl
    {
        /// <summary>One row of the per-device measured lead list. Two fields, so
        /// the item template binds cleanly without converters.</summary>
        public sealed class LeadRow
        {
            /// <summary>
            /// Key keeps the raw device key from the stored CSV, which is empty for the system
            /// default, while Text holds the display label.
            /// </summary>
            public string Key { get; set; }
            public string Text { get; set; }
        }

        /// <summary>Suffix marking a remembered device that is not connected.</summary>
        private const string NotConnectedSuffix = " (not connected)";

        private readonly SyvoNorPlugin _plugin;
        private readonly BrakingModule _braking;
        private readonly DispatcherTimer _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };

        private bool _loading;
        /// <summary>
        /// NaN as the start value means the first Refresh loads the box for any real stored lead.
        /// </summary>
        private double _shownLeadMs = double.NaN;
        /// <summary>
        /// Starts null, while the CSV read in RefreshLeads is never null, so the first call always
        /// renders, even an empty list.
        /// </summary>
        private string _shownLeads;
        /// <summary>
        /// While set, this text replaces the output status line, until a device is selected or the
        /// list is reloaded.
        /// </summary>
        private string _enumerationError;

        public AudioOutputPanel(SyvoNorPlugin plugin, BrakingModule braking)
        {
            _plugin = plugin;
            _braking = braking;
            InitializeComponent();

            // The calibration wizard needs a braking module with settings; without one its section
            // is hidden.
            if (braking != null && braking.Settings != null)
                Wizard.Attach(braking);
            else
                CalibrationSection.Visibility = Visibility.Collapsed;

            // Ticks only between Panel_Loaded and Panel_Unloaded.
            _timer.Tick += (sender, args) => Refresh();
            LoadDevices();
            Refresh();
        }

        private CoachSettings Settings { get { return _plugin.Settings; } }

        /// <summary>
        /// Fill the device dropdown. Settings.OutputDeviceName is a friendly
        /// name ("CABLE Input (VB-Audio Virtual Cable)") or empty for the system
        /// default.
        /// </summary>
        private void LoadDevices()
        {
            // Set while the items are cleared, added and selected, so DeviceCombo_SelectionChanged
            // ignores these changes; finally resets it even if something throws.
            _loading = true;
            try
            {
                CoachSettings settings = Settings;
                DeviceCombo.Items.Clear();
                DeviceCombo.Items.Add("(System default)");

                // Index 0 is the system default; if no enumerated name matches the setting
                // case-insensitively, the index stays 0, and if several match, the last one wins.
                int select = 0;
                _enumerationError = null;
                try
                {
                    foreach (string name in AudioDevices.RenderDeviceNames())
                    {
                        DeviceCombo.Items.Add(name);
                        if (string.Equals(name, settings.OutputDeviceName,
                                StringComparison.OrdinalIgnoreCase))
                            select = DeviceCombo.Items.Count - 1;
                    }
                }
                catch (Exception ex)
                {
                    _enumerationError = "Could not enumerate audio devices: " + ex.Message;
                }

                // A chosen device that is not currently enumerated stays visible as
                // "(not connected)" so opening the tab never silently rewrites the
                // setting.
                if (select == 0 && !string.IsNullOrWhiteSpace(settings.OutputDeviceName))
                {
                    // Example: a stored name "Speakers" that is not enumerated becomes the item
                    // "Speakers (not connected)" and is selected.
                    DeviceCombo.Items.Add(
                        settings.OutputDeviceName + NotConnectedSuffix);
                    select = DeviceCombo.Items.Count - 1;
                }

                DeviceCombo.SelectedIndex = select;
            }
            finally
            {
                _loading = false;
            }
        }

        private void Refresh()
        {
            // An enumeration error takes precedence over the plugin's audio status.
            AudioStatusText.Text = _enumerationError ?? "Output: " + _plugin.AudioStatus;

            // Load the stored lead into the box whenever it changes under us
            // (the wizard's apply step); never fight typing mid-edit.
            double leadMs = Settings.AudioLeadMs;
            // The box is rewritten only when the stored lead differs from the last value shown, so
            // the timer does not overwrite text the user is typing.
            if (!leadMs.Equals(_shownLeadMs))
            {
                _shownLeadMs = leadMs;
                // The format rounds to whole milliseconds, so 42.6 shows as "43".
                LeadTextBox.Text = leadMs.ToString("0",
                    CultureInfo.InvariantCulture);
            }

            RefreshLeads();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadDevices();
            Refresh();
        }

        private void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || DeviceCombo.SelectedIndex < 0) return;

            string selected = DeviceCombo.SelectedItem as string ?? "";
            if (selected.EndsWith(NotConnectedSuffix, StringComparison.Ordinal))
                return;   // cannot open a missing device; keep the selection

            // The default entry is stored as an empty string, which LoadDevices maps back to index
            // 0.
            Settings.OutputDeviceName =
                selected == "(System default)" ? "" : selected;
            _plugin.ApplyAudioSettings();
            _enumerationError = null;
            Refresh();
        }

        private void ApplyLeadButton_Click(object sender, RoutedEventArgs e)
        {
            double ms;
            // Parsing uses the invariant culture, so "12.5" parses and "12,5" fails; the range is
            // 0 to 1000 inclusive.
            if (!double.TryParse(LeadTextBox.Text, System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture, out ms)
                || double.IsNaN(ms) || double.IsInfinity(ms)
                || ms < 0.0 || ms > 1000.0)
            {
                LeadValidationText.Text = "Enter a value between 0 and 1000 ms.";
                LeadValidationText.Visibility = Visibility.Visible;
                LeadTextBox.Focus();
                return;
            }

            LeadValidationText.Visibility = Visibility.Collapsed;
            Settings.AudioLeadMs = ms;
            // Recording the value as shown keeps the next Refresh from replacing the typed text,
            // such as "12.5", with the rounded "13".
            _shownLeadMs = ms;
            _plugin.SaveSettings();
            Refresh();
        }

        /// <summary>Plays a test beep on the chosen output.</summary>
        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            _plugin.TestBeep();
        }

        /// <summary>Re-render the per-device leads list when the stored value
        /// changed.</summary>
        private void RefreshLeads()
        {
            // The lead list is only rendered when a braking module exists.
            if (_braking == null) return;

            string csv = Settings.DeviceLeadsCsv ?? "";
            // The raw CSV text is compared, so the rows are rebuilt only when the stored string
            // changes.
            if (csv == _shownLeads) return;
            _shownLeads = csv;

            var rows = new List<LeadRow>();
            foreach (KeyValuePair<string, double> entry in LeadCalibrator.ParseDeviceLeads(csv))
            {
                string key = entry.Key.Length == 0 ? "(System default)" : entry.Key;
                rows.Add(new LeadRow
                {
                    Key = entry.Key,
                    Text = key + ": " + entry.Value.ToString("0",
                        CultureInfo.InvariantCulture) + " ms"
                });
            }

            LeadList.ItemsSource = rows;
            NoLeadsText.Visibility = rows.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RemoveLead_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The key comes from the button's Tag; an empty key (the system default) is valid, but
            // a missing or non-string Tag is ignored.
            string key = button == null ? null : button.Tag as string;
            if (key == null || _braking == null) return;

            _braking.RemoveDeviceLead(key);
            // Called right away instead of waiting for a tick; it redraws only if the stored CSV
            // now differs from what was shown.
            RefreshLeads();
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            // Renders at once so the first display does not wait for a timer tick.
            Refresh();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }
    }
}
