/*
 * Renders the throttle module's status as a state line, live signal line, lap percentages, last
 * tip and a per-corner metrics grid. A 500 ms timer, started on Loaded and stopped on Unloaded,
 * calls Refresh, which redraws only when Status is a different object from the one last drawn. The
 * enabled checkbox writes straight to the shared settings and saves; _loading keeps its initial
 * assignment from being saved. Any non-finite metric is displayed as "n/a".
 */
namespace SyvoNor.Plugin
{
    using SyvoNor.Core;
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Style = System.Windows.Style;

    /// <summary>
    /// The ThrottleCoach tab. A live HUD rather than a workbench: current detection,
    /// the live signal, the per-corner metrics of the last clean lap. It reads
    /// <see cref="ThrottleStatus"/> only; it never recomputes a metric and never invents
    /// a value.
    /// </summary>
    public partial class ThrottlePanel : UserControl
    {
        private readonly PluginContext _ctx;
        private readonly ThrottleModule _module;
        private readonly DispatcherTimer _timer;
        private ThrottleStatus _shown;
        /// <summary>
        /// Needed because _shown starts null. Without it, a null first status would match _shown
        /// and the waiting text would never be drawn.
        /// </summary>
        private bool _hasShown;
        private bool _loading;

        /// <summary>
        /// The header order fixes the column index of every cell BuildTable writes, so the two must
        /// change together.
        /// </summary>
        private static readonly string[] Headers = new string[]
        {
            "TURN", "PICKUP M", "FULL M", "RAMP M", "SMOOTH", "REV", "HESIT S",
            "LIFTS", "TCS %", "SPIN", "EXIT LOSS MS"
        };

        public ThrottlePanel(PluginContext ctx, ThrottleModule module)
        {
            _ctx = ctx;
            _module = module;
            // Setting IsChecked here raises the checkbox event, and the flag stops that from
            // saving settings.
            _loading = true;
            InitializeComponent();
            EnabledCheck.IsChecked = ctx.Settings.ThrottleCoachingEnabled;
            _loading = false;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += delegate { Refresh(); };

            // One column width per header so the grid keeps its shape between laps.
            for (int i = 0; i < Headers.Length; i++)
            {
                Table.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto
                });
            }
            // Draws the waiting state or current status before the panel is loaded and the timer
            // starts.
            Refresh();
        }

        private void EnabledCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            _ctx.Settings.ThrottleCoachingEnabled = EnabledCheck.IsChecked.GetValueOrDefault();
            _ctx.SaveSettings();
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

        private void Refresh()
        {
            var s = _module.Status;
            if (_hasShown && object.ReferenceEquals(s, _shown))
            {
                return;
            }
            _shown = s;
            _hasShown = true;

            if (s == null)
            {
                StateText.Text = "Waiting for a completed lap";
                SignalText.Text = "Throttle metrics appear after the first lap with a reference and corner data.";
                LapText.Text = "";
                MessageText.Text = "";
                BuildTable(new ThrottleMetrics[0]);
                return;
            }

            // A negative lap number means none is known, and the lap suffix is left off.
            StateText.Text = s.State + (s.LapNumber >= 0
                ? ", lap " + s.LapNumber.ToString(CultureInfo.InvariantCulture)
                : "");
            // A negative TCS cut direction adds a note that the pedal bytes were treated as
            // swapped.
            SignalText.Text = s.SignalText
                + (s.TcsCutDirection < 0
                    ? ". Pedal bytes swapped (learned from TCS)."
                    : "");
            LapText.Text = "Full throttle "
                + Pct(s.FullThrottlePct) + ", "
                + "coasting "
                + Pct(s.CoastingPct) + ", "
                + "TCS active "
                + Pct(s.TcsActivePct) + ", "
                + "wheelspin events "
                + s.WheelspinEvents.ToString(CultureInfo.InvariantCulture);
            MessageText.Text = string.IsNullOrEmpty(s.LastMessage)
                ? ""
                : "Last tip: " + s.LastMessage
                    + (string.IsNullOrEmpty(s.LastMessageConfidence)
                        ? ""
                        : " (confidence: "
                            + s.LastMessageConfidence + ")");

            // Null Corners is drawn as an empty table with only the header row.
            BuildTable(s.Corners ?? new ThrottleMetrics[0]);
        }

        private void BuildTable(ThrottleMetrics[] corners)
        {
            Table.Children.Clear();
            Table.RowDefinitions.Clear();
            // The grid is rebuilt from scratch each time; row 0 always holds the headers, while
            // columns are created once in the constructor.
            Table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Unlike TryFindResource, FindResource throws when a style is missing, so both styles
            // must exist in the resources.
            var head = (Style)FindResource("ThrottleHead");
            var cell = (Style)FindResource("ThrottleCell");

            for (int c = 0; c < Headers.Length; c++)
            {
                Add(0, c, Headers[c], head);
            }

            int row = 1;
            foreach (var m in corners)
            {
                // Null entries are skipped without using a row, so the rows stay contiguous.
                if (m == null)
                {
                    continue;
                }
                Table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The "?" marks only the shape-based columns: smoothness, reversals, hesitation
                // and lifts.
                string low = m.ShapeLowConfidence ? "?" : "";
                Add(row, 0, "T" + m.CornerId.ToString(CultureInfo.InvariantCulture)
                    + (m.Valid ? "" : " skipped"), cell);
                Add(row, 1, Signed(m.PickupDeltaM), cell);
                Add(row, 2, Signed(m.FullDeltaM), cell);
                Add(row, 3, Num(m.RampM, "0"), cell);
                Add(row, 4, Num(m.Smoothness, "0.00") + low, cell);
                Add(row, 5, m.Reversals.ToString(CultureInfo.InvariantCulture) + low, cell);
                Add(row, 6, Num(m.HesitationS, "0.0") + low, cell);
                Add(row, 7, m.Lifts.ToString(CultureInfo.InvariantCulture) + low, cell);
                // The share is scaled to a percentage, so 0.234 shows as "23"; NaN stays NaN and
                // shows "n/a".
                Add(row, 8, Num(m.TcsExitShare * 100.0, "0"), cell);
                Add(row, 9, m.WheelspinEvents.ToString(CultureInfo.InvariantCulture), cell);
                Add(row, 10, Num(m.ExitLossMs, "0"), cell);
                row++;
            }
        }

        private void Add(int row, int column, string text, Style style)
        {
            var block = new TextBlock { Text = text, Style = style };
            Grid.SetRow(block, row);
            Grid.SetColumn(block, column);
            Table.Children.Add(block);
        }

        // Honest absence: a metric with no support is "n/a", never a zero.
        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        private static string Num(double v, string format)
        {
            return IsFinite(v) ? v.ToString(format, CultureInfo.InvariantCulture) : "n/a";
        }
        private static string Signed(double v)
        {
            // The sign is always written for non-zero values: 2.36 gives "+2.4", -1.5 gives "-1.5"
            // and 0 gives "0.0".
            return IsFinite(v)
                ? v.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture)
                : "n/a";
        }
        /// <summary>
        /// One decimal plus a percent sign; 42.27 shows as "42.3 %".
        /// </summary>
        private static string Pct(double v) { return IsFinite(v) ? v.ToString("0.0", CultureInfo.InvariantCulture) + " %" : "n/a"; }
    }
}
