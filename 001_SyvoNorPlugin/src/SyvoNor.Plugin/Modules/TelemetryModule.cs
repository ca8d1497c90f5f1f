/*
 * Hosts diagnostics for the coaching engine. Init builds provenance, the probe logger and the
 * capture recorder, and binds host properties whose getters read the engine snapshot through Snap,
 * or the F1 runtime when F1Active is set. ConfigureServices fills the v2 engine's services, and
 * OnEngineCreated stores the engine that Snap and SaveOffDataThread use. On each host frame,
 * BeforeEngineUpdate consumes the capture-toggle flag and stops recording when capture is off.
 * AfterEngineUpdate then starts recording if needed, appends the frame, consumes the mark flag and
 * refreshes the cached channel text. Init must run first, because _probe and _capture are created
 * there and the update paths dereference them without checks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Threading;
using System.Text;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Raw-channel and coaching-spine diagnostics: the Diagnostics tab, plain-text
    /// probe output, the optional capture recorder, and the v2 engine host.
    /// </summary>
    public sealed class TelemetryModule : PluginModule
    {
        /// <summary>
        /// NameOf indexes these arrays by the enum's integer value, so a lookup matches the right
        /// name only when the values run contiguously from zero.
        /// </summary>
        private static readonly string[] TierNames = Enum.GetNames(typeof(TelemetryTier));
        private static readonly string[] SessionNames = Enum.GetNames(typeof(SessionState));
        /// <summary>
        /// Holds the flag members that have exactly one bit set, computed once, so ChannelNames
        /// never prints composite or zero members.
        /// </summary>
        private static readonly TelemetryChannels[] SingleChannels = BuildSingleChannels();

        private PluginContext _ctx;
        /// <summary>
        /// Written in OnEngineCreated and read from property getter lambdas and the save path;
        /// volatile makes the new reference visible to those readers.
        /// </summary>
        private volatile CoachEngine _engine;
        private ProbeLogger _probe;
        private CaptureService _capture;
        private string _simHubVersion = "unknown";
        private string _pluginVersion = "unknown";
        private string _lastAdapterStatus;
        /// <summary>
        /// Rebuilt on the update path only when the live channel set changes, and read by the
        /// LiveChannels getter.
        /// </summary>
        private volatile string _liveChannelsText = "";
        /// <summary>
        /// Starts as the inverse of None rather than None itself, so the first snapshot whose
        /// channel set differs from this mask triggers a build of _liveChannelsText.
        /// </summary>
        private TelemetryChannels _liveChannelsCached = ~TelemetryChannels.None;
        /// <summary>
        /// Both flags are set from host actions or the panel and are consumed and reset on the next
        /// host update.
        /// </summary>
        private volatile bool _toggleCaptureRequested;
        private volatile bool _markRequested;

        public override string Name { get { return "Telemetry"; } }
        public override int Order { get { return 0; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Diagnostics; } }
        public ProbeLogger Probe { get { return _probe; } }
        public CaptureService Capture { get { return _capture; } }
        public string SimHubVersion { get { return _simHubVersion; } }

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            // Provenance first: it carries the host version the probe banner uses.
            ctx.Provenance = BuildProvenance.Discover(
                typeof(TelemetryModule).Assembly,
                Assembly.GetEntryAssembly(),
                null);
            _simHubVersion = ctx.Provenance.HostVersion;
            _pluginVersion = ctx.Provenance.AssemblyVersion;
            // The probe writes under a logs folder inside DataRoot.
            _probe = new ProbeLogger(Path.Combine(ctx.DataRoot, "logs"), ctx.Log);
            _probe.StorageInfo = DescribeStoragePaths(ctx);
            _probe.Line("plugin start simhub=" + _simHubVersion + " plugin=" + _pluginVersion
                        + " v2=" + ctx.Settings.EnableV2Pipeline);
            _probe.Line(ctx.Provenance.ToString());
            _probe.LogSettings(ctx.Settings);
            _capture = new CaptureService(ctx.Store, ctx.Settings, ctx.Log,
                _pluginVersion, _simHubVersion, ctx.Provenance);

            CoachSettings settings = ctx.Settings;
            ctx.AttachProperty<string>("TelemetryTier",
                () =>
                {
                    if (ctx.Plugin.F1Active) return "F1 normalized capabilities (experimental)";
                    CoachingSnapshot snap = Snap();
                    return snap == null ? "Unknown" : NameOf(TierNames, (int)snap.Tier);
                });
            ctx.AttachProperty<string>("LiveChannels",
                () => ctx.Plugin.F1Active ? ctx.Plugin.F1.Capabilities : _liveChannelsText);
            ctx.AttachProperty<double>("EffectiveHz",
                () =>
                {
                    // The F1 branch returns NaN as is, while a missing snapshot passes NaN through
                    // Round and so reports -1.
                    if (ctx.Plugin.F1Active) return double.NaN;
                    CoachingSnapshot snap = Snap();
                    return Round(snap != null ? snap.EffectiveHz : double.NaN, 1);
                });
            ctx.AttachProperty<double>("DuplicateFramesPct",
                () =>
                {
                    if (ctx.Plugin.F1Active) return double.NaN;
                    CoachingSnapshot snap = Snap();
                    return Round(snap != null ? snap.DuplicateShare * 100.0 : double.NaN, 1);
                });
            ctx.AttachProperty<bool>("DerivativesAllowed",
                () =>
                {
                    if (ctx.Plugin.F1Active) return false;
                    CoachingSnapshot snap = Snap();
                    return snap != null && snap.DerivativesAllowed;
                });
            ctx.AttachProperty<string>("SessionState",
                () =>
                {
                    if (ctx.Plugin.F1Active)
                        return ctx.Plugin.F1.Runtime.Snapshot.Learning ? "Driving (declared F1 source)" : "F1 gated";
                    CoachingSnapshot snap = Snap();
                    return snap == null ? "Unknown" : NameOf(SessionNames, (int)snap.Session);
                });
            ctx.AttachProperty<int>("CueStage",
                () => ctx.Plugin.F1Active ? ctx.Plugin.F1.Runtime.CueStage : (_engine != null ? _engine.CueStage : 0));
            ctx.AttachProperty<bool>("CaptureRecording", () => _capture.Recording);
            ctx.AttachProperty<string>("CaptureFile", () => _capture.CurrentFile ?? "");
            // FramesDropped is clamped before the cast so the int property cannot wrap; for
            // example, 3,000,000,000 dropped frames reports 2147483647.
            ctx.AttachProperty<int>("CaptureFramesDropped",
                () => (int)Math.Min(int.MaxValue, _capture.FramesDropped));
            ctx.AttachProperty<bool>("DiagnosticsMode",
                () => { if (settings.DiagnosticsMode) _probe.NoteThread("property getter"); return settings.DiagnosticsMode; });
            ctx.AddAction("ToggleCaptureRecording",
                () => { _toggleCaptureRequested = true; if (settings.DiagnosticsMode) _probe.NoteThread("action callback"); });
            ctx.AddAction("MarkCapture", () => _markRequested = true);
        }

        public override void ConfigureServices(PluginContext ctx, CoachServices services)
        {
            services.Worker = new BackgroundWorkQueue(ctx.Log, 16);
            services.Store = ctx.Store;
            services.Profiles = new ProfileStore(ctx.Store);
            services.Log = ctx.Log;
            services.Board = new StatusBoard();
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            _engine = engine;
        }

        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            CoachSettings settings = ctx.Settings;
            _probe.OnHostFrame(data, settings.DiagnosticsMode);
            // A toggle flips CaptureEnabled and persists it off this thread. If the new value is
            // off, the Stop below runs in the same frame; if it is on, recording begins in
            // AfterEngineUpdate.
            if (_toggleCaptureRequested)
            {
                _toggleCaptureRequested = false;
                settings.CaptureEnabled = !settings.CaptureEnabled;
                SaveOffDataThread(ctx);
            }
            if (!settings.CaptureEnabled)
                _capture.Stop();
            // CheckAdapter runs both before and after the engine update, so a status change during
            // the update is logged within the same frame.
            CheckAdapter(ctx);
        }

        public override void AfterEngineUpdate(PluginContext ctx, GameData data, TelemetryFrame frame)
        {
            CoachSettings settings = ctx.Settings;
            CheckAdapter(ctx);
            // Recording starts lazily on the first frame after capture is enabled, using the
            // adapter's current status text and channels, or empty values when no adapter exists.
            if (settings.CaptureEnabled && !_capture.Recording)
            {
                RawDataAdapter adapter = ctx.Plugin.Adapter;
                _capture.Start(adapter != null ? adapter.StatusText : "",
                    adapter != null ? adapter.PresentChannels : TelemetryChannels.None);
            }
            _capture.Append(in frame);
            if (_markRequested)
            {
                _markRequested = false;
                // The label uses local wall-clock time with invariant formatting, e.g. "mark
                // 14:03:27".
                string label = "mark " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                _capture.Mark(label);
                _probe.Line("capture " + label);
            }
            CoachingSnapshot snap = Snap();
            // Comparing against the cached set skips rebuilding the names string on frames where
            // the channels are unchanged.
            if (snap != null && snap.LiveChannels != _liveChannelsCached)
            {
                _liveChannelsCached = snap.LiveChannels;
                _liveChannelsText = ChannelNames(snap.LiveChannels);
            }
            _probe.OnFrame(data, in frame, snap, settings.DiagnosticsMode);
        }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            return new DiagnosticsPanel(ctx, this);
        }

        public override void Dispose()
        {
            if (_capture != null)
                _capture.Dispose();
            if (_probe != null)
                _probe.Dispose();
        }

        internal void RequestCaptureToggle() { _toggleCaptureRequested = true; }
        internal void RequestCaptureMark() { _markRequested = true; }

        /// <summary>
        /// Cost samples are dropped before Init has run and whenever diagnostics mode is off.
        /// </summary>
        internal void RecordUpdateCost(double ms)
        {
            if (_ctx != null && _ctx.Settings.DiagnosticsMode)
                _probe.RecordUpdateCost(ms);
        }

        private CoachingSnapshot Snap()
        {
            CoachEngine engine = _engine;
            return engine != null ? engine.Snapshot : null;
        }

        private static string NameOf(string[] names, int value)
        {
            // With three names, a value of 2 returns names[2], while -1 or 3 returns "Unknown".
            return value >= 0 && value < names.Length ? names[value] : "Unknown";
        }

        private static TelemetryChannels[] BuildSingleChannels()
        {
            List<TelemetryChannels> list = new List<TelemetryChannels>();
            foreach (TelemetryChannels value in Enum.GetValues(typeof(TelemetryChannels)))
            {
                ulong bits = (ulong)value;
                // Clearing the lowest set bit leaves zero only for powers of two: 8 gives 8 & 7 =
                // 0 and is kept, while 12 gives 12 & 11 = 8 and is skipped. Zero is excluded
                // explicitly.
                if (bits != 0 && (bits & (bits - 1)) == 0)
                    list.Add(value);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Joins the names of the set single-bit flags with ", " in SingleChannels order. An empty
        /// set yields "", and bits that belong to no single-flag member are not named.
        /// </summary>
        internal static string ChannelNames(TelemetryChannels channels)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TelemetryChannels bit in SingleChannels)
            {
                if ((channels & bit) != 0)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(bit.ToString());
                }
            }
            return sb.ToString();
        }

        private void CheckAdapter(PluginContext ctx)
        {
            RawDataAdapter adapter = ctx.Plugin.Adapter;
            // The Ordinal comparison makes repeated calls cheap. Because _lastAdapterStatus starts
            // null, the first adapter with a non-null status is logged.
            if (adapter == null || string.Equals(adapter.StatusText, _lastAdapterStatus, StringComparison.Ordinal))
                return;
            _lastAdapterStatus = adapter.StatusText;
            _probe.OnAdapterResolved(adapter, _simHubVersion);
        }

        private void SaveOffDataThread(PluginContext ctx)
        {
            // Failures are logged as warnings so that a failed save never escapes into the engine
            // queue or the thread pool.
            Action save = () =>
            {
                try { ctx.SaveSettings(); }
                catch (Exception e) { ctx.Log.Warn("saving settings failed: " + e.Message); }
            };
            // With the v2 engine the save runs on the engine's own queue. Otherwise it goes to a
            // pool thread, so the host update never waits on disk.
            if (_engine != null && _engine.Services != null)
                _engine.Post(save);   // the v2 path never touches the host call thread
            else
                ThreadPool.QueueUserWorkItem(_ => save());
        }

        private static double Round(double v, int digits)
        {
            // Non-finite inputs map to -1; otherwise 59.94 with one digit becomes 59.9.
            return double.IsNaN(v) || double.IsInfinity(v) ? -1.0 : Math.Round(v, digits);
        }

        private static string DescribeStoragePaths(PluginContext ctx)
        {
            string common;
            // Each storage-path query is wrapped so that a throwing host call becomes "<TypeName:
            // message>" text in the probe banner instead of failing Init.
            try { common = ctx.PluginManager.GetCommonStoragePath(); }
            catch (Exception e) { common = "<" + e.GetType().Name + ": " + e.Message + ">"; }
            string ours;
            try { ours = ctx.PluginManager.GetCommonStoragePath("SyvoNor"); }
            catch (Exception e) { ours = "<" + e.GetType().Name + ": " + e.Message + ">"; }
            return "GetCommonStoragePath()=" + common + " GetCommonStoragePath(\"SyvoNor\")=" + ours +
                   " dataRoot=" + ctx.DataRoot;
        }
    }
}
