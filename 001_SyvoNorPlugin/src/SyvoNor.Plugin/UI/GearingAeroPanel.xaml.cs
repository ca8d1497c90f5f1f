/*
 * Shows the gearing and aero advisor output. A half-second timer pulls the engine's latest
 * GearingAeroStatus off its board. Only when that snapshot is a different object does it rewrite
 * the text fields and rebuild the gear table. Loading copies both advisor toggles from settings,
 * clears the remembered snapshot so the next available one gets drawn, and starts the timer;
 * unloading stops it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>Final drive / top speed, the gear table, and the advisory advice lines, refreshed
    /// off the engine's GearingAeroStatus snapshot. Governed by its own two toggles.</summary>
    public partial class GearingAeroPanel : UserControl
    {
        /// <summary>
        /// Invariant culture keeps decimal points and thousands separators the same whatever the
        /// user's locale is.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private readonly PluginContext _ctx;
        /// <summary>
        /// The engine is fetched through this function on every refresh, so it may be null or a
        /// different instance from tick to tick.
        /// </summary>
        private readonly Func<CoachEngine> _engine;
        /// <summary>
        /// This is the snapshot last drawn. It is compared by reference, not by value.
        /// </summary>
        private GearingAeroStatus _shown;
        /// <summary>
        /// Setting IsChecked from code raises the checkbox events, so this flag stops
        /// Enabled_Changed from writing and saving settings while Panel_Loaded fills the boxes.
        /// </summary>
        private bool _loading;

        public GearingAeroPanel(PluginContext ctx, Func<CoachEngine> engine)
        {
            _ctx = ctx;
            _engine = engine;
            InitializeComponent();
            // DispatcherTimer ticks on the UI thread, so Refresh can touch the controls directly.
            _timer.Tick += delegate { Refresh(); };
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            _loading = true;
            GearingEnabledBox.IsChecked = _ctx.Settings.GearingAdvisorEnabled;
            AeroEnabledBox.IsChecked = _ctx.Settings.AeroAdvisorEnabled;
            _loading = false;
            _shown = null;
            Refresh();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e) { _timer.Stop(); }

        private void Enabled_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // Both flags are written from both boxes, whichever one changed; an unchecked or
            // indeterminate box counts as false.
            _ctx.Settings.GearingAdvisorEnabled = GearingEnabledBox.IsChecked == true;
            _ctx.Settings.AeroAdvisorEnabled = AeroEnabledBox.IsChecked == true;
            _ctx.SaveSettings();
        }

        private void Refresh()
        {
            var engine = _engine();
            var status = engine?.Board.Get<GearingAeroStatus>();
            // An engine with no Services gets the pipeline hint; no engine, or no snapshot yet,
            // gets the waiting text. Every other field keeps whatever it showed before.
            if (status == null)
            {
                StatusText.Text = engine != null && engine.Services == null
                    ? "Gearing and aero need the v2 pipeline (setting EnableV2Pipeline)."
                    : "Waiting for a clean lap.";
                return;
            }
            // The same snapshot instance means nothing new to show, which avoids rebuilding the
            // grid every 500 ms.
            if (ReferenceEquals(status, _shown)) return;
            _shown = status;

            StatusText.Text = status.StatusText;
            FinalDriveText.Text = Num(status.FinalDrive, "0.000");
            // A NaN limiter falls back to the shift-light rpm when that is positive. For example,
            // 8500 not seen this session shows "8,500 rpm (stored)".
            LimiterText.Text = !double.IsNaN(status.LimiterRpm)
                ? status.LimiterRpm.ToString("N0", Inv) + " rpm" + (status.LimiterSeenThisSession ? "" : " (stored)")
                : status.MaxAlertRpm > 0 ? "not seen yet (shift light " + status.MaxAlertRpm.ToString("N0", Inv) + " rpm)" : "not seen yet";
            TopSpeedText.Text = double.IsNaN(status.TopSpeedKmh)
                ? "-"
                : status.TopSpeedKmh.ToString("0.0", Inv) + " km/h" +
                  (status.CalculatedMaxSpeedKmh > 0 ? " (GT7 estimate " + status.CalculatedMaxSpeedKmh.ToString(Inv) + " km/h)" : "");

            // Low confidence takes precedence over the peak-rpm note.
            var curveNote = status.PowerCurveLowConfidence
                ? " Power curve: low confidence (gears disagree)."
                : double.IsNaN(status.PowerPeakRpm)
                    ? ""
                    : " Peak power near " + status.PowerPeakRpm.ToString("N0", Inv) + " rpm.";
            var flagShare = double.IsNaN(status.LimiterFlagSharePct)
                ? ""
                : " Flag bit 5 was set on " + status.LimiterFlagSharePct.ToString("0", Inv) + " % of the limiter samples.";
            // The note can read, for example, "6 gears. Peak power near 7,200 rpm." The two extra
            // notes are added only when available.
            GearNoteText.Text = status.GearNote + "." + curveNote + flagShare;
            StraightText.Text = status.LongestStraightText;

            GearingAdviceText.Text = status.GearingAdvice.Length > 0 ? "Gearing: " + status.GearingAdvice : "Gearing: no advice";
            AeroAdviceText.Text = status.AeroAdvice.Length > 0 ? "Downforce: " + status.AeroAdvice : "Downforce: no advice";
            AeroText.Text = status.AeroText;
            AbText.Text = status.AeroAbText;
            CalibrationText.Text = status.AeroCalibrationText;

            BuildGearGrid(status);
        }

        private void BuildGearGrid(GearingAeroStatus s)
        {
            // The grid is rebuilt from scratch each time, with five equal-width columns and the
            // headers in row 0.
            GearGrid.Children.Clear();
            GearGrid.RowDefinitions.Clear();
            GearGrid.ColumnDefinitions.Clear();
            var headers = new[] { "Gear", "Overall ratio", "Gearbox ratio (telemetry)", "Speed at limiter", "Best upshift at" };
            for (var c = 0; c < headers.Length; c++)
                GearGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddRow(0, headers, header: true);

            // The other per-gear arrays are read at g-1 up to this count, so each one must be at
            // least this long.
            var gears = Math.Min(s.TopGear, s.OverallRatios.Length);
            for (var g = 1; g <= gears; g++)
            {
                var overall = Num(s.OverallRatios[g - 1], "0.000") + (s.RatioMeasured[g - 1] ? "" : " (predicted)");
                // The top gear has no upshift, so its cell stays blank.
                var upshift = g < gears ? Kmh(s.OptimalUpshiftKmh[g - 1]) : "";
                AddRow(g, new[] { g.ToString(Inv), overall, Num(s.TelemetryRatios[g - 1], "0.000"), Kmh(s.LimiterSpeedKmh[g - 1]), upshift }, header: false);
            }
        }

        private void AddRow(int row, string[] cells, bool header)
        {
            // Rows are added in call order, so the row index passed here must equal the current
            // row count: 0 for the headers, then the gear number.
            GearGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < cells.Length; c++)
            {
                var cell = new TextBlock
                {
                    Text = cells[c],
                    Margin = new Thickness(0, 0, 12, 4),
                    FontFamily = (FontFamily)FindResource("DataFont")
                };
                if (header) cell.Foreground = (Brush)FindResource("Muted");
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, c);
                GearGrid.Children.Add(cell);
            }
        }

        /// <summary>
        /// NaN and infinite values show as "-" instead of "NaN" or "∞".
        /// </summary>
        private static string Num(double v, string format) => double.IsNaN(v) || double.IsInfinity(v) ? "-" : v.ToString(format, Inv);
        private static string Kmh(double v) => double.IsNaN(v) || double.IsInfinity(v) ? "-" : v.ToString("0", Inv) + " km/h";
    }
}
