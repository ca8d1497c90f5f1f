#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Controls;
using GameReaderCommon;
using SyvoNor.Core;
using SimHub.Plugins;

namespace SyvoNor.Plugin
{
    // =====================================================================
    // BrakingModule
    // =====================================================================

    /// <summary>
    /// Owns the Braking slice: the shared <see cref="BrakingCueTargets"/>, the
    /// per-lap <see cref="BrakingAnalyzer"/>, the live braking properties, the
    /// audio lead calibration and its panel tab.
    /// </summary>
    public sealed class BrakingModule : PluginModule
    {
        // Calibration treats the car as moving only while telemetry is fresh and
        // the last reported speed is at or above StationaryMps.
        private const double TelemetryFreshMs = 1000.0;
        private const double StationaryMps = 1.0;

        /// <summary>
        /// One monotonic clock serves frame time stamps, calibration times and tap ticks, so all
        /// three can be compared directly once ticks are converted to milliseconds.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Reused on every running tick: it is cleared, filled by the calibrator and then played.
        /// </summary>
        private readonly List<Cue> _cues = new List<Cue>(4);
        private PluginContext _ctx;
        private CoachSettings _s;
        private BrakingCueTargets _targets;
        private BrakingAnalyzer _analyzer;
        private CoachEngine _engine;
        private StatusBoard _board;
        private LeadCalibrator _calibrator;
        /// <summary>
        /// Negative infinity makes now minus this infinite, so the car counts as stationary until
        /// the first frame arrives.
        /// </summary>
        private double _lastFrameMs = double.NegativeInfinity;
        private double _lastSpeedMs;
        /// <summary>
        /// Starts disarmed, so a pedal already held when the module starts does not count as a tap
        /// until it first drops below the released threshold.
        /// </summary>
        private bool _pedalArmed;

        // Pending calibration input: clock ticks + 1 (0 = none). A brake press
        // counts once; the pedal re-arms after it is released.
        private long _inputTicks;
        /// <summary>
        /// Written from the panel thread and swapped back to 0 by BeforeEngineUpdate, so only the
        /// latest request before a tick takes effect.
        /// </summary>
        private int _request;       // 0 none · 1 start · 2 cancel
        /// <summary>
        /// Kept as an empty string instead of null so the ordinal comparison in PollOutputDevice
        /// sees no change between null and empty names.
        /// </summary>
        private string _lastDevice;
        /// <summary>
        /// Starts at -1, so the first publish happens as soon as the calibrator's Version differs
        /// from it.
        /// </summary>
        private int _publishedVersion = -1;
        internal BrakingAnalyzer Analyzer { get { return _analyzer; } }

        public override string Name { get { return "Braking"; } }
        public override int Order { get { return 30; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Coaching; } }
        public CoachSettings Settings { get { return _s; } }

        // Published snapshot read by the panel.
        private CalibrationView _view = new CalibrationView();
        /// <summary>
        /// Each publish writes a new CalibrationView, so readers always get one whole snapshot and
        /// never a mix of old and new fields.
        /// </summary>
        public CalibrationView Calibration { get { return Volatile.Read(ref _view); } }

        /// <summary>
        /// Null until OnEngineCreated stores the board; the properties then fall back to their
        /// defaults.
        /// </summary>
        public BrakingLiveStatus Live { get { return Volatile.Read(ref _board)?.Get<BrakingLiveStatus>(); } }
        public BrakingStatus LapStatus { get { return Volatile.Read(ref _board)?.Get<BrakingStatus>(); } }

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            _s = ctx.Settings;
            _calibrator = new LeadCalibrator(_s, Environment.TickCount);
            // Seeded with the current device so the first PollOutputDevice call sees no change and
            // does not reload a lead.
            _lastDevice = _s.OutputDeviceName ?? "";
            ctx.BrakePoints = new RobustBrakePointSource();

