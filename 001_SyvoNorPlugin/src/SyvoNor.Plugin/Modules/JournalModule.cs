/*
 * Wires per-session lap memory into the plugin. Init creates the SessionJournal, shares it through
 * the module slots, and publishes dash properties from the JournalStatus board row.
 * ConfigureServices creates the JournalAnalyzer and connects it to feedback queue lifecycle
 * events. OnEngineCreated attaches it to grade and decision callbacks from the braking modules.
 * Game stop, manual end and Dispose each forward to the analyzer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SimHub.Plugins;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Session-memory wiring: the journal analyzer is fed from the braking
    /// modules and the feedback lifecycle, the engine board carries its
    /// status rows, journal properties and an end-session action are
    /// published, and the panel reads the board row.
    /// </summary>
    public sealed class JournalModule : PluginModule
    {
        PluginContext _ctx;
        volatile StatusBoard _board;
        /// <summary>
        /// Null until ConfigureServices runs, so every later use reads it into a local and checks
        /// for null.
        /// </summary>
        volatile JournalAnalyzer _analyzer;
        SessionJournal _journal;

        public override string Name { get { return "Journal"; } }

        public override int Order { get { return 97; } }

        public override SettingsTab PanelTab { get { return SettingsTab.References; } }

        public SessionJournal Journal { get { return _journal; } }

        public JournalAnalyzer Analyzer { get { return _analyzer; } }

        /// <summary>
        /// These accessors return null until OnEngineCreated has captured the board, and also while
        /// the row has not been published.
        /// </summary>
        public JournalStatus Status() { return _board == null ? null : _board.Get<JournalStatus>(); }

        public IdentityStatus Identity() { return _board == null ? null : _board.Get<IdentityStatus>(); }

        public CarLiveStatus Car() { return _board == null ? null : _board.Get<CarLiveStatus>(); }

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            var pluginVersion = ctx.Provenance?.AssemblyVersion ?? "unknown";
            _journal = new SessionJournal(ctx.Store, ctx.Settings, ctx.Log, pluginVersion,
                null, ctx.Provenance);
            ctx.Slots?.Set(_journal);
            ctx.AttachProperty("JournalState", () =>
            {
                // Shows "Off" or "Waiting" before the analyzer has published a row.
                var row = Status();
                // A published row with a null State also falls back to "Waiting" or "Off",
                // depending on JournalEnabled.
                return (row == null ? null : row.State)
                    ?? (ctx.Settings.JournalEnabled ? "Waiting" : "Off");
            });
            ctx.AttachProperty("JournalSessionId", () => { var row = Status(); return row == null ? "" : row.SessionId ?? ""; });
            ctx.AttachProperty("JournalSessionLaps", () => { var row = Status(); return row == null ? 0 : row.Laps; });
            ctx.AttachProperty("JournalCountedLaps", () => { var row = Status(); return row == null ? 0 : row.CountedLaps; });
            ctx.AttachProperty("JournalBestLapS", () => { var row = Status(); return Seconds(row == null ? -1 : row.BestMs); });
            ctx.AttachProperty("JournalTypicalLapS", () => { var row = Status(); return Seconds(row == null ? -1 : row.TypicalMs); });
            ctx.AttachProperty("JournalConsistencyS", () => { var row = Status(); return Seconds(row == null ? -1 : row.ConsistencyMs); });
            ctx.AttachProperty("JournalTopOpportunity", () => { var row = Status(); return row == null ? "" : row.TopOpportunity ?? ""; });
            ctx.AttachProperty("JournalPreviousFocus", () => { var row = Status(); return row == null ? "" : row.PreviousFocus ?? ""; });
            ctx.AttachProperty("JournalComparableSessions", () => { var row = Status(); return row == null ? 0 : row.ComparableSessions; });
            ctx.AttachProperty("JournalSessionCount", () => { var row = Status(); return row == null ? 0 : row.SessionCount; });
            ctx.AddAction("JournalEndSession", EndSession);
        }

        /// <summary>
        /// Positive times become seconds rounded to three decimals, so 83456 ms gives 83.456. Zero
        /// or negative values, including the missing-row -1, give -1.
        /// </summary>
        static double Seconds(int ms) { return ms > 0 ? Math.Round(ms / 1000.0, 3) : -1.0; }

        public override void ConfigureServices(PluginContext ctx, CoachServices services)
        {
            var analyzer = new JournalAnalyzer(ctx.Settings, _journal);
            _analyzer = analyzer;
            // The lifecycle hook is set only when the shared channel is actually a FeedbackQueue.
            // Any other channel, or none, leaves feedback events unrecorded.
            if (ctx.Feedback is FeedbackQueue queue)
                queue.Lifecycle = analyzer.OnFeedback;
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            var analyzer = _analyzer;
            // With no analyzer, an empty array is returned so the engine receives no journal
            // analyzer.
            return analyzer == null ? new CoachAnalyzer[0] : new CoachAnalyzer[] { analyzer };
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _board = engine.Board;
            var analyzer = _analyzer;
            if (analyzer == null || ctx.Plugin == null) return;
            foreach (var module in ctx.Plugin.Modules)
            {
                // Assignment replaces any GradeObserved handler already set. DecisionRecorded
                // below is an event, and += adds to its existing subscribers.
                if (module is BrakingModule braking && braking.Analyzer != null)
                    braking.Analyzer.GradeObserved = analyzer.OnBrakeGrade;
                if (module is AdaptiveBrakingModule adaptive && adaptive.Analyzer != null)
                    adaptive.Analyzer.DecisionRecorded += analyzer.OnAdaptiveDecision;
            }
        }

        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            // Returns while the game is running with fresh data. Otherwise NoteGameStopped is
            // called, and this repeats on every poll while the game stays stopped.
            if (data.GameRunning && data.NewData != null) return;
            var analyzer = _analyzer;
            if (analyzer != null) analyzer.NoteGameStopped();
        }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            return new JournalPanel(ctx, this);
        }

        public void EndSession()
        {
            var analyzer = _analyzer;
            // Does nothing when no analyzer was created.
            if (analyzer != null) analyzer.EndSession();
        }

        public override void Dispose()
        {
            // A failure while closing the session is logged as a warning and not rethrown, so
            // plugin shutdown continues.
            try
            {
                var analyzer = _analyzer;
                if (analyzer != null) analyzer.Shutdown();
            }
            catch (Exception e)
            {
                if (_ctx != null && _ctx.Log != null) _ctx.Log.Warn("journal: closing the session failed: " + e.Message);
            }
        }
    }
}
