using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Braking-point coach status tab: what the target is doing right now
    /// (turn, distance to target, shift) and how the last lap went. The coach
    /// switches are mirrored here as checkboxes too, so they can be switched
    /// without the settings file. Everything is read-only state plus those
    /// switches -- the plugin logic does the judging.
    /// </summary>
    public partial class BrakingPanel : UserControl
    {
        private readonly BrakingModule _module;
        private readonly DispatcherTimer _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        private bool _loading;

        public BrakingPanel(BrakingModule module)
        {
            _module = module;
            InitializeComponent();
            _timer.Tick += (sender, args) => Refresh();
            LoadOptions();
        }

        /// <summary>Fill the switches from the live settings object. Guarded so
        /// the initial fill does not echo back into it.</summary>
        private void LoadOptions()
        {
            _loading = true;
            CoachSettings settings = _module.Settings;
            ShiftCheck.IsChecked = settings.ApproachShiftEnabled;
            ProgressiveCheck.IsChecked = settings.ProgressiveTargetEnabled;
            FilterCheck.IsChecked = settings.BrakeSignificanceFilterEnabled;
            LongOnlyCheck.IsChecked = settings.LongOnlyEnabled;
            GradesCheck.IsChecked = settings.SpeakBrakeGrades;
            _loading = false;
        }

        /// <summary>A mirrored switch was clicked: write it back, save, and
        /// request a cue rebuild.</summary>
        private void Option_Click(object sender, RoutedEventArgs e)
        {
            if (_loading)
                return;

            CoachSettings settings = _module.Settings;
            settings.ApproachShiftEnabled = ShiftCheck.IsChecked == true;
            settings.ProgressiveTargetEnabled = ProgressiveCheck.IsChecked == true;
            settings.BrakeSignificanceFilterEnabled = FilterCheck.IsChecked == true;
            settings.LongOnlyEnabled = LongOnlyCheck.IsChecked == true;
            settings.SpeakBrakeGrades = GradesCheck.IsChecked == true;
            _module.SaveSettings();
            _module.RequestCueRebuild();
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        /// <summary>
        /// NaN / unknown fields render as "-". No field here ever guesses a
        /// number.
        /// </summary>
        private void Refresh()
        {
            BrakingLiveStatus live = _module.Live;
            BrakingStatus lap = _module.LapStatus;

            if (live == null)
            {
                NextText.Text = "-";
                ShiftText.Text = "-";
                OffsetText.Text = "-";
                GradeText.Text = "-";
            }
            else
            {
                NextText.Text = double.IsNaN(live.DistanceToTargetM)
                    ? "-"
                    : string.Format(CultureInfo.InvariantCulture, "{0:0} m, {1}{2}",
                        live.DistanceToTargetM, live.Mode,
                        live.CornerId >= 1
                            ? ", turn " + live.CornerId.ToString(CultureInfo.InvariantCulture)
                            : "");
                ShiftText.Text = double.IsNaN(live.ShiftM)
                    ? "none"
                    : string.Format(CultureInfo.InvariantCulture,
                        "{0:+0.0;-0.0;0.0} m (+ = earlier)", live.ShiftM);
                OffsetText.Text = string.Format(CultureInfo.InvariantCulture,
                    "{0:+0.0;-0.0;0.0} m (+ = later than own best)",
                    live.ProgressiveOffsetM);
                GradeText.Text = live.LastGrade == "None"
                    ? "-"
                    : live.LastGrade + (double.IsNaN(live.LastErrorM)
                        ? ""
                        : string.Format(CultureInfo.InvariantCulture,
                            " ({0:+0.0;-0.0;0.0} m, + = early)", live.LastErrorM));
            }

            LapText.Text = lap == null || double.IsNaN(lap.LapGoodPct)
                ? "-"
                : string.Format(CultureInfo.InvariantCulture,
                    "{0:0} % good ({1} of {2}), {3}",
                    lap.LapGoodPct, lap.GoodZones, lap.GradedZones, lap.TargetText);

            ModelText.Text = lap == null ? "per-zone" : lap.ModelText;
        }
    }
}
