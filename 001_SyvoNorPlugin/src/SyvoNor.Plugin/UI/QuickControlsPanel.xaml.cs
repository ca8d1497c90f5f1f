/*
 * Keeps a panel of switches, sliders and a combo in step with the shared QuickControls state and
 * pushes the user's changes back into it. Sync reads a snapshot, skips redrawing when it equals
 * the last one shown, and otherwise rewrites every control under the _loading guard. Each change
 * handler calls a QuickControls setter, asks the module to save when that setter returns true,
 * then calls Sync so the controls show the accepted values. A 500 ms timer repeats Sync while the
 * panel is loaded, so changes made elsewhere also appear.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// The quick-controls block: driver-side switches and sliders that take effect immediately
    /// through QuickControls and are saved by the module.
    /// </summary>
    public partial class QuickControlsPanel : UserControl
    {
        private readonly QuickControlsModule _module;
        private readonly QuickControls _quick;
        private readonly DispatcherTimer _timer;

        /// <summary>
        /// Last snapshot drawn; Sync compares against it to avoid rewriting unchanged controls.
        /// </summary>
        private QuickControlState _shown;
        // Guards the sliders' and combo's setters against writing back what is being displayed.
        private bool _loading = true;

        public QuickControlsPanel(QuickControlsModule module)
        {
            _module = module;
            _quick = module.Quick;
            InitializeComponent();

            // The timer is started only in Panel_Loaded; this constructor Sync fills the controls
            // before the panel is shown.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500)};
            _timer.Tick += delegate { Sync();};
            Sync();
        }

        private void Sync()
        {
            var s = _quick.Snapshot();
            if (s.Equals(_shown)) return;

            _loading = true;
            try
            {
                BrakeMuteCheck.IsChecked = s.BrakeCuesMuted;
                BrakeStatusText.Text = "Brake cues: " + s.BrakeCueStatus;
                CoachMuteCheck.IsEnabled = s.CoachingAvailable;
                CoachMuteCheck.IsChecked = s.CoachingMuted;
                CoachStatusText.Text = "Coaching: " + s.CoachingStatus;
                AmountCombo.SelectedIndex = FeedbackAmounts.IndexOf(s.CoachingAmount);
                AmountHelpText.Text = QuickControlState.CoachingAmountHelp(s.CoachingAmount);
                RateSlider.Value = s.SpeakingRate;
                RateLabel.Text = QuickControlState.SpeakingRateLabel(s.SpeakingRate);
                CueVolumeSlider.Value = s.CueVolumePct;
                CueVolumeLabel.Text = Pct(s.CueVolumePct);
                VoiceVolumeSlider.Value = s.VoiceVolumePct;
                VoiceVolumeLabel.Text = Pct(s.VoiceVolumePct);
                // Recorded only after every control is written, so an exception leaves the old
                // snapshot and the next Sync retries.
                _shown = s;
            }
            finally
            {
                _loading = false;
            }
        }

        private static string Pct(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture) + " %";
        }

        private void BrakeMuteCheck_Click(object sender, RoutedEventArgs e)
        {
            // Click comes from the user only, so no _loading check is needed here, unlike the
            // value-changed handlers.
            _quick.SetBrakeCuesMuted(BrakeMuteCheck.IsChecked == true);
            Sync();
        }

        private void CoachMuteCheck_Click(object sender, RoutedEventArgs e)
        {
            _quick.SetCoachingMuted(CoachMuteCheck.IsChecked == true);
            Sync();
        }

        private void AmountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index means no item is selected, so there is no amount to pass to At.
            if (_loading || AmountCombo.SelectedIndex < 0) return;
            if (_quick.SetCoachingAmount(FeedbackAmounts.At(AmountCombo.SelectedIndex)))
                _module.SaveNow(false);
            Sync();
        }

        private void RateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loading) return;
            // Math.Round uses banker's rounding by default: 2.6 becomes 3, and 2.5 becomes 2.
            if (_quick.SetSpeakingRate((int)Math.Round(e.NewValue))) _module.SaveNow(false);
            Sync();
        }

        private void CueVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loading) return;
            if (_quick.SetCueVolumePct((int)Math.Round(e.NewValue))) _module.SaveNow(true);
            Sync();
        }

        private void VoiceVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loading) return;
            if (_quick.SetVoiceVolumePct((int)Math.Round(e.NewValue))) _module.SaveNow(true);
            Sync();
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            Sync();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stopping here keeps the timer from polling for a panel that has left the visual
            // tree; Panel_Loaded restarts it.
            _timer.Stop();
        }
    }
}
