/*
 * WPF code-behind for the adaptive braking panel, which shows the module's status and edits its
 * settings. The constructor seeds the controls from settings while _loading stops the change
 * handlers from writing back. Mode and tag edits update settings and call SettingsChanged. A 500
 * ms dispatcher timer runs only between Loaded and Unloaded and calls Refresh. Refresh redraws
 * only when Status returns a different object or _rendered was cleared. BuildTable lays the corner
 * units out in fixed-width columns, followed by each unit's explanation.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Adaptive braking panel. Refreshes every half second while shown and redraws only when the
    /// module reports a new status.
    /// </summary>
    public partial class AdaptiveBrakingPanel : System.Windows.Controls.UserControl
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly PluginContext _ctx;
        private readonly AdaptiveBrakingModule _module;
        private readonly DispatcherTimer _timer;
        private AdaptiveBrakingStatus _shown;
        private bool _rendered;
        private bool _loading;

        public AdaptiveBrakingPanel(PluginContext ctx, AdaptiveBrakingModule module)
        {
            _ctx = ctx;
            _module = module;
            InitializeComponent();

            _loading = true;
            // The stored mode is clamped into the Off to Adapt range. The selected index is the
            // enum's integer value, so the combo items must follow the enum order.
            ModeCombo.SelectedIndex = Math.Max((int)AdaptiveBrakingMode.Off, Math.Min((int)AdaptiveBrakingMode.Adapt, (int)ctx.Settings.AdaptiveBrakingMode));
            TagBox.Text = ctx.Settings.AdaptiveContextTag ?? "";
            _loading = false;
            // Without an analyzer, revert and reset are disabled.
            RevertButton.IsEnabled = ResetButton.IsEnabled = module.Analyzer != null;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (s, args) => Refresh();
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing the cache makes a panel shown again redraw at once, even if the status
            // object is unchanged.
            _shown = null;
            _rendered = false;
            Refresh();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e) => _timer.Stop();

        private void ModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || ModeCombo.SelectedIndex < 0) return;
            _ctx.Settings.AdaptiveBrakingMode = (AdaptiveBrakingMode)ModeCombo.SelectedIndex;
            _module.SettingsChanged();
            // Without this flag, a Status call that returned the same object would leave the old
            // text until a new status appeared; now the next tick, within 500 ms, redraws.
            _rendered = false;   // off hides the summary immediately
        }

        private void TagBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var tag = (TagBox.Text ?? "").Trim();
            // The text is trimmed, and a null setting compares as empty, so an unchanged tag never
            // calls SettingsChanged.
            if (_loading || tag == (_ctx.Settings.AdaptiveContextTag ?? "")) return;
            _ctx.Settings.AdaptiveContextTag = tag;
            _module.SettingsChanged();
        }

        private void RevertButton_Click(object sender, RoutedEventArgs e)
        {
            _module.RequestRevert();
            ActionText.Text = "Back to the targets before the last learned change.";
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            _module.RequestReset();
            ActionText.Text = "Learned adjustments of this track and car reset. Reference laps and corner bests are untouched.";
        }

        private void Refresh()
        {
            var status = _module.Status();
            // Change is detected by reference, so a new status only appears if the module returns
            // a new object.
            if (_rendered && ReferenceEquals(status, _shown)) return;
            _rendered = true;
            _shown = status;
            // A missing analyzer is checked before a null status, so its message wins.
            if (_module.Analyzer == null)
            {
                SummaryText.Text = "Adaptive braking needs the v2 pipeline (EnableV2Pipeline).";
                ContextText.Text = TableText.Text = DecisionText.Text = AssumptionsText.Text = "";
                return;
            }
            if (status == null)
            {
                SummaryText.Text = _ctx.Settings.AdaptiveBrakingMode == AdaptiveBrakingMode.Off
                    ? "Switched off."
                    : "Waiting for the first lap.";
                ContextText.Text = TableText.Text = DecisionText.Text = "";
                AssumptionsText.Text = "Brake onsets come from the game's brake value; whether that is pedal travel or applied brake pressure is not established. " +
                                       "Audio delay and reaction time are handled by the audio lead calibration and never by a learned offset. Tyres, fuel, weather, setup changes and traffic are not in the telemetry: describe them in the context tag, or they stay unknown. " +
                                       "A faster group of passes is an association in comparable passes, not proof that brake timing caused it.";
                return;
            }

            SummaryText.Text = status.Summary;
            ContextText.Text = status.Active
                ? $"Reference: {status.ReferenceText}. Conditions: {status.ContextText}. Last lap: {status.ValidPasses.ToString(Inv)} usable, {status.ExcludedPasses.ToString(Inv)} excluded passes."
                : "";
            TableText.Text = status.Active ? BuildTable(status) : "";

            var decision = status.LastDecision;
            DecisionText.Text = decision == null
                ? "None yet."
                : $"{decision.RecordedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv)}  {decision.Kind}  {decision.Explanation}  ({status.DecisionCount.ToString(Inv)} in the history)";
            AssumptionsText.Text = status.Assumptions;
        }

        internal static string BuildTable(AdaptiveBrakingStatus status)
        {
            if (status.Units.Length == 0) return "No corner units measured yet.";
            var sb = new StringBuilder();
            sb.AppendLine("Corner  State      Target    Passes  Compared  Gain s  Variation s  Exit km/h  Excluded");
            foreach (var u in status.Units)
            {
                // A trial shows only while testing. A pending candidate shows as accepted then
                // candidate, for example 2.0 and -1.5 give "+2 m > -1.5 m". Otherwise only the
                // accepted offset shows.
                var target = u.State == AdaptiveUnitState.Testing && !double.IsNaN(u.TrialM)
                    ? $"{Offset(u.TrialM)} (test)"
                    : !double.IsNaN(u.CandidateM) ? $"{Offset(u.AcceptedM)} > {Offset(u.CandidateM)}" : Offset(u.AcceptedM);
                sb.AppendLine(string.Format(Inv, "{0,-7} {1,-10} {2,-9} {3,-7} {4,-9} {5,-7} {6,-12} {7,-10} {8}",
                    u.Label, u.State, target, u.BaselineCount, u.CandidateCount,
                    Num(u.GainS, "+0.00;-0.00"), Num(u.VariationS, "0.00"), Num(u.ExitDeltaMs * 3.6, "+0.0;-0.0"),
                    u.ExcludedCount == 0 ? "-" : u.ExcludedReasons));
            }
            sb.AppendLine();
            foreach (var u in status.Units) sb.AppendLine(u.Explanation);
            // TrimEnd drops the newline left by the last explanation.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Offsets within ±0.05 m print as "own". For example, 0.04 prints "own" and 0.26 prints
        /// "+0.3 m".
        /// </summary>
        private static string Offset(double m) =>
            Math.Abs(m) < 0.05 ? "own" : m.ToString("+0.#;-0.#", Inv) + " m";

        /// <summary>
        /// NaN and infinite values print as "-", which keeps the column layout.
        /// </summary>
        private static string Num(double v, string format) =>
            double.IsNaN(v) || double.IsInfinity(v) ? "-" : v.ToString(format, Inv);
    }
}
