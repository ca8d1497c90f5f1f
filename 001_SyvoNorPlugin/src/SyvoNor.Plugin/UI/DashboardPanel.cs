/*
 * Shows and edits the dashboard module's settings in a WPF panel. A 500 ms dispatcher timer runs
 * Refresh, which copies the module's view id, low-glare flag and live readout into the controls;
 * the timer starts on load and stops on unload. Refresh sets _refreshingLayout while it writes the
 * controls, so the change handlers it fires do not write those values back. User choices go to the
 * module through SetView, LowGlare and SetGates. The import and folder buttons pass the package
 * path to the shell.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin;

/// <summary>
/// SimHub settings panel for the Carbon custom dashboard.
/// </summary>
public partial class DashboardPanel : UserControl
{
    /// <summary>
    /// Invariant culture keeps number parsing and display independent of the user's locale, so
    /// "0.5" is accepted even where the comma is the decimal separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly DashboardModule _module;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True only while Refresh is writing the layout and low-glare controls; the selection and
    /// checkbox handlers skip their writes while it is set.
    /// </summary>
    private bool _refreshingLayout;
    /// <summary>
    /// View id whose preview image is loaded. It starts null, so the first Refresh always loads an
    /// image; after that a new bitmap is created only when the view id changes.
    /// </summary>
    private string _previewLayout;

    public DashboardPanel(DashboardModule module)
    {
        _module = module;
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += delegate { Refresh(); };
    }

    private void Panel_Loaded(object sender, RoutedEventArgs e)
    {
        // Both buttons need the package file, so they are disabled when it is absent and the text
        // names the path that was checked.
        bool packagePresent = System.IO.File.Exists(_module.PackagePath);
        ImportButton.IsEnabled = packagePresent;
        FolderButton.IsEnabled = packagePresent;
        ImportText.Text = packagePresent
            ? "The button opens the dashboard file with SimHub, which runs its own import. If you edit the dashboard in Dash Studio, work on a duplicate: a later import may replace the original."
            : "The dashboard file is missing from this install (" + _module.PackagePath +
                "). Reinstall SyvoNor or take the file from the release zip.";
        Refresh();
        _timer.Start();
    }

    private void Panel_Unloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
    }

    private void Refresh()
    {
        _refreshingLayout = true;
        try
        {
            // Any view id other than "pitbox" maps to index 0, the driver layout.
            LayoutChoice.SelectedIndex = _module.ViewId == "pitbox" ? 1 : 0;
            LowGlareChoice.IsChecked = _module.LowGlare;
        }
        finally
        {
            _refreshingLayout = false;
        }

        if (_previewLayout != _module.ViewId)
        {
            _previewLayout = _module.ViewId;
            LayoutPreview.Source = new BitmapImage(new Uri(
                "/SyvoNor;component/Assets/Dashboard/" +
                    (_previewLayout == "pitbox" ? "Pitbox" : "Driver") + ".png",
                UriKind.Relative));
        }

        LayoutDescription.Text = _module.ViewId == "pitbox"
            ? "Last five valid laps, consistency, recurring measured corner losses, completed splits and separate audio/driver outcomes."
            : "Carbon hardware, speed/gear/RPM, own-best delta, completed splits and a two-row cue LCD.";

        DashboardView view = _module.View;
        // A negative Rpm means no reading, and an empty Gear shows as "?". For example, Rpm 6500
        // and Gear "4" give "6500 rpm, gear 4, " followed by the shift state.
        string rpm = view.Rpm < 0
            ? "unavailable"
            : view.Rpm.ToString(Inv) + " rpm, gear " + (view.Gear.Length > 0 ? view.Gear : "?") + ", " + view.ShiftState;
        // An empty RecentKind means there is no recent item; otherwise the line reads like "Label:
        // text (3 s ago)".
        string recent = view.RecentKind.Length == 0
            ? "none"
            : view.RecentLabel + ": " + view.RecentText + " (" + view.RecentAgeS.ToString(Inv) + " s ago)";
        LiveText.Text =
            "Status    " + view.StatusText + "\n" +
            "RPM       " + rpm + "\n" +
            "Recent    " + recent;
    }

    private void LayoutChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the selection is cleared, and there is then no layout to apply.
        if (_refreshingLayout || LayoutChoice.SelectedIndex < 0) return;
        // Index 1 selects pitbox and every other index selects driver-v2. The Refresh that follows
        // updates the preview and description without waiting for the next tick.
        _module.SetView(LayoutChoice.SelectedIndex == 1
            ? "pitbox"
            : "driver-v2");
        Refresh();
    }

    private void LowGlare_Changed(object sender, RoutedEventArgs e)
    {
        if (!_refreshingLayout) _module.LowGlare = LowGlareChoice.IsChecked == true;
    }

    private void GatesApply_Click(object sender, RoutedEventArgs e)
    {
        var fractions = new System.Collections.Generic.List<double>();
        // Each comma-separated part must parse as an invariant float. Any bad part, including an
        // empty one left by a trailing comma, stops the apply before anything is saved; for
        // example, "0.25, 0.5, 1" gives 0.25, 0.5 and 1.
        foreach (string part in GateFractions.Text.Split(','))
        {
            double fraction;
            if (!double.TryParse(part.Trim(), System.Globalization.NumberStyles.Float, Inv, out fraction))
            {
                GateStatus.Text = "Enter comma-separated distance fractions, ending in 1.";
                return;
            }
            fractions.Add(fraction);
        }
        // The version is one higher than the module's current gates, or 1 when no gates are set.
        var gates = new DashboardGateConfiguration
        {
            TrackKey = GateTrack.Text.Trim(),
            Fractions = fractions.ToArray(),
            Version = (_module.Gates == null ? 0 : _module.Gates.Version) + 1
        };
        // The module is left unchanged when the configuration fails ValidFor for its own key or
        // when the key parses as unknown.
        if (!gates.ValidFor(gates.TrackKey) ||
            TrackKey.Parse(gates.TrackKey, "").IsUnknown)
        {
            GateStatus.Text = "Use a known layout key and 1–12 increasing fractions in (0,1], ending in 1.";
            return;
        }
        _module.SetGates(gates);
        GateStatus.Text = "Local gate version " + gates.Version +
            " saved; takes effect at the next lap boundary. Timing is calculated.";
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the file with its associated program. Any
            // exception is caught and shown, together with a manual import hint.
            Process.Start(new ProcessStartInfo(_module.PackagePath) { UseShellExecute = true });
            ImportText.Text = "Opened the dashboard file. Finish the import in SimHub, then look for SyvoNor Coach in Dash Studio.";
        }
        catch (Exception ex)
        {
            ImportText.Text = "Could not open the file (" + ex.Message +
                "). In SimHub, open Dash Studio and import " + _module.PackagePath + " from there.";
        }
    }

    private void FolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // /select opens Explorer with the file highlighted. The path is quoted so that spaces
            // in it do not split the argument.
            Process.Start("explorer.exe", "/select,\"" + _module.PackagePath + "\"");
        }
        catch (Exception ex)
        {
            ImportText.Text = "Could not open Explorer (" + ex.Message +
                "). The file is " + _module.PackagePath + ".";
        }
    }
}
