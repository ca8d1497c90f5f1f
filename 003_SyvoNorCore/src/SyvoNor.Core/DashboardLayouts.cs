/*
 * Maps any layout other than cockpit panel or pit wall to race display, then derives the display
 * label and the next layout in a three-step cycle from that normalized value.
 */
namespace SyvoNor.Core;

public static class DashboardLayouts
{
    public static DashboardLayout Normalize(DashboardLayout layout) =>
        layout is DashboardLayout.CockpitPanel or DashboardLayout.PitWall
            ? layout
            : DashboardLayout.RaceDisplay;

    public static DashboardLayout Next(DashboardLayout layout) =>
        (DashboardLayout)(((int)Normalize(layout) + 1) % 3);

    public static string Label(DashboardLayout layout) => Normalize(layout) switch
    {
        DashboardLayout.CockpitPanel => "Cockpit panel",
        DashboardLayout.PitWall => "Pit wall",
        _ => "Race display"
    };
}
