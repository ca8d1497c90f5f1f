/*
 * Builds a dashboard view from engine state, status-board entries and frame telemetry after engine
 * updates, at most once every 50 ms. It publishes that view through one volatile reference, and
 * SimHub property getters on other threads read it. Init registers the properties and actions,
 * which are lambdas evaluated on each read. They combine the published view with the telemetry
 * analyzer's snapshot. ConfigureServices creates that analyzer, and OnEngineCreated wires it to
 * events only if it already exists. BeforeEngineUpdate clears the published view and marks the
 * session ended when the game stops. The next AfterEngineUpdate then starts a new session number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Read-only external display. The pack is exported; the module owns promoted property/action names
    /// and publishes one immutable derived view at most once per SimHub tick.
    /// </summary>
    public sealed class DashboardModule : PluginModule
    {
        /// <summary>
        /// File name of the exported dashboard pack, combined into PackagePath under the plugin's
        /// "dashboard" folder.
        /// </summary>
        public const string PackageFileName = "SyvoNor Coach.simhubdash";
        /// <summary>
        /// Minimum spacing between builds in AfterEngineUpdate; at a 60 Hz tick (about 16.7 ms),
        /// roughly every third tick builds.
        /// </summary>
        private const double PublishIntervalMs = 50;
        /// <summary>
        /// Passed to DashboardView.Current with the published view's age when View is read.
        /// </summary>
        private const double ViewMaxAgeMs = 2000;
        /// <summary>
        /// Monotonic clock started with the module; build times and read times both come from it,
        /// so their difference is a valid age.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly DashboardViewBuilder _builder = new DashboardViewBuilder();
        /// <summary>
        /// Reused for every build and filled in place by AfterEngineUpdate only.
        /// </summary>
        private readonly DashboardInputs _inputs = new DashboardInputs();
        private PluginContext _ctx;
        private CoachEngine _engine;
        private StatusBoard _board;
        /// <summary>
        /// Replaced as a whole object through Volatile, so a reader sees a view and its timestamp
        /// from the same build; null means no telemetry.
        /// </summary>
        private Published _published;
        /// <summary>
        /// Starts true so the first AfterEngineUpdate increments _session to 1 and builds
        /// immediately.
        /// </summary>
        private bool _sessionEnded = true;
        /// <summary>
        /// Put into ContextKey, so a new session on the same track and car still yields a different
        /// key.
        /// </summary>
        private int _session;
        /// <summary>
        /// Negative infinity makes the first interval check pass at once.
        /// </summary>
        private double _lastBuildMs = double.NegativeInfinity;
        /// <summary>
        /// Stored as 0 or 1 in an int so Interlocked can toggle it.
        /// </summary>
        private int _moreOpen;
        /// <summary>
        /// Serializes the read-modify-write of view and layout settings between concurrent callers.
        /// </summary>
        private readonly object _layoutGate = new object();
        private string _viewId = "driver-v2";
        /// <summary>
        /// Held as an int so Volatile.Read/Write apply; Layout casts it back.
        /// </summary>
        private int _layout;
        private DashboardTelemetryAnalyzer _telemetry;
        /// <summary>
        /// Last snapshot seen at build time; Snapshot falls back to it when the analyzer is missing
        /// or has no snapshot.
        /// </summary>
        private DashboardTelemetrySnapshot _retained;
        /// <summary>
        /// Zero-based page of three sector rows, used only by the pitbox view.
        /// </summary>
        private int _sectorPage;

        public override string Name { get { return "Dashboard"; } }
        public override int Order { get { return 95; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Coaching; } }
        public DashboardView View
        {
            get
            {
                // Read once so the null check and the age calculation use the same published
                // object.
                Published published = Volatile.Read(ref _published);
                // Age is now minus build time; built at 1000 ms and read at 2500 ms gives 1500 ms.
                return published == null
                    ? DashboardView.NoTelemetry
                    : DashboardView.Current(published.View, _clock.Elapsed.TotalMilliseconds - published.AtMs, ViewMaxAgeMs);
            }
        }

        public string PackagePath
        {
            // Without a context or plugin folder this yields a relative path starting at
            // "dashboard".
            get { return Path.Combine(_ctx == null ? "" : _ctx.PluginFolder ?? "", "dashboard", PackageFileName); }
        }

        public DashboardLayout Layout => (DashboardLayout)Volatile.Read(ref _layout);
        public string ViewId => Volatile.Read(ref _viewId);
        /// <summary>
        /// Does nothing before Init. Normalizes and stores the id under the lock, then saves
        /// outside it. The save goes to the UI thread when posting succeeds and to the thread pool
        /// otherwise, and a failed save is only logged.
        /// </summary>
        public void SetView(string view)
        {
            PluginContext ctx = _ctx;
            if (ctx == null) return;
            lock (_layoutGate)
            {
                view = DashboardViews.Normalize(view);
                ctx.Settings.DashboardViewId = view;
                ctx.Settings.DashboardViewVersion = 1;
                Volatile.Write(ref _viewId, view);
            }
            // Captures the local ctx so the deferred save uses the context read at call time.
            Action save = delegate
            {
                try { ctx.SaveSettings(); }
                catch (Exception e) { ctx.Log?.Warn("Dashboard view save failed: " + e.Message); }
            };
            if (!UiThread.TryPost(save)) ThreadPool.QueueUserWorkItem(_ => save());
        }
        /// <summary>
        /// Unlike SetView, the setter saves synchronously on the caller's thread and needs Init to
        /// have set _ctx.
        /// </summary>
        public bool LowGlare
        {
            get { return _ctx.Settings.DashboardLowGlare; }
            set
            {
                _ctx.Settings.DashboardLowGlare = value;
                _ctx.SaveSettings();
            }
        }
        /// <summary>
        /// Advances from the current id; both the DashNextLayout and DashNextView actions invoke
        /// it.
        /// </summary>
        private void NextView() { SetView(DashboardViews.Next(ViewId)); }

        public DashboardGateConfiguration Gates { get { return _ctx.Settings.DashboardGates; } }

        public void SetGates(DashboardGateConfiguration gates)
        {
            _ctx.Settings.DashboardGates = gates;
            _ctx.SaveSettings();
        }
        /// <summary>
        /// False when nothing is published or Current reports NoTelemetry.
        /// </summary>
        private bool Fresh { get { return View.Status != "NoTelemetry"; } }
        private DashboardTelemetrySnapshot Snapshot { get { return _telemetry?.Snapshot ?? _retained; } }
        /// <summary>
        /// A stale view overrides whatever state the analyzer reports.
        /// </summary>
        private string TimingState { get { return Fresh ? Snapshot?.State ?? "Unavailable" : "Stale / no telemetry"; } }
        private static string Time(double seconds)
        {
            // Non-finite or negative input shows a dash; 83.456 s renders as "1:23.456".
            return !DashboardTiming.Finite(seconds) || seconds < 0 ? "—" : TimeSpan.FromSeconds(seconds).ToString("m\\:ss\\.fff", System.Globalization.CultureInfo.InvariantCulture);
        }
        private static string Signed(double seconds)
        {
            // 0.25 gives "+0.250", -1.2 gives "-1.200", and exact zero gives "0.000" without a
            // sign.
            return !DashboardTiming.Finite(seconds) ? "—" : seconds.ToString("+0.000;-0.000;0.000", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Without history, row 0 shows a placeholder and later rows are empty. The newest row
        /// allows 58 characters and others 50, so a 60-character newest cue becomes its first 55
        /// characters plus an ellipsis.
        /// </summary>
        private string CueRow(int index)
        {
            IReadOnlyList<DashboardCueEvent> cues = Snapshot?.Cues;
            if (cues == null || index >= cues.Count) return index == 0 ? "No cue history" : "";
            string lcd = cues[index].Lcd;
            int width = index == 0 ? 58 : 50;
            return lcd.Length <= width ? lcd : lcd.Substring(0, width - 3) + "…";
        }
        private DashboardSector Sector(int index)
        {
            IReadOnlyList<DashboardSector> sectors = Snapshot?.Timing?.Sectors;
            // Offset applies only in the pitbox view; page 1, slot 2 reads list index 5.
            int actual = (ViewId == "pitbox" ? Volatile.Read(ref _sectorPage) : 0) * 3 + index;
            return sectors == null || actual >= sectors.Count ? null : sectors[actual];
        }
        /// <summary>
        /// Falls back to "SPLIT n" with a one-based slot number when no sector fills the slot.
        /// </summary>
        private string SectorLabel(int i) { DashboardSector s = Sector(i); return s != null ? "S" + s.Number + " · LAP " + s.LapNumber + ((s.Eligibility == "Provisional") ? " · provisional" : "") : "SPLIT " + (i + 1); }
        /// <summary>
        /// An Invalid lap is reported before the NaN check, so an invalid running sector still
        /// reads "Invalid lap".
        /// </summary>
        private string SectorDetail(int i) { DashboardSector s = Sector(i); if (s == null) return "Unavailable"; if (s.Eligibility == "Invalid") return "Invalid lap"; if (double.IsNaN(s.TimeS)) return "Running / not completed"; return Signed(s.DeltaS) + " s · " + (s.State == "PersonalBest" ? "SESSION BEST" : s.State.ToUpperInvariant()); }
        /// <summary>
        /// ARGB colors; gray when stale, empty or invalid, otherwise purple for session best, green
        /// for faster and amber for slower.
        /// </summary>
        private string SectorColor(int i) { DashboardSector s = Sector(i); return !Fresh || s == null || s.Eligibility == "Invalid" ? "#FFB2B8BF" : s.State == "PersonalBest" ? "#FFC99CFF" : s.State == "Faster" ? "#FF83D6AD" : s.State == "Slower" ? "#FFF1C879" : "#FFB2B8BF"; }
        public void SetLayout(DashboardLayout layout) { ChangeLayout(layout, false); }
        /// <summary>
        /// With next true it cycles from the current layout; otherwise it normalizes the request.
        /// An unchanged result returns before any save.
        /// </summary>
        private void ChangeLayout(DashboardLayout requested, bool next)
        {
            PluginContext ctx = _ctx;
            if (ctx == null) return;

            lock (_layoutGate)
            {
                DashboardLayout normalized = next ? DashboardLayouts.Next(Layout) : DashboardLayouts.Normalize(requested);
                if (normalized == Layout) return;
                ctx.Settings.DashboardLayout = normalized;
                Volatile.Write(ref _layout, (int)normalized);
            }

            Action save = delegate
            {
                try { ctx.SaveSettings(); }
                catch (Exception e)
                {
                    (ctx.Log ?? CoachLog.Null).Warn("Dashboard: saving layout failed: " + e.Message);
                }
            };
            if (!UiThread.TryPost(save)) ThreadPool.QueueUserWorkItem(_ => save());
        }

        /// <summary>
        /// Migrates settings before reading the view id, and writes the normalized layout back to
        /// settings before caching it.
        /// </summary>
        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            DashboardViews.Migrate(ctx.Settings);
            Volatile.Write(ref _viewId, ctx.Settings.DashboardViewId);
            ctx.Settings.DashboardLayout = DashboardLayouts.Normalize(ctx.Settings.DashboardLayout);
            Volatile.Write(ref _layout, (int)ctx.Settings.DashboardLayout);
            ctx.AttachProperty("DashStatus", () => View.Status);
            ctx.AttachProperty("DashStatusText", () => View.StatusText);
            ctx.AttachProperty("DashUpcomingAvailable", () => View.UpcomingAvailable);
            ctx.AttachProperty("DashUpcomingAction", () => View.UpcomingAction);
            ctx.AttachProperty("DashUpcomingDetail", () => View.UpcomingDetail);
            ctx.AttachProperty("DashUpcomingHint", () => View.UpcomingHint);
            ctx.AttachProperty("DashUpcomingDistanceM", () => View.UpcomingDistanceM);
            ctx.AttachProperty("DashUpcomingTimeS", () => View.UpcomingTimeS);
            ctx.AttachProperty("DashRpm", () => View.Rpm);
            ctx.AttachProperty("DashRpmPct", () => View.RpmPct);
            ctx.AttachProperty("DashShiftState", () => View.ShiftState);
            ctx.AttachProperty("DashGear", () => View.Gear);
            ctx.AttachProperty("DashRecentKind", () => View.RecentKind);
            ctx.AttachProperty("DashRecentLabel", () => View.RecentLabel);
            ctx.AttachProperty("DashRecentText", () => View.RecentText);
            ctx.AttachProperty("DashRecentTone", () => View.RecentTone);
            ctx.AttachProperty("DashRecentAgeS", () => View.RecentAgeS);
            // Reports the toggle from the More action, not the published view.
            ctx.AttachProperty("DashMoreOpen", () => Volatile.Read(ref _moreOpen) != 0);
            ctx.AttachProperty("DashLayout", () => (int)Layout);
            ctx.AttachProperty("DashLayoutLabel", () => DashboardLayouts.Label(Layout));
            ctx.AddAction("DashNextLayout", (Action)NextView);
            ctx.AttachProperty("DashViewId", () => ViewId);
            ctx.AttachProperty("DashLowGlare", () => LowGlare);
            ctx.AttachProperty("DashTimingState", () => TimingState);
            ctx.AttachProperty("DashClockSource", () => Snapshot?.Clock ?? "Unavailable");
            ctx.AttachProperty("DashGateSource", () => Snapshot?.Gates ?? "Sectors unavailable");
            ctx.AttachProperty("DashTrack", () => Snapshot?.Track ?? "Unknown track");
            ctx.AttachProperty("DashCarLap", () => Snapshot != null ? "LAP " + Snapshot.Lap + " · " + Snapshot.Car : "No lap / car data");
            // -1 stands for no current speed.
            ctx.AttachProperty("DashSpeed", () => Fresh ? Snapshot?.SpeedKmh ?? -1 : -1);
            ctx.AttachProperty("DashDelta", () => Fresh && TimingState == "Available" ? Signed(Snapshot?.Timing?.DeltaS ?? double.NaN) : "—");
            ctx.AttachProperty("DashDeltaColor", () => Fresh ? Snapshot?.Timing?.DeltaState == "Faster" ? "#FF83D6AD" : Snapshot?.Timing?.DeltaState == "Slower" ? "#FFF1C879" : "#FFB2B8BF" : "#FFB2B8BF");
            ctx.AttachProperty("DashCurrentLap", () => Fresh ? Time(Snapshot?.ElapsedS ?? double.NaN) : "—");
            // Converts milliseconds to seconds; a missing value becomes -1 s and shows a dash.
            ctx.AttachProperty("DashLastLap", () => Time((Snapshot?.LastMs ?? -1) / 1000d));
            ctx.AttachProperty("DashBestLap", () => Time((Snapshot?.BestMs ?? -1) / 1000d));
            ctx.AttachProperty("DashReference", () => Snapshot?.Reference ?? "No own best");
            ctx.AttachProperty("DashCueNewest", () => CueRow(0));
            ctx.AttachProperty("DashCuePrevious", () => CueRow(1));
            // Extrapolates age past the last build: AgeS 3.4 with the last build 700 ms ago gives
            // floor(4.1), shown as "4 s ago".
            ctx.AttachProperty("DashCueAge", () => Snapshot?.Cues.Count > 0 ? "LAP " + Snapshot.Cues[0].Lap + " · " + (Math.Floor(Snapshot.Cues[0].AgeS + Math.Max(0, _clock.Elapsed.TotalMilliseconds - _lastBuildMs) / 1000d)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " s ago · " + Snapshot.Cues[0].Audio + (Fresh ? "" : " · STALE") : "No events in this context");
            ctx.AttachProperty("DashHistoryDim", () => !Fresh || TimingState == "Paused" || TimingState == "Replay");
            ctx.AttachProperty("DashMedian", () => Time((Snapshot?.Pitbox?.MedianMs ?? double.NaN) / 1000d));
            ctx.AttachProperty("DashConsistency", () => Snapshot?.Pitbox != null && !double.IsNaN(Snapshot.Pitbox.StandardDeviationMs) ? "±" + (Snapshot.Pitbox.StandardDeviationMs / 1000d).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " s" : "—");
            ctx.AttachProperty("DashWindow", () => "Last " + (Snapshot?.Pitbox?.Count ?? 0) + " valid laps · population σ");
            ctx.AttachProperty("DashCueHits", () => Snapshot != null ? Snapshot.Hits + " / " + (Snapshot.Hits + Snapshot.Misses) : "—");
            ctx.AttachProperty("DashAudioCounts", () => Snapshot != null ? "Audio: " + Snapshot.Played + " played · " + Snapshot.Skipped + " skipped · " + Snapshot.Failed + " failed" : "No delivery events");
            ctx.AttachProperty("DashDriverCounts", () => Snapshot != null ? "Session: " + Snapshot.Hits + " hit · " + Snapshot.Misses + " miss" : "No graded events");
            ctx.AttachProperty("DashRecurringLosses", () => Snapshot?.Pitbox?.RecurringLosses ?? "Need 3 comparable valid laps");
            ctx.AttachProperty("DashCornerReference", () => Snapshot?.Pitbox?.Reference ?? "No corner reference");
            ctx.AttachProperty("DashPaceTrend", () => "Newest − oldest: " + Signed((Snapshot?.Pitbox?.TrendMs ?? double.NaN) / 1000d) + " s");
            ctx.AttachProperty("DashLapList", () => LapList());
            ctx.AttachProperty("DashPace1", () => PaceTime(0));
            ctx.AttachProperty("DashPace2", () => PaceTime(1));
            ctx.AttachProperty("DashPace3", () => PaceTime(2));
            ctx.AttachProperty("DashPace4", () => PaceTime(3));
            ctx.AttachProperty("DashPace5", () => PaceTime(4));
            ctx.AttachProperty("DashPaceLap1", () => PaceLap(0));
            ctx.AttachProperty("DashPaceLap2", () => PaceLap(1));
            ctx.AttachProperty("DashPaceLap3", () => PaceLap(2));
            ctx.AttachProperty("DashPaceLap4", () => PaceLap(3));
            ctx.AttachProperty("DashPaceLap5", () => PaceLap(4));
            ctx.AttachProperty("DashSector1Label", () => SectorLabel(0));
            ctx.AttachProperty("DashSector2Label", () => SectorLabel(1));
            ctx.AttachProperty("DashSector3Label", () => SectorLabel(2));
            ctx.AttachProperty("DashSector1Time", () => Time(Sector(0)?.TimeS ?? double.NaN));
            ctx.AttachProperty("DashSector2Time", () => Time(Sector(1)?.TimeS ?? double.NaN));
            ctx.AttachProperty("DashSector3Time", () => Time(Sector(2)?.TimeS ?? double.NaN));
            ctx.AttachProperty("DashSector1Detail", () => SectorDetail(0));
            ctx.AttachProperty("DashSector2Detail", () => SectorDetail(1));
            ctx.AttachProperty("DashSector3Detail", () => SectorDetail(2));
            ctx.AttachProperty("DashSector1Color", () => SectorColor(0));
            ctx.AttachProperty("DashSector2Color", () => SectorColor(1));
            ctx.AttachProperty("DashSector3Color", () => SectorColor(2));
            // Page count rounds up with a minimum of 1; 7 sectors gives (7+2)/3 = 3 pages.
            ctx.AttachProperty("DashSectorPage", () => "Splits " + (Volatile.Read(ref _sectorPage) + 1) + " / " + Math.Max(1, ((Snapshot?.Timing?.Sectors.Count ?? 0) + 2) / 3));
            ctx.AddAction("DashSelectDriver", delegate { SetView("driver-v2"); });
            ctx.AddAction("DashSelectPitbox", delegate { SetView("pitbox"); });
            ctx.AddAction("DashNextView", (Action)NextView);
            // Wraps to page 0 past the last page; with no sectors the modulus is 1, so the page
            // stays 0.
            ctx.AddAction("DashNextSectorPage", delegate { Interlocked.Exchange(ref _sectorPage, (Volatile.Read(ref _sectorPage) + 1) % Math.Max(1, ((Snapshot?.Timing?.Sectors.Count ?? 0) + 2) / 3)); });
            ctx.AddAction("DashToggleMore", delegate
            {
                int open;
                // The compare-exchange loop retries until the flip lands, so concurrent toggles
                // each take effect.
                do { open = Volatile.Read(ref _moreOpen); }
                while (Interlocked.CompareExchange(ref _moreOpen, open == 0 ? 1 : 0, open) != open);
            });
        }

        /// <summary>
        /// Subscribes the analyzer to feedback lifecycle, brake cue and braking outcome events only
        /// when each source and the analyzer exist; the feedback hook needs a FeedbackQueue.
        /// </summary>
        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _engine = engine;
            _board = engine.Board;
            if (ctx.Feedback is FeedbackQueue queue && _telemetry != null)
                queue.Lifecycle += _telemetry.OnFeedback;
            if (ctx.Quick != null && _telemetry != null)
                ctx.Quick.CueObserver += _telemetry.OnBrakeCue;
            if (ctx.Plugin != null && _telemetry != null)
            {
                foreach (PluginModule module in ctx.Plugin.Modules)
                {
                    if (module is BrakingModule braking && braking.Analyzer != null)
                        braking.Analyzer.OutcomeObserved += _telemetry.OnGrade;
                }
            }
        }
        /// <summary>
        /// Creates the analyzer that CreateAnalyzers returns and OnEngineCreated wires.
        /// </summary>
        public override void ConfigureServices(PluginContext ctx, CoachServices services)
        {
            _telemetry = new DashboardTelemetryAnalyzer(ctx.Settings);
        }
        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            return _telemetry != null ? new CoachAnalyzer[] { _telemetry } : new CoachAnalyzer[0];
        }

        /// <summary>
        /// One row per lap, such as "L12  1:23.456", joined by newlines in the pitbox list order.
        /// </summary>
        private string LapList()
        {
            DashboardPitboxSnapshot pace = Snapshot?.Pitbox;
            if (pace == null || pace.Count == 0) return "No valid complete laps";
            List<string> rows = new List<string>();
            for (int i = 0; i < pace.Count; i++) rows.Add("L" + pace.LapNumbers[i] + "  " + Time(pace.TimesMs[i] / 1000d));
            return string.Join("\n", rows);
        }
        /// <summary>
        /// -1 marks an empty pace slot.
        /// </summary>
        private double PaceTime(int i) { return Snapshot?.Pitbox == null || i >= Snapshot.Pitbox.Count ? -1 : Snapshot.Pitbox.TimesMs[i] / 1000d; }
        private string PaceLap(int i) { return Snapshot?.Pitbox == null || i >= Snapshot.Pitbox.Count ? "—" : "L" + Snapshot.Pitbox.LapNumbers[i]; }

        /// <summary>
        /// Any tick without a running game or new data ends the session and drops the published
        /// view, so View reports no telemetry.
        /// </summary>
        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            if (data.GameRunning && data.NewData != null) return;
            _sessionEnded = true;
            if (Volatile.Read(ref _published) != null) Volatile.Write(ref _published, null);
        }

        public override void AfterEngineUpdate(PluginContext ctx, GameData data, TelemetryFrame frame)
        {
            CoachEngine engine = _engine;
            if (engine == null) return;
            // Resetting the build time makes the first tick of a new session build at once.
            if (_sessionEnded) { _sessionEnded = false; _session++; _lastBuildMs = double.NegativeInfinity; }
            double now = _clock.Elapsed.TotalMilliseconds;
            if (now - _lastBuildMs < PublishIntervalMs) return;
            _lastBuildMs = now;
            // Keeps the previous snapshot when the analyzer currently has none.
            _retained = _telemetry?.Snapshot ?? _retained;

            StatusBoard board = _board;
            IdentityStatus id = board?.Get<IdentityStatus>();
            CarLiveStatus car = board?.Get<CarLiveStatus>();
            DashboardInputs i = _inputs;
            // Frame time feeds the builder, while the publish time below comes from the module
            // clock.
            i.NowMs = frame.TimestampMs;
            i.Paused = frame.Paused;
            i.OnTrack = frame.OnTrack;
            i.Status = engine.Status;
            i.HasReference = engine.HasReference;
            i.NextBrakeInS = engine.NextBrakeIn;
            i.CueIndex = engine.CornerIndex;
            i.Braking = board?.Get<BrakingLiveStatus>();
            i.Feedback = board?.Get<FeedbackStatus>();
            // For example "2|trackKey|carKey"; missing identity or car status leaves an empty
            // segment.
            i.ContextKey = _session + "|" + (id != null ? id.TrackKey : "") + "|" + (car != null ? car.CarKey : "");
            i.Channels = frame.Channels;
            i.Rpm = frame.Rpm;
            i.Gear = frame.Gear;
            i.MinAlertRpm = frame.MinAlertRpm;
            i.MaxAlertRpm = frame.MaxAlertRpm;
            // Each build publishes a fresh object that is never changed afterwards.
            Volatile.Write(ref _published, new Published { View = _builder.Build(i), AtMs = now });
        }

        public override System.Windows.Controls.UserControl CreatePanel(PluginContext ctx)
        {
            return new DashboardPanel(this);
        }

        /// <summary>
        /// Pairs a built view with the clock time it was built, for age checks in View.
        /// </summary>
        private sealed class Published
        {
            public DashboardView View;
            public double AtMs;
        }

    }
}
