// Does SimHub's part for the SyvoNor plug-in here, where SimHub can't run: creates the PluginManager and
// the plug-in, calls Init, turns each row of a telemetry CSV into GameData and calls DataUpdate at the
// pace of the rows' TimeMs column, starts the action a row names, prints the properties at each lap
// change and at the end, and calls End.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameReaderCommon;
using GTReader;
using SimHub.Plugins;
using SyvoNor.Plugin;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("Usage: SimHubHost <telemetry.csv>"); return 2; }
        var lines = File.ReadAllLines(args[0]).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToArray();
        string[] header = lines[0].Split(',').Select(h => h.Trim()).ToArray();
        var manager = new PluginManager();
        var plugin = new SyvoNorPlugin { PluginManager = manager };
        plugin.Init(manager);
        var clock = Stopwatch.StartNew();
        double firstMs = double.NaN;
        int lastLap = int.MinValue;
        foreach (var line in lines.Skip(1))
        {
            string[] cells = line.Split(',');
            var status = new StatusDataBase();
            var packet = new GTPacket();
            // Every row claims Gran Turismo 7 is running unless a Game. column sets otherwise;
            // SimHub reports the game it actually reads.
            var data = new GameData { GameName = "GranTurismo7", GameRunning = true, NewData = status };
            status.RawData = packet;
            string action = null;
            double timeMs = 0;
            for (int i = 0; i < header.Length && i < cells.Length; i++)
            {
                string name = header[i], value = cells[i].Trim();
                if (value.Length == 0) continue;
                if (name == "TimeMs") timeMs = double.Parse(value, CultureInfo.InvariantCulture);
                else if (name == "Action") action = value;
                else if (name.StartsWith("Game.")) Set(data, name.Substring(5), value);
                else if (name.StartsWith("Raw.")) Set(packet, name.Substring(4), value);
                else if (!Set(status, name, value)) Set(packet, name, value);
            }
            if (double.IsNaN(firstMs)) firstMs = timeMs;
            // SimHub calls DataUpdate from its own steady update loop and reads no CSV. Here each
            // row makes one call once the stopwatch reaches the row's TimeMs minus the first row's
            // TimeMs. There is no wait once the host falls behind: with firstMs 1000, a row at
            // 1500 and 420 ms elapsed, it sleeps 80 ms.
            double wait = timeMs - firstMs - clock.Elapsed.TotalMilliseconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
            plugin.DataUpdate(manager, ref data);
            if (action != null && !manager.TriggerAction(action)) Console.WriteLine("unknown action " + action);
            if (status.CurrentLap != lastLap) { if (lastLap != int.MinValue) Print(manager, "lap " + status.CurrentLap); lastLap = status.CurrentLap; }
        }
        Print(manager, "end");
        plugin.End(manager);
        return 0;
    }

    // Sets a member path such as "SpeedKmh", "Position.X" or "Wheel_RevPerSecond[0]"; returns false when the path doesn't exist.
    static bool Set(object target, string path, string value)
    {
        string[] parts = path.Split('.');
        var head = Member(target.GetType(), parts[0].Split('[')[0]);
        if (head == null) return false;
        object current = Get(head, target);
        if (parts.Length > 1) { object boxed = current; Set(boxed, string.Join(".", parts.Skip(1)), value); Put(head, target, boxed); }
        else if (parts[0].Contains('[')) ((Array)current).SetValue(Convert(current.GetType().GetElementType(), value), int.Parse(parts[0].Split('[', ']')[1]));
        else Put(head, target, Convert(Type(head), value));
        return true;
    }

    static MemberInfo Member(Type t, string name) { return (MemberInfo)t.GetProperty(name) ?? t.GetField(name); }
    static Type Type(MemberInfo m) { return m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType; }
    static object Get(MemberInfo m, object o) { return m is PropertyInfo p ? p.GetValue(o) : ((FieldInfo)m).GetValue(o); }
    static void Put(MemberInfo m, object o, object v) { if (m is PropertyInfo p) p.SetValue(o, v); else ((FieldInfo)m).SetValue(o, v); }

    static object Convert(Type t, string v)
    {
        if (t == typeof(TimeSpan)) return TimeSpan.FromMilliseconds(double.Parse(v, CultureInfo.InvariantCulture));
        if (t == typeof(bool)) return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        if (t == typeof(string)) return v;
        if (t == typeof(char[])) return v.ToCharArray();
        return System.Convert.ChangeType(double.Parse(v, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
    }

    static void Print(PluginManager manager, string when)
    {
        Console.WriteLine("--- " + when);
        foreach (var name in manager.PropertyNames.OrderBy(n => n, StringComparer.Ordinal))
        {
            object v;
            try { v = manager.GetPropertyValue(name); } catch (Exception ex) { v = "(" + ex.GetType().Name + ")"; }
            Console.WriteLine(name + " = " + System.Convert.ToString(v, CultureInfo.InvariantCulture));
        }
    }
}