            // SignedOrZero reports 0 for a missing or non-finite value, because negative values
            // are meaningful here; NegOrZero reports -1 so that quantities that are otherwise
            // non-negative can signal that they are missing.
            ctx.AttachProperty("BrakeShiftM", delegate { return SignedOrZero(Live?.ShiftM, 1); });
            ctx.AttachProperty("NextBrakeTargetM", delegate { return NegOrZero(Live?.DistanceToTargetM, 0); });
            ctx.AttachProperty("NextBrakeMode", delegate { return Live?.Mode ?? ""; });
            // Corner ids fall back to -1 when there is no live status.
            ctx.AttachProperty("NextBrakeCorner", delegate { return Live?.CornerId ?? -1; });
            ctx.AttachProperty("ProgressiveOffsetM", delegate { return SignedOrZero(Live?.ProgressiveOffsetM, 1); });
            ctx.AttachProperty("LastBrakeGrade", delegate { return Live?.LastGrade ?? "None"; });
            ctx.AttachProperty("LastBrakeErrorM", delegate { return SignedOrZero(Live?.LastErrorM, 1); });
            ctx.AttachProperty("LastBrakeIndex", delegate { return Live?.LastIndex ?? -1; });
            ctx.AttachProperty("LastBrakeCorner", delegate { return Live?.LastCornerId ?? -1; });
            ctx.AttachProperty("LapBrakeGoodPct", delegate { return NegOrZero(LapStatus?.LapGoodPct, 0); });
            ctx.AttachProperty("DecelModel", delegate { return LapStatus?.ModelText ?? "per-zone"; });
            ctx.AttachProperty("AudioLeadMsActive", delegate { return Math.Round(_s.AudioLeadMs, 0); });
            ctx.AttachProperty("CalibrationState", delegate { return Calibration.Text; });
            // The action routes into Tap, the same slot a pedal press fills.
            ctx.AddAction("CalibrationTap", new Action(Tap));
        }

        public override void ConfigureServices(PluginContext ctx, CoachServices services)
        {
            // With no slots or no ReferenceManager, pick and record stay null, the targets are
            // built without references, and no imported record is attached.
            ReferenceManager refs = ctx.Slots?.Get<ReferenceManager>();
            Func<ReferencePick> pick = null;
            Func<ReferenceKind, ReferenceRecord> record = null;
            if (refs != null)
            {
                pick = delegate { return refs.EffectivePick; };
                // Any kind other than Captured or Composite resolves to the own best record.
                record = delegate(ReferenceKind kind)
                {
                    if (kind == ReferenceKind.Captured) return refs.Captured;
                    if (kind == ReferenceKind.Composite) return refs.Composite;
                    return refs.OwnBest;
                };
            }
            _targets = new BrakingCueTargets(_s, new ApproachShiftCalculator(_s), pick, record);
            if (refs != null)
                _targets.ImportedRecord = delegate { return refs.Imported; };
            // The analyzer shares this same targets instance, and the slot below hands that
            // instance on to other modules.
            _analyzer = new BrakingAnalyzer(_s, _targets);
            services.CueTargets = _targets;
            ctx.Slots?.Set(_targets);
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            // Empty when ConfigureServices has not built the analyzer yet.
            return _analyzer != null ? new CoachAnalyzer[] { _analyzer } : new CoachAnalyzer[0];
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _engine = engine;
            // Volatile so that property getters and the panel on other threads see the board once
            // it is set.
            Volatile.Write(ref _board, engine.Board);
            // The rebuild hook is wired only when the engine has services; otherwise the
            // analyzer's RequestCueRebuild stays as it was.
            if (_analyzer != null && engine.Services != null)
                _analyzer.RequestCueRebuild = delegate { engine.RequestCueRebuild(); };
        }

        /// <summary>Per tick, before the engine cycle: output-device follow,
        /// calibration service (requests, moving fail, input drain, cues,
        /// snapshot publish).</summary>
        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            PollOutputDevice();

            double now = _clock.Elapsed.TotalMilliseconds;
            // Stale telemetry never counts as moving.
            bool stationary = !(now - _lastFrameMs < TelemetryFreshMs && _lastSpeedMs >= StationaryMps);

            // The swap consumes the request, so it acts once; a start followed by a cancel before
            // this tick leaves only the cancel.
            int request = Interlocked.Exchange(ref _request, 0);
            if (request == 1)
            {
                if (!stationary)
                {
                    // Moving at click time: start (opens the countdown window) and
                    // fail immediately — the spoken reason names the cause.
                    _calibrator.Start(now);
                    _calibrator.Fail("stop the car first");
                }
                else _calibrator.Start(now);
            }
            else if (request == 2)
            {
                _calibrator.Cancel();
            }

