using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    public partial class CalibrationWizard : UserControl
    {
        private BrakingModule _module;
        private readonly DispatcherTimer _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        private BrakingModule.CalibrationView _savedView;
        private string _savedText = "";

        public CalibrationWizard()
        {
            InitializeComponent();
            _timer.Tick += (sender, args) => Refresh();
        }

        public void Attach(BrakingModule module)
        {
            _module = module;
            Refresh();
        }

        /// <summary>Render the current view. Once Use is clicked and the view is
        /// still the applied one, the saved-lead confirmation is shown instead
        /// and Use stays hidden.</summary>
        public void Refresh()
        {
            if (_module == null)
                return;
            BrakingModule.CalibrationView v = _module.Calibration;
            bool viaUse = ReferenceEquals(v, _savedView);
            StateText.Text = viaUse ? _savedText : v.Text;
            StartButton.IsEnabled = !v.Running;
            CancelButton.IsEnabled = v.Running;
            TapButton.IsEnabled = v.Running;
            bool showUse = v.Done && !double.IsNaN(v.SuggestedLeadMs) && !viaUse;
            UseButton.Visibility = showUse ? Visibility.Visible : Visibility.Collapsed;
            if (showUse)
            {
                UseButton.Content = "Use "
                    + v.SuggestedLeadMs.ToString("0", CultureInfo.InvariantCulture)
                    + " ms for this device";
            }
            AdviceText.Text = v.Advice ?? "";
            AdviceText.Visibility = string.IsNullOrEmpty(v.Advice)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            if (_module != null) _module.RequestCalibrationStart();
            Focus();   // route Space to the wizard before the first tap
        }

        private void Tap_Click(object sender, RoutedEventArgs e)
        {
            if (_module != null) _module.Tap();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_module != null) _module.RequestCalibrationCancel();
        }

        private void Use_Click(object sender, RoutedEventArgs e)
        {
            if (_module == null) return;
            // Capture the suggestion before applying, so the confirmation lines
            // can keep showing the value after the view below is replaced.
            BrakingModule.CalibrationView applied = _module.Calibration;
            if (!_module.ApplySuggestedLead())
                return;
            // Latch the result and hide Use.
            _savedView = applied;
            _savedText = "Lead saved for this device: "
                + _module.Settings.AudioLeadMs.ToString("0",
                    CultureInfo.InvariantCulture) + " ms";
            Refresh();
        }

        private void Wizard_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh();
            _timer.Start();
        }

        private void Wizard_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        /// <summary>Space counts as a tap while a run is in progress.</summary>
        private void Wizard_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space || _module == null || !_module.Calibration.Running)
                return;
            e.Handled = true;            // never press the focused button instead
            if (!e.IsRepeat)
                _module.Tap();           // OS key repeat must not double-tap
        }

        /// <summary>Clicking anywhere on the panel acquires keyboard focus.</summary>
        private void Wizard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
        }
    }
}
