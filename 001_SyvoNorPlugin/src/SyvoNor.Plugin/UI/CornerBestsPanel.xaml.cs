/*
 * Code-behind for a panel that switches two corner-bests settings, requests a reset, and renders
 * CornerBestsModule.Status() as a summary line plus a grid table. A 500 ms timer calls Refresh
 * only between Loaded and Unloaded. Refresh redraws only when the module returns a different
 * status object than the last one drawn. An inactive or null status produces just an explanatory
 * summary. An active one produces a header row and one row per corner unit.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>"Corner bests": shows, per corner unit of the current track and car, the best pass
    /// that beats your fastest lap and the lap it came from.</summary>
    public partial class CornerBestsPanel : UserControl
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] Headers = { "Corner", "Best lap", "Best pass", "Gain", "From" };

        private readonly PluginContext _ctx;
        private readonly CornerBestsModule _module;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Compared by reference, not by content. _rendered lets the first Refresh after loading
        /// draw even when both the status and _shown are null.
        /// </summary>
        private CornerBestsStatus _shown; // the rendered report (reference compare = same object)
        private bool _rendered;
        private bool _loading;

        public CornerBestsPanel(PluginContext ctx, CornerBestsModule module)
        {
            _ctx = ctx;
            _module = module;
            InitializeComponent();
            // Setting IsChecked raises the Changed handlers; _loading makes them return without
            // saving.
            _loading = true;
            EnabledCheck.IsChecked = ctx.Settings.CornerReferencesEnabled;
            UncleanCheck.IsChecked = ctx.Settings.CornerBestsFromUncleanLaps;
            _loading = false;
            // Without an Analyzer there is nothing to reset, so the button stays disabled.
            ResetButton.IsEnabled = module.Analyzer != null;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += delegate { Refresh(); };
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing these forces the next Refresh to redraw, even if the module still returns
            // the same status object.
            _shown = null;
            _rendered = false;
            Refresh();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        private void EnabledCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            _ctx.Settings.CornerReferencesEnabled = EnabledCheck.IsChecked == true;
            _ctx.SaveSettings();
        }

        private void UncleanCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            _ctx.Settings.CornerBestsFromUncleanLaps = UncleanCheck.IsChecked == true;
            _ctx.SaveSettings();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            _module.RequestReset();
            // The panel only requests the reset; the text tells the user the deletion happens at
            // the end of the next lap.
            ResetText.Text = "The corner bests of this track and car are deleted at the end of the next lap.";
        }

        private void Refresh()
        {
            CornerBestsStatus status = _module.Status();
            // A skipped refresh leaves the previous table untouched, so a new status object is
            // what triggers a rebuild.
            if (_rendered && status == _shown) return;
            _rendered = true;
            _shown = status;
            Table.Children.Clear();
            Table.RowDefinitions.Clear();
            Table.ColumnDefinitions.Clear();

            if (status == null || !status.Active)
            {
                // Messages are checked in order: missing Analyzer first, then the disabled
                // setting, then no data yet.
                SummaryText.Text = _module.Analyzer == null
                    ? "Corner bests need the v2 pipeline (EnableV2Pipeline)."
                    : !_ctx.Settings.CornerReferencesEnabled
                        ? "Switched off: coaching compares with your fastest lap."
                        : "No corner bests yet: drive two laps.";
                return;
            }
            // A BestCount of zero means no unit beats the fastest lap. A NaN gain is shown as
            // 0.00, and 1234 ms is shown as "1.23 s".
            SummaryText.Text = status.BestCount == 0
                ? "Your fastest lap holds all " + status.UnitCount.ToString(Inv) + " corner units."
                : "Best-corners lap " + LapTime(status.TheoreticalLapMs)
                    + ", " + ((double.IsNaN(status.PotentialGainMs) ? 0d : status.PotentialGainMs) / 1000d).ToString("0.00", Inv)
                    + " s under your fastest lap; "
                    + status.BestCount.ToString(Inv) + " of " + status.UnitCount.ToString(Inv)
                    + " units from " + status.SourceLaps.ToString(Inv) + " other lap"
                    + (status.SourceLaps == 1 ? "" : "s") + ".";
            // Five equal star-width columns, one for each header.
            foreach (string ignored in Headers) Table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddRow(0, Headers, true);
            int row = 1;
            foreach (CornerUnitBest unit in status.Rows)
            {
                // A NaN BestTimeS means no pass beat the fastest lap, so the last three cells show
                // "-" or "fastest lap".
                bool hasBest = !double.IsNaN(unit.BestTimeS);
                AddRow(row++, new[]
                {
                    unit.Label,
                    Seconds(unit.BaseTimeS),
                    hasBest ? Seconds(unit.BestTimeS) : "-",
                    hasBest ? ("-" + unit.GainS.ToString("0.00", Inv) + " s") : "-",
                    hasBest
                        ? (LapTime(unit.SourceLapTimeMs) + (unit.SourceClean ? "" : " *") + unit.SourceUtc.ToLocalTime().ToString("  yyyy-MM-dd", Inv))
                        : "fastest lap"
                }, false);
            }
        }

        private void AddRow(int row, string[] cells, bool header)
        {
            Table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int column = 0; column < cells.Length; column++)
            {
                var text = new TextBlock { Text = cells[column], Margin = new Thickness(0, 2, 12, 2) };
                // Header cells use the Eyebrow style; data cells use Small with DataFont.
                text.Style = (Style)FindResource(header ? "Eyebrow" : "Small");
                if (!header) text.FontFamily = (FontFamily)FindResource("DataFont");
                Grid.SetRow(text, row);
                Grid.SetColumn(text, column);
                Table.Children.Add(text);
            }
        }
        private static string Seconds(double seconds)
        {
            // NaN or infinite seconds are shown as "-"; 12.345 is shown as "12.35 s".
            return double.IsNaN(seconds) || double.IsInfinity(seconds) ? "-" : seconds.ToString("0.00", Inv) + " s";
        }

        private static string LapTime(int milliseconds)
        {
            // Zero or negative times are shown as "-". For example, 83456 ms becomes 83456/60000 =
            // 1 minute, 83 % 60 = 23 seconds and 456 ms, giving "1:23.456".
            if (milliseconds <= 0) return "-";
            return (milliseconds / 60000).ToString(Inv) + ":" + ((milliseconds / 1000) % 60).ToString("00", Inv)
                + "." + (milliseconds % 1000).ToString("000", Inv);
        }
    }
}
