using SyvoNor.Core;
using SimHub.Plugins;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// The seam between the plugin host and its feature modules: settings and files,
    /// the engine, device I/O abstractions, the shared feedback channel, the
    /// loosely-typed quick-control bag, and the module service slots.
    /// </summary>
    public sealed class PluginContext
    {
        public BuildProvenance Provenance;
        public SyvoNorPlugin Plugin;
        public PluginManager PluginManager;
        public CoachSettings Settings;
        public CoachEngine Engine;
        public string SimHubFolder;
        public string PluginFolder;
        public string DataRoot;
        public FileStore Store;
        public FileStore BundledData;
        public FileStore DownloadedData;
        public CoachLog Log;
        public SwitchableBeepPlayer Beeps;
        public BrakePointSource BrakePoints;
        public FeedbackChannel Feedback;
        public QuickControls Quick;
        public AnalysisBag Slots;

        public void AttachProperty<T>(string name, System.Func<T> getter)
        {
            // Plugin must be set before any property is attached. The getter runs whenever the
            // host reads the property.
            Plugin.AttachDelegate(name, getter);
        }

        public void AddAction(string name, System.Action handler)
        {
            // The PluginManager and string arguments from the host are dropped, because handlers
            // take no arguments.
            Plugin.AddAction(name, delegate(PluginManager m, string d) { handler(); }, null);
        }

        public void SaveSettings()
        {
            // This saves the plugin's settings through SyvoNorPlugin.
            Plugin.SaveSettings();
        }
    }
}