            if (_calibrator.Running)
            {
                // Checked on every running tick, so moving in the middle of a run fails it as
                // well.
                if (!stationary) _calibrator.Fail("the car is moving");

                // Takes and clears the pending tap, then undoes the +1 and converts ticks to
                // milliseconds. Example: with a Frequency of 10,000,000 and t = 25,000,001, the
                // input is at 2500 ms, on the same clock as now.
                long t = Interlocked.Exchange(ref _inputTicks, 0L);
                if (t != 0L) _calibrator.Input((t - 1L) * 1000.0 / Stopwatch.Frequency);

                _cues.Clear();
                _calibrator.Tick(now, _cues);
                for (int i = 0; i < _cues.Count; i++) ctx.Beeps.Play(_cues[i]);
            }
            else Interlocked.Exchange(ref _inputTicks, 0L);

            // Called every tick; it returns early unless the calibrator's Version has changed.
            PublishCalibration();
        }

        public override void AfterEngineUpdate(PluginContext ctx, GameData data, TelemetryFrame frame)
        {
            // Time and speed are stored for the stationary test in the next BeforeEngineUpdate.
            _lastFrameMs = _clock.Elapsed.TotalMilliseconds;
            _lastSpeedMs = frame.SpeedMs;

            // A fresh brake press during calibration counts as a tap.
            if (frame.BrakePct < _s.BrakeReleasedPct)
            {
                _pedalArmed = true;
                return;
            }
            if (frame.BrakePct >= _s.BrakeOnsetPct && _pedalArmed)
            {
                _pedalArmed = false;
                if (_calibrator.Running)
                    Interlocked.CompareExchange(ref _inputTicks, _clock.ElapsedTicks + 1L, 0L);
            }
        }

        public override UserControl CreatePanel(PluginContext ctx) { return new BrakingPanel(this); }

        /// <summary>
        /// Unlike the pedal path, this does not check Running; a tap made while idle is discarded
        /// by the next BeforeEngineUpdate.
        /// </summary>
        public void Tap() { Interlocked.CompareExchange(ref _inputTicks, _clock.ElapsedTicks + 1L, 0L); }

        /// <summary>Panel Braking start click: latest-wins flag, applied on the
        /// game thread; a click while moving fails immediately with the spoken
        /// reason.</summary>
        public void RequestCalibrationStart()
        {
            // Only raises the flag; the calibrator itself is touched on the next
            // BeforeEngineUpdate.
            Interlocked.Exchange(ref _request, 1);
        }

        public void RequestCalibrationCancel()
        {
            Interlocked.Exchange(ref _request, 2);
        }

        /// <summary>Apply the suggestion: AudioLeadMs + this device's per-device
        /// lead, then save.</summary>
        public bool ApplySuggestedLead()
        {
            // Works from the published snapshot, so it needs a finished run with a numeric
            // suggestion. The value becomes both the active lead and the stored lead for the
            // current device.
            CalibrationView v = Calibration;
            if (!v.Done || double.IsNaN(v.SuggestedLeadMs)) return false;
            _s.AudioLeadMs = v.SuggestedLeadMs;
            _s.DeviceLeadsCsv = LeadCalibrator.SetDeviceLead(_s.DeviceLeadsCsv, _s.OutputDeviceName, v.SuggestedLeadMs);
            _ctx.SaveSettings();
            return true;
        }

        public void RemoveDeviceLead(string device)
        {
            _s.DeviceLeadsCsv = LeadCalibrator.RemoveDeviceLead(_s.DeviceLeadsCsv, device);
            _ctx.SaveSettings();
        }

        public void SaveSettings() { _ctx.SaveSettings(); }

        /// <summary>Requests a cue rebuild. No-op while the engine has no
        /// services attached.</summary>
        public void RequestCueRebuild()
        {
            // The field is copied once so that the null check and the call use the same engine.
            CoachEngine engine = _engine;
            if (engine != null && engine.Services != null) engine.RequestCueRebuild();
        }

        /// <summary>Follows the selected output device. On change, load that
        /// device's calibrated lead (if any) and persist — posted to the engine
        /// when it has services, otherwise to the thread pool.</summary>
        private void PollOutputDevice()
        {
            // A device change only updates the active lead when a lead is stored for the new
            // device; otherwise the new name is just remembered.
            string now = _s.OutputDeviceName ?? "";
            if (string.Equals(now, _lastDevice, StringComparison.Ordinal)) return;
            _lastDevice = now;
            double lead;
            if (!LeadCalibrator.TryGetDeviceLead(_s.DeviceLeadsCsv, now, out lead)) return;
            _s.AudioLeadMs = lead;
            PluginContext ctx = _ctx;
            // Saving is moved off this tick, and a failure is logged as a warning instead of
            // escaping into the update.
            Action save = delegate()
            {
                try { ctx.SaveSettings(); }
                catch (Exception ex) { ctx.Log.Warn("Braking: saving settings failed: " + ex.Message); }
            };
            // The save goes to the engine when it has services, and to the thread pool otherwise.
            if (_engine != null && _engine.Services != null) _engine.Post(save);
            else ThreadPool.QueueUserWorkItem(delegate { save(); });
        }

        private void PublishCalibration()
        {
            if (_calibrator.Version == _publishedVersion) return;
            _publishedVersion = _calibrator.Version;
            string text = _calibrator.StateText;
            // Done is derived from the state text starting with "Done", not from a separate flag.
            bool done = text.StartsWith("Done", StringComparison.Ordinal);
            Volatile.Write(ref _view, new CalibrationView
            {
                Text = text, Running = _calibrator.Running, Done = done,
                SuggestedLeadMs = _calibrator.SuggestedLeadMs, Advice = _calibrator.AdviceText
            });
            BrakingAnalyzer analyzer = _analyzer;
            // The analyzer receives the same text, presumably for its own status.
            if (analyzer != null) analyzer.CalibrationText = text;
        }

        /// <summary>
        /// Example: 12.46 with one digit gives 12.5; null, NaN or infinity give 0.
        /// </summary>
        private static double SignedOrZero(double? value, int digits)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return 0.0;
            return Math.Round(value.Value, digits);
        }

        /// <summary>
        /// Same rounding, but a missing or non-finite value gives -1.
        /// </summary>
        private static double NegOrZero(double? value, int digits)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return -1.0;
            return Math.Round(value.Value, digits);
        }

        /// <summary>
        /// The defaults describe the idle state shown before the first publish.
        /// </summary>
        public sealed class CalibrationView
        {
            public bool Running;
            public bool Done;
            public string Text = "Idle";
            public double SuggestedLeadMs = double.NaN;
            public string Advice = "";
        }
    }

    // =====================================================================
    // CornerBestsModule (per-corner theoretical best)
    // =====================================================================

    public sealed class CornerBestsModule : PluginModule
    {
        /// <summary>
        /// Volatile because property getters and the panel read these from threads other than the
        /// one that sets them.
        /// </summary>
        private volatile StatusBoard _board;
        private volatile CornerBestsAnalyzer _analyzer;
        public override string Name { get { return "CornerBests"; } }
        public override int Order { get { return 55; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Coaching; } }
        public StatusBoard Board { get { return _board; } }
        public CornerBestsAnalyzer Analyzer { get { return _analyzer; } }

        public override void Init(PluginContext ctx)
        {
            ctx.AttachProperty("CornerBestsLapMs", delegate
            {
                CornerBestsStatus s = Status();
                // -1 marks that there is no theoretical lap yet.
                return s == null ? -1 : s.TheoreticalLapMs;
            });
            ctx.AttachProperty("CornerBestsGainMs", delegate
            {
                CornerBestsStatus s = Status();
                // A NaN gain reads as 0; otherwise the gain is rounded to whole milliseconds.
                return s == null || double.IsNaN(s.PotentialGainMs)
                    ? 0.0 : Math.Round(s.PotentialGainMs, 0);
            });
            ctx.AttachProperty("CornerBestsCount", delegate
            {
                CornerBestsStatus s = Status();
                return s == null ? 0 : s.BestCount;
            });
            ctx.AttachProperty("CornerBestsSourceLaps", delegate
            {
                CornerBestsStatus s = Status();
                return s == null ? 0 : s.SourceLaps;
            });
            ctx.AttachProperty("LastLapCornerBests", delegate
            {
                CornerBestsStatus s = Status();
                return s == null ? 0 : s.LastLapImproved;
            });
            ctx.AttachProperty("LastCornerBestId", delegate
            {
                CornerBestsStatus s = Status();
                return s == null ? -1 : s.LastImprovedCornerId;
            });
            ctx.AddAction("ResetCornerBests", new Action(RequestReset));
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            CornerBestsAnalyzer analyzer = new CornerBestsAnalyzer(ctx.Settings);
            // The last analyzer created is kept so that reset requests can reach it.
            _analyzer = analyzer;
            return new CoachAnalyzer[] { analyzer };
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _board = engine.Board;
        }

        public override UserControl CreatePanel(PluginContext ctx) { return new CornerBestsPanel(ctx, this); }

        public void RequestReset()
        {
            CornerBestsAnalyzer analyzer = _analyzer;
            // Only forwards the request; it does nothing before any analyzer exists.
            if (analyzer != null) analyzer.RequestReset();
        }

        public CornerBestsStatus Status()
        {
            StatusBoard board = _board;
            return board != null ? board.Get<CornerBestsStatus>() : null;
        }
    }
    public sealed class BrakeTechniqueModule : PluginModule
    {
        private volatile StatusBoard _board;
        public override string Name { get { return "BrakeTechnique"; } }
        public override int Order { get { return 70; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Coaching; } }

        public override void Init(PluginContext ctx)
        {
            // A missing status becomes NaN, which Round turns into -1, so every value here uses -1
            // to mean none.
            ctx.AttachProperty("LastTrailDistanceM", delegate { return Round(Current()?.TrailM ?? double.NaN, 1); });
            ctx.AttachProperty("LastBrakePeakPct", delegate { return Round(Current()?.PeakPct ?? double.NaN, 0); });
            ctx.AttachProperty("LastTimeToPeakS", delegate { return Round(Current()?.TimeToPeakS ?? double.NaN, 2); });
            ctx.AttachProperty("LastReleaseSmoothness", delegate { return Round(Current()?.ReleaseSmoothness ?? double.NaN, 2); });
            ctx.AttachProperty("LapLockupEvents", delegate { return Current()?.LockupEvents ?? -1; });
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            // The analyzer is not kept, because this module only reads its results from the board.
            return new CoachAnalyzer[] { new BrakeTechniqueAnalyzer(ctx.Settings) };
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine) { _board = engine.Board; }
        public override UserControl CreatePanel(PluginContext ctx) { return new BrakeTechniquePanel(ctx, this); }

        /// <summary>Latest snapshot for the panel (may lag the engine by frames).</summary>
        public BrakeTechniqueStatus Current() { StatusBoard board = _board; return board != null ? board.Get<BrakeTechniqueStatus>() : null; }
        /// <summary>
        /// NaN or infinity give -1; anything else is rounded to the given number of decimals.
        /// </summary>
        private static double Round(double value, int decimals) { return double.IsNaN(value) || double.IsInfinity(value) ? -1.0 : Math.Round(value, decimals); }
    }
    public sealed class AdaptiveBrakingModule : PluginModule
    {
        private volatile StatusBoard _board;
        private volatile AdaptiveBrakingAnalyzer _analyzer;
        private volatile BrakingCueTargets _targets;
        private volatile CoachEngine _engine;
        /// <summary>
        /// Saved in Init for SaveSettings and for the mode check in StateText.
        /// </summary>
        private PluginContext _ctx;

        public override string Name { get { return "AdaptiveBraking"; } }
        public override int Order { get { return 32; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Coaching; } }
        public AdaptiveBrakingAnalyzer Analyzer { get { return _analyzer; } }

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            ctx.AttachProperty("AdaptiveBrakingMode", delegate { return ctx.Settings.AdaptiveBrakingMode.ToString(); });
            ctx.AttachProperty("AdaptiveBrakingState", delegate { return StateText(); });
            ctx.AttachProperty("AdaptiveBrakingSummary", delegate { return Status()?.Summary ?? ""; });
            ctx.AttachProperty("AdaptiveBrakingUnits", delegate { return Status()?.Units.Length ?? 0; });
            ctx.AttachProperty("AdaptiveBrakingTesting", delegate { return Count(delegate(AdaptiveUnitView v) { return v.State == AdaptiveUnitState.Testing; }); });
            // Candidates are units that are not testing and have a numeric CandidateM.
            ctx.AttachProperty("AdaptiveBrakingCandidates", delegate { return Count(delegate(AdaptiveUnitView v) { return v.State != AdaptiveUnitState.Testing && !double.IsNaN(v.CandidateM); }); });
            // A unit counts as adjusted when its accepted offset is non-zero.
            ctx.AttachProperty("AdaptiveBrakingAdjusted", delegate { return Count(delegate(AdaptiveUnitView v) { return v.AcceptedM != 0.0; }); });
            ctx.AttachProperty("AdaptiveBrakingDecisionCount", delegate { return Status()?.DecisionCount ?? 0; });
            ctx.AttachProperty("AdaptiveBrakingLastDecisionId", delegate { return Status()?.LastDecision?.DecisionId ?? ""; });
            ctx.AttachProperty("AdaptiveBrakingLastDecisionKind", delegate { return Status()?.LastDecision?.Kind.ToString() ?? ""; });
            ctx.AttachProperty("AdaptiveBrakingLastDecision", delegate { return Status()?.LastDecision?.Explanation ?? ""; });
            // Gives the learned offset at the live cue's onset index, or 0 when the targets or the
            // live status are missing.
            ctx.AttachProperty("NextBrakeLearnedOffsetM", delegate
            {
                BrakingCueTargets targets = _targets;
                BrakingLiveStatus live = _board?.Get<BrakingLiveStatus>();
                return targets != null && live != null
                    ? Math.Round(targets.LearnedOffsetAt(live.CueOnsetIndex), 1)
                    : 0.0;
            });
            ctx.AddAction("AdaptiveBrakingRevert", new Action(RequestRevert));
            ctx.AddAction("AdaptiveBrakingReset", new Action(RequestReset));
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            BrakingCueTargets targets = ctx.Slots?.Get<BrakingCueTargets>();
            // Without shared targets in the slots, no analyzer is created, and the revert and
            // reset actions do nothing.
            if (targets == null) return new CoachAnalyzer[0];
            _targets = targets;
            AdaptiveBrakingAnalyzer analyzer = new AdaptiveBrakingAnalyzer(ctx.Settings, targets);
            // The quick controls are read on every call, so a mute change takes effect without
            // rebuilding.
            analyzer.BrakeCuesMuted = delegate {
                QuickControls q = ctx.Quick;
                return q != null && q.BrakeCuesMuted;
            };
            _analyzer = analyzer;
            return new CoachAnalyzer[] { analyzer };
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _engine = engine;
            _board = engine.Board;
            AdaptiveBrakingAnalyzer analyzer = _analyzer;
            if (analyzer != null && engine.Services != null)
                analyzer.RequestCueRebuild = delegate { engine.RequestCueRebuild(); };
        }
        public override UserControl CreatePanel(PluginContext ctx) { return new AdaptiveBrakingPanel(ctx, this); }

        public AdaptiveBrakingStatus Status() { return _board?.Get<AdaptiveBrakingStatus>(); }
        public void RequestRevert() { _analyzer?.RequestRevert(); }
        public void RequestReset() { _analyzer?.RequestReset(); }
        /// <summary>
        /// Saves first and then asks for a cue rebuild, which happens only when the engine has
        /// services.
        /// </summary>
        public void SettingsChanged()
        {
            _ctx.SaveSettings();
            CoachEngine engine = _engine;
            if (engine != null && engine.Services != null) engine.RequestCueRebuild();
        }

        /// <summary>
        /// Counts units in the current snapshot that match; 0 when there is no status.
        /// </summary>
        private int Count(Func<AdaptiveUnitView, bool> match)
        {
            AdaptiveBrakingStatus status = Status();
            if (status == null) return 0;
            int count = 0;
            foreach (AdaptiveUnitView v in status.Units) if (match(v)) count++;
            return count;
        }

        /// <summary>
        /// The checks run in order of precedence: Off from settings wins even over a live status,
        /// then Waiting, then Observing, then Testing if any unit is testing, otherwise Adapting.
        /// </summary>
        private string StateText()
        {
            AdaptiveBrakingStatus status = Status();
            if (_ctx.Settings.AdaptiveBrakingMode == AdaptiveBrakingMode.Off) return "Off";
            if (status == null || !status.Active) return "Waiting";
            if (!status.Adapting) return "Observing";
            if (Count(delegate(AdaptiveUnitView v) { return v.State == AdaptiveUnitState.Testing; }) > 0)
                return "Testing";
            return "Adapting";
        }
    }
}
