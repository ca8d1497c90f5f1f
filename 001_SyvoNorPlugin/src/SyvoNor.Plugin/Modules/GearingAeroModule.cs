using System;
using System.Collections.Generic;
using System.Windows.Controls;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// The gearing/aero coaching surface: the advice and the StatusBoard
    /// properties the dash reads. The analyzer is a plain CoachAnalyzer and
    /// the advice refresh is posted to the engine, so the board publish
    /// stays on the poll thread.
    /// </summary>
    public sealed class GearingAeroModule : PluginModule
    {
        public override string Name { get { return "GearingAero"; } }
        public override int Order { get { return 90; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Setup; } }

        // The engine is created after the panel, so the panel reads it
        // through this hook rather than by holding the instance.
        volatile CoachEngine _engine;

        public override void Init(PluginContext ctx)
        {
            ctx.AttachProperty("LapRevLimiterHits", () =>
            {
                var s = Status();
                // The hit count reports 0, not -1, when there is no status.
                return s == null ? 0 : s.RevLimiterHits;
            });
            ctx.AttachProperty("LapTopSpeedKmh", () => Rounded(Status(), s => s.TopSpeedKmh, 1));
            ctx.AttachProperty("FinalDriveRatio", () => Rounded(Status(), s => s.FinalDrive, 3));
            ctx.AttachProperty("LimiterRpm", () => Rounded(Status(), s => s.LimiterRpm, 0));
            ctx.AttachProperty("GearingAdvice", () =>
            {
                var s = Status();
                // Null advice is published as an empty string, so the dash never receives null.
                return s == null ? "" : s.GearingAdvice ?? "";
            });
            ctx.AttachProperty("AeroAdvice", () =>
            {
                var s = Status();
                return s == null ? "" : s.AeroAdvice ?? "";
            });
        }

        volatile SetupAdvisor _advisor;
        GearingAnalyzer _gearing;

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            // The advisor is optional. Both analyzers are still built with a null advisor and only
            // the advice is lost.
            _advisor = ctx.Slots == null ? null : ctx.Slots.Get<SetupAdvisor>();
            if (_advisor == null && ctx.Log != null)
                ctx.Log.Warn("GearingAero: no setup advisor in the module slots; gearing and aero measurements run, advice is off");
            _gearing = new GearingAnalyzer(ctx.Settings, _advisor);
            var aero = new AeroAnalyzer(ctx.Settings, _advisor);
            // AfterEngineUpdate does nothing until this delegate is set.
            _refresh = _gearing.RefreshAdviceStatus;
            return new CoachAnalyzer[] { _gearing, aero };
        }

        volatile Action _refresh;
        SetupAdvice[] _lastSeenAdvice;

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine) { _engine = engine; }

        // Posts the snapshot refresh to the engine, and only when the advisor
        // produced a new Current array, so the board publish lands on the
        // poll thread.
        public override void AfterEngineUpdate(PluginContext ctx, GameData data, TelemetryFrame frame)
        {
            // Each volatile field is read once into a local so the null checks and the later use
            // see the same instance.
            var engine = _engine;
            var advisor = _advisor;
            var refresh = _refresh;
            if (engine == null || advisor == null || refresh == null) return;
            if (engine.Services == null) return;

            var current = advisor.Current;
            // Array identity, not contents, marks new advice: a fresh array with the same entries
            // still posts a refresh. A null Current matches the initial null and posts nothing.
            if (ReferenceEquals(current, _lastSeenAdvice)) return;
            // This is recorded only after every precondition passes, so advice that appeared
            // before the engine had services is still posted once they exist.
            _lastSeenAdvice = current;
            engine.Post(refresh);
        }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            // A getter is passed because the engine does not exist yet when the panel is built.
            return new GearingAeroPanel(ctx, () => _engine);
        }

        GearingAeroStatus Status()
        {
            var engine = _engine;
            return engine == null ? null : engine.Board.Get<GearingAeroStatus>();
        }

        static double Rounded(GearingAeroStatus s, Func<GearingAeroStatus, double> pick, int digits)
        {
            // -1 is the dash's "no value" marker, both when no status is published yet and for NaN
            // or infinity. Example: 312.46 with 1 digit gives 312.5.
            if (s == null) return -1;
            double v = pick(s);
            return double.IsNaN(v) || double.IsInfinity(v) ? -1 : Math.Round(v, digits);
        }
    }
}
