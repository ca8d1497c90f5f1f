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
    /// Brake technique tab: last lap's braking profile per corner versus the
    /// reference, plus the coach's latest advice. One column per metric
    /// with the reference in brackets, so drift from the reference reads
    /// down a column. Shows an explanatory state when the v2 pipeline is
    /// off rather than an empty table.
    /// </summary>
    public partial class BrakeTechniquePanel : UserControl
    {
        private readonly PluginContext _ctx;
        private readonly BrakeTechniqueModule _module;
        private readonly DispatcherTimer _timer;
        private BrakeTechniqueStatus _shown;   // last status rendered (render on change)
        private bool _loading;

        public BrakeTechniquePanel(PluginContext ctx, BrakeTechniqueModule module)
        {
            _ctx = ctx;
            _module = module;
            InitializeComponent();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (s, e) => Refresh();
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            _loading = true;
            EnabledCheck.IsChecked = _ctx.Settings.BrakeTechniqueEnabled;
            _loading = false;
            _shown = null;
            Refresh();
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        private void EnabledCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading)
                return;
            _ctx.Settings.BrakeTechniqueEnabled = EnabledCheck.IsChecked == true;
            _ctx.SaveSettings();
            _shown = null;
            Refresh();
        }

        private void Refresh()
        {
            BrakeTechniqueStatus st = _module.Current();
            if (st != null && ReferenceEquals(st, _shown))
                return;          // nothing new since last render
            _shown = st;

            if (_ctx.Engine == null || _ctx.Engine.Services == null)
            {
                StateText.Text =
                    "Brake technique needs the v2 pipeline (setting EnableV2Pipeline).";
                AdviceText.Text = "";
                TableText.Text = "";
                return;
            }

            if (st == null)
            {
                StateText.Text = _ctx.Settings.BrakeTechniqueEnabled
                    ? "Waiting for the first lap."
                    : "Off.";
                AdviceText.Text = "";
                TableText.Text = "";
                return;
            }

            StateText.Text = string.Format(CultureInfo.InvariantCulture,
                                          "Lap {0}: {1}",
                                          st.LapNumber, st.State);
            AdviceText.Text = st.LastAdvice.Length > 0
                ? "Last tip: " + st.LastAdvice
                : "No tip yet.";
            TableText.Text = BuildTable(st);
        }

        /// <summary>Table text for last lap vs reference; a short note when no
        /// zones were measured. Fixed-width so the columns line up in a
        /// monospace font.</summary>
        internal static string BuildTable(BrakeTechniqueStatus st)
        {
            if (st.Zones.Length == 0)
                return "No braking zones measured on this lap.";

            var sb = new StringBuilder();
            sb.AppendLine("Turn   Peak %     To peak s    Trail m    Release R2  Re-app  Lock F/R  ABS %");
            sb.AppendLine("       lap (ref)  lap (ref)    lap (ref)");
            for (int i = 0; i < st.Zones.Length; i++)
            {
                BrakeTechniqueMetrics z = st.Zones[i];
                BrakeTechniqueMetrics r = i < st.ReferenceZones.Length
                    ? st.ReferenceZones[i] : null;
                sb.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0,-6} {1,-10} {2,-12} {3,-10} {4,-11} {5,-7} {6,-9} {7}",
                    "T" + z.CornerId.ToString(CultureInfo.InvariantCulture),
                    Pair(z.PeakPct, r != null ? r.PeakPct : double.NaN, "0"),
                    Pair(z.TimeToPeakS, r != null ? r.TimeToPeakS : double.NaN, "0.00"),
                    Pair(z.TrailM, r != null ? r.TrailM : double.NaN, "0"),
                    Num(z.ReleaseSmoothness, "0.00"),
                    z.Valid ? z.Reapplications.ToString(CultureInfo.InvariantCulture) : "-",
                    z.LockupsAvailable
                        ? z.LockupsFront.ToString(CultureInfo.InvariantCulture) + "/" +
                          z.LockupsRear.ToString(CultureInfo.InvariantCulture)
                        : "-",
                    Num(z.AbsActivePct, "0")));
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>Formats a metric, printing "-" for its unmeasured (NaN)
        /// value -- an unmeasured turn is never a zero.</summary>
        private static string Num(double value, string format)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? "-"
                : value.ToString(format, CultureInfo.InvariantCulture);
        }

        private static string Pair(double lap, double reference, string format)
        {
            return Num(lap, format) + " (" + Num(reference, format) + ")";
        }
    }
}
