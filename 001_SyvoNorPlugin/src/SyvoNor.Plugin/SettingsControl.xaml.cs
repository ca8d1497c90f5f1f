/*
 * Builds the plugin's settings view and keeps its status header current. The constructor fills
 * four tab hosts with fixed panels, then asks each module for a panel for each area, wrapping most
 * of them in collapsed expander sections. A module whose panel throws gets an error line in that
 * area, and the rest still load. A half-second timer, started on Loaded and stopped on Unloaded,
 * refreshes the status texts from the plugin's display state and reference readiness.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SyvoNor.Plugin
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        private readonly SyvoNorPlugin _plugin;
        /// <summary>
        /// Runs on the UI dispatcher. Before Loaded, the only refresh is the constructor's direct
        /// call.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;

        public SettingsControl(SyvoNorPlugin plugin)
        {
            _plugin = plugin;
            InitializeComponent();

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _statusTimer.Tick += (s, args) => RefreshCoachStatus();

            var context = plugin.Context;
            // Without a context, no panels are added and only the status header is filled.
            if (context != null)
            {
                // Only the first module of each type is used, and the quick controls section
                // appears only when Quick is non-null.
                var quick = plugin.Modules.OfType<QuickControlsModule>().FirstOrDefault();
                var braking = plugin.Modules.OfType<BrakingModule>().FirstOrDefault();
                if (quick?.Quick != null)
                    SettingsHost.Children.Add(Section("Coaching amount and independent session mutes",
                        new QuickControlsPanel(quick)));
                SettingsHost.Children.Add(Section("Audio output and delay", new AudioOutputPanel(plugin, braking)));
                CoachingHost.Children.Add(new HistoryReviewPanel(context, false));
                StatsHost.Children.Add(new HistoryReviewPanel(context, stats: true));
                foreach (var module in plugin.Modules)
                {
                    // Every module is asked once per area, and a null panel means it has nothing
                    // for that area.
                    foreach (var area in new[] { "Settings", "Coaching", "Stats", "System" })
                    {
                        try
                        {
                            var panel = CompactPanelRouter.Create(module, context, area);
                            if (panel == null) continue;

                            var host = Host(area);
                            // A readiness module that still needs setup goes unwrapped at the top
                            // of its host and selects the fourth tab.
                            if (module is ReadinessModule readiness && readiness.NeedsSetup)
                            {
                                host.Children.Insert(0, panel);
                                Tabs.SelectedIndex = 3;
                            }
                            else host.Children.Add(Section(module.Name, panel));
                        }
                        catch (Exception ex)
                        {
                            // Catching per module and area keeps one failing panel from blocking
                            // the other modules and areas.
                            Host(area).Children.Add(new TextBlock
                            {
                                Text = $"{module.Name} could not be shown: {ex.Message}",
                                TextWrapping = TextWrapping.Wrap,
                            });
                        }
                    }
                }
            }

            RefreshCoachStatus();
        }

        /// <summary>
        /// Any name other than Coaching, Stats or System maps to the settings host.
        /// </summary>
        private StackPanel Host(string page) => page switch
        {
            "Coaching" => CoachingHost,
            "Stats" => StatsHost,
            "System" => SystemHost,
            _ => SettingsHost,
        };

        private Expander Section(string title, UIElement content) => new()
        {
            Header = title,
            IsExpanded = false,
            Content = content,
            Margin = new Thickness(0, 0, 0, 8),
            Style = (Style)Resources["SectionExpander"],
        };

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshCoachStatus();
            _statusTimer.Start();
        }

        private void Control_Unloaded(object sender, RoutedEventArgs e)
        {
            _statusTimer.Stop();
        }

        /// <summary>
        /// Reads fresh state on every call, from the constructor, Loaded and each tick.
        /// </summary>
        private void RefreshCoachStatus()
        {
            // Settings can stay open after a reload. Ask the plugin that owns the live real-time
            // status instead of reading a static on a module whose hooks have been replaced.
            var state = _plugin.DisplayState;

            ConnectionText.Text = state.Connection;
            ConnectionText.Foreground = state.Connected
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(131, 214, 173))
                : (System.Windows.Media.Brush)Resources["Muted"];
            CoachStateText.Text = state.Label;
            // Colour must be a string that BrushConverter can parse, such as a colour name or hex
            // value.
            CoachStateText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFromString(state.Colour);

            CoachDetailText.Text = state.Detail;
            // The lookup yields null when there is no context or engine. An unarmed reason is
            // appended after a middle dot, giving "detail · reason".
            var readiness = _plugin.Context?.Engine?.Board.Get<SyvoNor.Core.ReferenceReadinessStatus>();
            if (readiness != null && !readiness.Armed)
                CoachDetailText.Text += " · " + readiness.Reason;
            AudioStatusText.Text = "Audio output: " + _plugin.AudioStatus;
        }

        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 640 pixels wide, side margins shrink from 16 to 8 for the header and from 12
            // to 4 for the tabs. A width of 600 gives a header margin of 8,12,8,8.
            Header.Margin = new Thickness(e.NewSize.Width < 640 ? 8 : 16, 12, e.NewSize.Width < 640 ? 8 : 16, 8);
            Tabs.Margin = new Thickness(e.NewSize.Width < 640 ? 4 : 12, 0, e.NewSize.Width < 640 ? 4 : 12, 0);
        }
    }
}
