/*
 * Shows the corner-coaching state read from the module's shared board, polling it on a UI-thread
 * timer every 500 ms while the panel is loaded. Each tick calls Refresh, which redraws only when
 * the board hands back a different CornerStatus object, or on the first tick after loading. When
 * there is a status with corners, Refresh fills the map line and the worst-corner line, and
 * BuildTable rebuilds the per-corner grid from the status's last metrics set. The checkbox writes
 * straight into the plugin settings and saves them. The reset button only queues a map rebuild on
 * the analyzer.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>Corner coaching: what the map says, which turn cost the most recent laps, and the
    /// segment-by-segment table against the reference, straight off the shared board.</summary>
    public partial class CornerPanel : UserControl
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The column captions, which also decide how many grid columns BuildTable creates (five).
        /// </summary>
        private static readonly string[] Headers = { "Turn", "Time", "Entry", "Apex", "Exit" };

        private readonly PluginContext _ctx;
        private readonly CornerModule _module;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The status object drawn last, compared by reference rather than by value, so that a new
        /// object from the board triggers a redraw even if its contents are equal.
        /// </summary>
        private CornerStatus _shown;
        /// <summary>
        /// False until the first Refresh after loading, so that a null status is still drawn once
        /// even though it equals the null in _shown.
        /// </summary>
        private bool _rendered;
        private bool _loading;

        public CornerPanel(PluginContext ctx, CornerModule module)
        {
            _ctx = ctx;
            _module = module;
            InitializeComponent();
            // Raised around the programmatic IsChecked assignment so EnabledCheck_Changed ignores
            // it and does not save settings that were just read.
            _loading = true;
            EnabledCheck.IsChecked = ctx.Settings.CornerCoachingEnabled;
            _loading = false;
            // Without an analyzer there is nothing to reset, so the button stays disabled and
            // ResetButton_Click's null check is only a second guard.
            ResetButton.IsEnabled = module.Analyzer != null;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += delegate { Refresh(); };
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing both fields forces a full redraw each time the panel is shown again,
            // because the grid may be stale from an earlier visit.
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
            _ctx.Settings.CornerCoachingEnabled = EnabledCheck.IsChecked == true;
            _ctx.SaveSettings();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            var analyzer = _module.Analyzer;
            if (analyzer == null) return;
            analyzer.RequestMapReset();
            ResetText.Text = "The corner map is rebuilt at the end of the next lap.";
        }

        private void Refresh()
        {
            var board = _module.Board;
            var status = board?.Get<CornerStatus>();
            // Skips the rebuild on every tick where the board still holds the same status
            // instance.
            if (_rendered && ReferenceEquals(status, _shown)) return;
            _rendered = true;
            _shown = status;

            if (status == null || status.CornerCount == 0)
            {
                // An empty map has two causes: no analyzer at all, or an analyzer that has not yet
                // built a map.
                MapText.Text = _module.Analyzer == null
                    ? "Corner coaching needs the v2 pipeline (EnableV2Pipeline)."
                    : "No corner map yet: drive a clean lap.";
                WorstText.Text = "";
                Table.Children.Clear();
                Table.RowDefinitions.Clear();
                return;
            }

            MapText.Text = string.Format(Inv, "{0} corners on {1}, map version {2}",
                status.CornerCount, status.TrackKey, status.MapVersion);
            // A worst-corner id of zero or less is treated as no result, so the line is left
            // empty.
            WorstText.Text = status.WorstCornerId > 0
                ? string.Format(Inv, "Most time lost over the last 3 laps: T{0}, {1:0} ms (confidence {2})",
                    status.WorstCornerId, status.WorstCornerLossMs, status.WorstCornerConfidence)
                : "";
            BuildTable(status.LastSet);
        }

        private void BuildTable(CornerMetricsSet set)
        {
            Table.Children.Clear();
            Table.RowDefinitions.Clear();
            Table.ColumnDefinitions.Clear();

            foreach (var _ in Headers)
                Table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            AddRow(0, Headers, true);
            if (set == null) return;

            // Map order, like the track.
            var order = Enumerable.Range(0, set.Lap.Length)
                .OrderBy(i => set.Lap[i].CornerId).ToArray();
            int row = 1;
            foreach (var i in order)
            {
                var l = set.Lap[i];
                var r = set.Reference[i];
                // The deltas need both the lap and the reference segment to be valid; otherwise
                // every data cell shows "-".
                bool vs = l.Valid && r.Valid;
                AddRow(row++, new[]
                {
                    "T" + l.CornerId.ToString(Inv),
                    vs ? Signed(l.SegmentDeltaS, "0.00") + " s" : "-",
                    vs ? Kmh(l.EntrySpeedMs - r.EntrySpeedMs) : "-",
                    vs ? Kmh(l.MinSpeedMs - r.MinSpeedMs) : "-",
                    vs ? Kmh(l.ExitSpeedMs - r.ExitSpeedMs) : "-"
                }, false);
            }
        }

        private void AddRow(int row, string[] cells, bool header)
        {
            Table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cells.Length; c++)
            {
                var tb = new TextBlock { Text = cells[c], Margin = new Thickness(0, 2, 12, 2) };
                tb.Style = (Style)FindResource(header ? "Eyebrow" : "Small");
                if (!header) tb.FontFamily = (System.Windows.Media.FontFamily)FindResource("DataFont");
                Grid.SetRow(tb, row);
                Grid.SetColumn(tb, c);
                Table.Children.Add(tb);
            }
        }

        /// <summary>
        /// Converts a speed difference in m/s to km/h. For example, -1.5 m/s becomes -5.4 km/h and
        /// prints as "-5 km/h".
        /// </summary>
        private static string Kmh(double deltaMs)
        {
            return double.IsNaN(deltaMs) || double.IsInfinity(deltaMs)
                ? "-"
                : Signed(deltaMs * 3.6, "0") + " km/h";
        }

        private static string Signed(double value, string format)
        {
            // Only strictly positive values get a "+". For example, 0.123 with "0.00" gives
            // "+0.12", while 0 gives "0.00".
            if (double.IsNaN(value) || double.IsInfinity(value)) return "-";
            return (value > 0 ? "+" : "") + value.ToString(format, Inv);
        }
    }
}
