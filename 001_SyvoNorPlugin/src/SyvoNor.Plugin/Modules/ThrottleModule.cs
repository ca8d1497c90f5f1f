using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>Relays the core ThrottleAnalyzer's ThrottleStatus as plugin properties and a settings panel.</summary>
    public sealed class ThrottleModule : PluginModule
    {
        // Snapshotted in OnEngineCreated so readers use one stable reference.
        StatusBoard _board;

        public override string Name { get { return "Throttle"; } }
        public override int Order { get { return 60; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Coaching; } }

        /// <summary>The latest value the core ThrottleAnalyzer published, read from the engine's status board. Null before the board exists or while the analyzer has no published value yet.</summary>
        public SyvoNor.Core.ThrottleStatus Status
        {
            get { StatusBoard b = System.Threading.Volatile.Read(ref _board); return b == null ? null : b.Get<SyvoNor.Core.ThrottleStatus>(); }
        }

        public override void Init(PluginContext ctx)
        {
            ctx.AttachProperty("LastThrottlePickupDeltaM", () => SignedOrZero(Status?.PickupDeltaM ?? double.NaN, 1));
            ctx.AttachProperty("LastFullThrottleDeltaM", () => SignedOrZero(Status?.FullDeltaM ?? double.NaN, 1));
            ctx.AttachProperty("LastThrottleSmoothness", () => OrMinusOne(Status?.Smoothness ?? double.NaN, 2));
            ctx.AttachProperty("LapTcsActivePct", () => OrMinusOne(Status?.TcsActivePct ?? double.NaN, 1));
            ctx.AttachProperty("LapWheelspinEvents", () => Status?.WheelspinEvents ?? 0);
            ctx.AttachProperty("LapCoastingPct", () => OrMinusOne(Status?.CoastingPct ?? double.NaN, 1));
            ctx.AttachProperty("LapFullThrottlePct", () => OrMinusOne(Status?.FullThrottlePct ?? double.NaN, 1));
        }

        // Returns the core analyzer so it joins the shared engine.
        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            return new CoachAnalyzer[] { new ThrottleAnalyzer(ctx.Settings) };
        }

        // Snapshot the board here so readers use one stable reference.
        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            System.Threading.Volatile.Write(ref _board, (engine != null && engine.Services != null) ? engine.Board : null);
        }

        // Non-finite values display as 0.
        internal static double SignedOrZero(double value, int digits)
        {
            return IsFinite(value) ? Math.Round(value, digits) : 0.0;
        }

        // Non-finite values display as -1.
        internal static double OrMinusOne(double value, int digits)
        {
            return IsFinite(value) ? Math.Round(value, digits) : -1.0;
        }

        static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            return new ThrottlePanel(ctx, this);
        }
    }
}
