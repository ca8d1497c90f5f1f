/*
 * Wires the cue marker. Init creates the CueMarkerStore, publishes it in the context slots, and
 * attaches state properties and the ReportCueProblem action. ConfigureServices relies on the store
 * and telemetry module found in Init to build the CueMarkerAnalyzer. It hooks that analyzer into
 * brake cues, the feedback queue's lifecycle, host diagnostic values and telemetry capture marks.
 * CreateAnalyzers hands the analyzer to the engine, and OnEngineCreated keeps the board for
 * Status. Without an analyzer, reporting a problem only stamps a time, so the acknowledgment
 * properties show V1Text for four seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// The cue marker's receiving end. It owns the capture store and builds the marker analyzer
    /// from live services.
    /// </summary>
    public sealed class CueMarkerModule : PluginModule
    {
        const string V1Text = "Cue marker needs the v2 pipeline";

        /// <summary>
        /// A single static monotonic clock shared by all instances; the acknowledgment window is
        /// measured in its milliseconds.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        PluginContext _ctx;
        volatile StatusBoard _board;
        volatile CueMarkerAnalyzer _analyzer;
        CueMarkerStore _store;
        TelemetryModule _telemetry;
        /// <summary>
        /// Half of long.MinValue means elapsed minus this stays far above 4000 without overflowing,
        /// so the acknowledgment starts inactive; long.MinValue itself would overflow the
        /// subtraction.
        /// </summary>
        long _v1AckMs = long.MinValue / 2;

        public override string Name { get { return "Cue marker"; } }
        public override int Order { get { return 98; } }
        public override SettingsTab PanelTab { get { return SettingsTab.References; } }
        public CueMarkerStore Store { get { return _store; } }
        public CueMarkerAnalyzer Analyzer { get { return _analyzer; } }

        public CueMarkerStatus Status()
        {
            return _board?.Get<CueMarkerStatus>();
        }

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            // Null when there is no plugin or no TelemetryModule is registered.
            _telemetry = ctx.Plugin == null ? null : ctx.Plugin.Modules.OfType<TelemetryModule>().FirstOrDefault();
            // Empty when the assembly has no version.
            string version = typeof(SyvoNorPlugin).Assembly.GetName().Version == null
                ? "" : typeof(SyvoNorPlugin).Assembly.GetName().Version.ToString();
            _store = new CueMarkerStore(ctx.Store, ctx.Settings, ctx.Log, version)
            {
                SimHubVersion = _telemetry == null ? "" : _telemetry.SimHubVersion,
            };
            // Publishes the store in the shared slots so other modules can fetch it by type.
            ctx.Slots?.Set(_store);
            ctx.AttachProperty("CueMarkerState", () => State());
            ctx.AttachProperty("CueMarkerAck", () => AckActive());
            ctx.AttachProperty("CueMarkerAckText", () => AckText());
            ctx.AttachProperty("CueMarkerCount", () => Status()?.Count ?? 0);
            // Reads 0 until ConfigureServices has built the analyzer.
            ctx.AttachProperty("CueMarkerPending", () => _analyzer?.Pending ?? 0);
            ctx.AttachProperty("CueMarkerBuffering", () => _analyzer != null && _analyzer.BufferActive);
            ctx.AddAction("ReportCueProblem", () => ReportCueProblem("action"));
        }

        public override void ConfigureServices(PluginContext ctx, CoachServices services)
        {
            var analyzer = new CueMarkerAnalyzer(ctx.Settings, _store,
                ctx.Slots == null ? null : ctx.Slots.Get<SessionJournal>());
            var settings = ctx.Settings;
            var plugin = ctx.Plugin;
            var quick = ctx.Quick;
            var telemetry = _telemetry;
            string simHub = telemetry != null ? telemetry.SimHubVersion : "";
            if (quick != null)
            {
                // Assignment replaces any observer already set on the quick service.
                quick.CueObserver = analyzer.OnBrakeCue;
            }
            var queue = ctx.Feedback as FeedbackQueue;
            if (queue != null)
            {
                var earlier = queue.Lifecycle;
                // Chains onto an existing lifecycle handler rather than replacing it; the finally
                // block makes the analyzer see every event even if the earlier handler throws,
                // after which the exception still propagates.
                queue.Lifecycle = earlier == null ? (Action<FeedbackLifecycleEvent>)analyzer.OnFeedback : delegate(FeedbackLifecycleEvent ev)
                {
                    try { earlier(ev); } finally { analyzer.OnFeedback(ev); }
                };
                // Evaluated at call time, so the analyzer sees the queue's current mute state.
                analyzer.CoachingMuted = delegate { return queue.Muted; };
            }
            // Builds a fresh list on each call, reading adapter, capture and audio state at that
            // moment; only the SimHub version was captured once above.
            analyzer.HostValues = delegate
            {
                var adapter = plugin == null ? null : plugin.Adapter;
                var capture = telemetry == null ? null : telemetry.Capture;
                return new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("context.simHubVersion", simHub),
                    new KeyValuePair<string, string>("telemetry.adapter", adapter == null ? "" : adapter.StatusText),
                    new KeyValuePair<string, string>("telemetry.fullCapture", capture != null && capture.Recording ? capture.CurrentFile : "off"),
                    new KeyValuePair<string, string>("audio.brakeCuesMuted",
                        quick != null && quick.Snapshot().BrakeCuesMuted ? "true" : "false"),
                    new KeyValuePair<string, string>("audio.outputKind",
                        string.IsNullOrWhiteSpace(settings.OutputDeviceName)
                            ? "default device" : "selected device"),
                    new KeyValuePair<string, string>("local.audio.output",
                        plugin == null ? "" : plugin.AudioStatus),
                };
            };
            analyzer.CaptureMark = delegate(string text)
            {
                // Marks are dropped silently when there is no telemetry module or capture.
                if (telemetry != null && telemetry.Capture != null)
                {
                    telemetry.Capture.Mark(text);
                }
            };
            _analyzer = analyzer;
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            var analyzer = _analyzer;
            // An empty set when ConfigureServices has not built an analyzer.
            return analyzer == null ? new CoachAnalyzer[0] : new CoachAnalyzer[] { analyzer };
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _board = engine.Board;
        }

        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            // A running game with new data lets the analyzer expire an old request; any other
            // frame counts as the game being stopped.
            if (data.GameRunning && data.NewData != null)
            {
                _analyzer?.ExpireStaleRequest();
                return;
            }
            _analyzer?.NoteGameStopped();
        }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            return new CueMarkerPanel(ctx, this);
        }

        public CueMarkerResult ReportCueProblem(string source)
        {
            var analyzer = _analyzer;
            if (analyzer != null)
            {
                return analyzer.RequestMark(source);
            }
            // Interlocked keeps the 64-bit write atomic; it is paired with Interlocked.Read in
            // AckActive.
            Interlocked.Exchange(ref _v1AckMs, Clock.ElapsedMilliseconds);
            return CueMarkerResult.Unavailable;
        }

        public string State() { var analyzer = _analyzer; return analyzer == null ? "Unavailable" : analyzer.State; }

        public bool AckActive()
        {
            var analyzer = _analyzer;
            // Example: a report stamped at 10000 ms is active at 13999 (difference 3999) and
            // inactive from 14000.
            return analyzer == null ? Clock.ElapsedMilliseconds - Interlocked.Read(ref _v1AckMs) < 4000
                : analyzer.AckActive;
        }

        public string AckText()
        {
            var analyzer = _analyzer;
            if (analyzer != null)
            {
                // Text is shown only while the acknowledgment is active, otherwise empty.
                return analyzer.AckActive ? analyzer.AckText : "";
            }
            return AckActive() ? V1Text : "";
        }

        public override void Dispose()
        {
            try
            {
                var analyzer = _analyzer;
                if (analyzer != null)
                {
                    // Shutdown is where open markers get stored, per the warning below; failures
                    // are logged and swallowed so Dispose does not throw.
                    analyzer.Shutdown();
                }
            }
            catch (Exception e)
            {
                var ctx = _ctx;
                if (ctx != null && ctx.Log != null)
                {
                    ctx.Log.Warn("cue marker: storing the open markers failed: " + e.Message);
                }
            }
        }
    }
}
