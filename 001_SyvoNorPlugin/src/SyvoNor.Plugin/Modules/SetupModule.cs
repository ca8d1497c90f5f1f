using System;
using System.Linq;
using System.Windows.Controls;
using System.Collections.Generic;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    public sealed class SetupModule : PluginModule
    {
        private PluginContext _ctx;
        private SetupRuleTable _rules;
        private SetupAdvisor _advisor;
        private HandlingAnalyzer _handling;
        private SetupAdvisorAnalyzer _analyzer;
        /// <summary>
        /// Written once the engine exists and read from panel and property threads; a null value
        /// means the v2 status is not available yet.
        /// </summary>
        private volatile CoachEngine _engine;
        private volatile bool _appliedRequested;
        private volatile bool _skippedRequested;

        public override string Name { get { return "Setup"; } }
        public override int Order { get { return 80; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Setup; } }

        internal CoachSettings Settings { get { return _ctx.Settings; } }
        internal PluginContext Context { get { return _ctx; } }
        internal string RulesReport { get; private set; } = "";

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            string report;
            _rules = SetupRuleTable.Load(ctx.BundledData, ctx.DownloadedData, out report);
            RulesReport = report;
            // The load report is the user's only visibility into a bad download,
            // so it goes to the log.
            foreach (string line in report.Split('\n'))
            {
                // Lines carrying the ordinal "problem:" marker are logged as warnings; every other
                // line is logged as info.
                if (line.IndexOf("problem:", StringComparison.Ordinal) >= 0)
                    ctx.Log.Warn(line.Trim());
                else
                    ctx.Log.Info(line.Trim());
            }
            _advisor = new SetupAdvisor(_rules, ctx.Settings);
            _handling = new HandlingAnalyzer(ctx.Settings);
            _analyzer = new SetupAdvisorAnalyzer(_advisor, ctx.Settings);
            // Reference capture targets "what the Setup tab shows" through these.
            ctx.Slots.Set(_rules);
            ctx.Slots.Set(_advisor);
            // Before the engine board exists, Status() is null and the properties report 0 or
            // empty. The regulation instead falls back to the current setting.
            ctx.AttachProperty<int>("SetupAdviceCount",
                () => { SetupStatus s = Status(); return s == null ? 0 : s.AdviceCount; });
            ctx.AttachProperty<string>("TopSetupAdvice",
                () => { SetupStatus s = Status(); return s == null ? "" : (s.TopAdvice ?? ""); });
            ctx.AttachProperty<string>("TopSetupConfidence",
                () => { SetupStatus s = Status(); return s == null ? "" : (s.TopConfidence ?? ""); });
            ctx.AttachProperty<string>("SetupPendingChange",
                () => { SetupStatus s = Status(); return s == null ? "" : (s.PendingChange ?? ""); });
            ctx.AttachProperty<string>("SetupVerifyState",
                () => { SetupStatus s = Status(); return s == null ? "" : (s.VerifyText ?? ""); });
            ctx.AttachProperty<string>("SetupRegulation",
                () => { SetupStatus s = Status(); return s == null ? EffectiveRegulation() : (s.Regulation ?? ""); });
            ctx.AttachProperty<string>("HandlingSummary",
                () => { SetupStatus s = Status(); return s == null ? "" : (s.HandlingSummary ?? ""); });
            ctx.AddAction("SetupAdviceApplied", () => _appliedRequested = true);
            ctx.AddAction("SetupAdviceSkipped", () => _skippedRequested = true);
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            return new CoachAnalyzer[] { _handling, _analyzer };
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _engine = engine;
        }

        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            // Button presses are captured as requests and marshalled to the
            // coach thread here.
            if (_appliedRequested)
            {
                // The flag is cleared before the status is read. The advice ID is taken when the
                // coach thread services the press, not when the button was pressed.
                _appliedRequested = false;
                SetupStatus s = Status();
                if (s != null)
                    PostApplied(s.TopAdviceId);
            }
            if (_skippedRequested)
            {
                _skippedRequested = false;
                SetupStatus s = Status();
                if (s != null)
                    PostSkipped(s.TopAdviceId);
            }
        }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            return new SetupPanel(this);
        }

        internal SetupStatus Status()
        {
            CoachEngine engine = _engine;
            return engine != null && engine.Board != null ? engine.Board.Get<SetupStatus>() : null;
        }

        internal bool V2Active { get { CoachEngine e = _engine; return e != null && e.Services != null; } }

        /// <summary>The three lifecycle messages the Setup tab sends. They only make
        /// sense once the v2 pipeline is running, so a missing engine posts nothing.</summary>
        internal void PostApplied(string adviceId)
        {
            Post(adviceId, id =>
            {
                // The ID is resolved against the advisor's current list on the coach thread. If
                // that advice has gone by then, nothing is recorded.
                SetupAdvice advice = _advisor.Current.FirstOrDefault(a => a.Id == id);
                if (advice == null || advice.Rule == null)
                    return;   // handling advice has no setting to stamp
                // The car key and era may be null when the references or services are not set.
                string carKey = _engine?.Services?.References?.Car?.Key;
                string era = _engine?.Services?.PhysicsEra;
                SetupSheetValue current = SetupSheet.Load(_ctx.Store, carKey, era, advice.Rule.Setting);
                SetupAdjustment adjustment =
                    SetupAdjustment.Describe(advice.Rule, current, Settings.SetupRegulation, current?.GameVersion);
                if (!adjustment.Applicable)
                {
                    _ctx.Log.Warn("Setup application not recorded: " + adjustment.Restriction);
                    return;   // claiming an applied change that never happened would poison the verdict
                }
                // Only an applicable adjustment is recorded, together with its UTC time and
                // description.
                _analyzer.MarkApplied(id, DateTime.UtcNow, adjustment.Text);
            });
        }

        internal void PostSkipped(string adviceId)
        {
            Post(adviceId, id =>
            {
                _analyzer.MarkSkipped(id, DateTime.UtcNow);
            });
        }

        internal void PostReverted(string adviceId)
        {
            Post(adviceId, id =>
            {
                _analyzer.MarkReverted(id, DateTime.UtcNow);
            });
        }

        internal void SaveSettings()
        {
            // Settings are persisted first; the analyzer's copy is refreshed afterwards.
            _ctx.SaveSettings();
            CoachEngine engine = _engine;
            if (engine != null && engine.Services != null)
            {
                // The settings object is live, but the analyzer reads its
                // settings on the coach thread.
                engine.Post(() => _analyzer.RefreshSettings());
            }
        }

        private void Post(string adviceId, Action<string> work)
        {
            CoachEngine engine = _engine;
            // With no engine, no v2 services or an empty advice ID, nothing is posted.
            if (engine == null || engine.Services == null || string.IsNullOrEmpty(adviceId))
                return;
            engine.Post(() => work(adviceId));
        }

        /// <summary>
        /// Used only when no SetupStatus exists yet. Any value not listed here is reported as
        /// "Free".
        /// </summary>
        private string EffectiveRegulation()
        {
            switch (_ctx.Settings.SetupRegulation)
            {
                case SetupRegulation.BrakeBalanceOnly: return "BrakeBalanceOnly";
                case SetupRegulation.Fixed: return "Fixed";
                case SetupRegulation.SuspensionDiffBrakeBalance: return "SuspensionDiffBrakeBalance";
                default: return "Free";
            }
        }
    }
}
