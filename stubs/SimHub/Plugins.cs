// Stands in for SimHub's plug-in API (SimHub.Plugins): the host program can't be had here.
// Only the members SyvoNor calls; getters and actions are kept by name so the host example and tests can read and start them.
using System;
using System.Collections.Generic;
using System.IO;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub
{
}

namespace SimHub.Plugins
{
    /// <summary>
    /// This stub keeps properties as getters that are read only when asked, and keeps actions in
    /// plain dictionaries. SimHub's PluginManager also shows properties in its own interface and
    /// lets actions be bound to controls.
    /// </summary>
    public class PluginManager
    {
        private readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>();
        private readonly Dictionary<string, Action<PluginManager, string>> _actions = new Dictionary<string, Action<PluginManager, string>>();

        public string CommonStoragePath { get; set; }

        public IEnumerable<string> PropertyNames { get { return _properties.Keys; } }
        public IEnumerable<string> ActionNames { get { return _actions.Keys; } }

        public string GetCommonStoragePath() { return CommonStoragePath ?? Path.Combine(AppContext.BaseDirectory, "PluginsData", "Common"); }
        public string GetCommonStoragePath(string name) { return Path.Combine(GetCommonStoragePath(), name); }

        public void SetProperty(string name, Func<object> getter) { _properties[name] = getter; }
        public void SetAction(string name, Action<PluginManager, string> action) { _actions[name] = action; }

        public object GetPropertyValue(string name)
        {
            Func<object> getter;
            return _properties.TryGetValue(name, out getter) ? getter() : null;
        }

        public bool TriggerAction(string name)
        {
            Action<PluginManager, string> action;
            if (!_actions.TryGetValue(name, out action)) return false;
            action(this, name);
            return true;
        }
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettings : IPlugin
    {
    }

    public interface IWPFSettingsV2 : IWPFSettings
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute { public PluginNameAttribute(string name) { Name = name; } public string Name { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string author) { Author = author; } public string Author { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string description) { Description = description; } public string Description { get; } }

    public static class PluginExtensions
    {
        public static void AttachDelegate<T>(this IPlugin plugin, string name, Func<T> getter)
        {
            plugin.PluginManager.SetProperty(name, () => getter());
        }

        public static void AddAction(this IPlugin plugin, string name, Action<PluginManager, string> start, Action<PluginManager, string> end = null)
        {
            plugin.PluginManager.SetAction(name, (m, a) => { start(m, a); end?.Invoke(m, a); });
        }

        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> create)
        {
            var path = SettingsPath(plugin, key);
            if (!File.Exists(path)) return create();
            try { return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? create(); }
            catch (JsonException) { return create(); }
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value)
        {
            var path = SettingsPath(plugin, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static string SettingsPath(IPlugin plugin, string key)
        {
            var folder = Path.GetDirectoryName(plugin.GetType().Assembly.Location) ?? ".";
            return Path.Combine(folder, "PluginsData", "Common", plugin.GetType().Name + "." + key + ".json");
        }
    }
}

namespace SimHub.Logging
{
    public static class Current
    {
        /// <summary>
        /// Messages go to the console here; in SimHub this logger writes to SimHub's log files.
        /// </summary>
        public static void Info(string message) { Console.WriteLine("INFO  " + message); }
        public static void Warn(string message) { Console.WriteLine("WARN  " + message); }
        public static void Error(string message) { Console.WriteLine("ERROR " + message); }
    }
}
