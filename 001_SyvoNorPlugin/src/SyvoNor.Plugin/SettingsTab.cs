/*
 * Fixed integer values for five settings sections, Audio 0 through Diagnostics 4.
 */
namespace SyvoNor.Plugin
{
    public enum SettingsTab
    {
        Audio = 0,
        References = 1,
        Coaching = 2,
        Setup = 3,
        Diagnostics = 4,
    }
}
