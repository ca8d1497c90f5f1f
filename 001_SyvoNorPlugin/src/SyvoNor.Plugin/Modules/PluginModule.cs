using System.Collections.Generic;
using System.Windows.Controls;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// One responsibility inside SyvoNorPlugin: lifecycle hooks plus the
    /// optional settings panel. SyvoNorPlugin forwards every hook to the
    /// registered modules in order.
    /// </summary>
    public abstract class PluginModule : System.IDisposable
    {
        public abstract string Name { get; }
        /// <summary>
        /// SyvoNorPlugin forwards each hook to modules in this order.
        /// </summary>
        public abstract int Order { get; }

        public virtual void Init(PluginContext ctx) { }
        public virtual void ConfigureServices(PluginContext ctx, CoachServices services) { }
        /// <summary>
        /// The default is an empty array rather than null, so callers can enumerate the result
        /// without a check.
        /// </summary>
        public virtual IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx) { return new CoachAnalyzer[0]; }
        public virtual void OnEngineCreated(PluginContext ctx, CoachEngine engine) { }
        public virtual void BeforeEngineUpdate(PluginContext ctx, GameData data) { }
        public virtual void AfterEngineUpdate(PluginContext ctx, GameData data, TelemetryFrame frame) { }
        /// <summary>
        /// Null means the module has no settings panel.
        /// </summary>
        public virtual UserControl CreatePanel(PluginContext ctx) { return null; }
        public virtual SettingsTab PanelTab { get { return SettingsTab.Coaching; } }
        public virtual void Dispose() { }
    }
}
