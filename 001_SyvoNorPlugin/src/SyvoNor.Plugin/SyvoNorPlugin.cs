/*
 * Hosts a Gran Turismo coaching engine inside SimHub: Init reads settings, builds the audio
 * output, discovers plugin modules by reflection, publishes properties and builds the engine, and
 * each DataUpdate then routes the telemetry tick either to the F1 module or through the module
 * hooks and the GT7 engine. The engine, the running flag and the reset request are shared across
 * ticks; the action callback only sets a flag that the next DataUpdate consumes. Modules are
 * called in ascending Order, and one that throws is marked failed and skipped from then on. Audio
 * falls back from a mixer to plain WASAPI, then SoundPlayer, then silence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using GameReaderCommon;
using SyvoNor.Core;
using SimHub.Plugins;
using SimHubLogger = SimHub.Logging.Current;

namespace SyvoNor.Plugin
{
    [PluginDescription("Your driving companion for Gran Turismo 7. Audio braking cues from your own best lap.")]
    [PluginAuthor("jalrano")]
    [PluginName("SyvoNor")]
    public class SyvoNorPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        /// <summary>
        /// Key used both by ReadCommonSettings in Init and by SaveSettings; changing it means Init
        /// no longer finds the stored settings and starts from a new CoachSettings.
        /// </summary>
        private const string SettingsKey = "GeneralSettings";

        private CoachSettings _settings;
        /// <summary>
        /// Volatile because the attached property delegates read it alongside DataUpdate; it is
        /// assigned once near the end of Init.
        /// </summary>
        private volatile CoachEngine _engine;
        private RawDataAdapter _adapter;
        /// <summary>
        /// One wrapper for the plugin's whole life: the context's Beeps and QuickControls hold this
        /// instance, so ApplyAudioSettings swaps its inner player rather than replacing it.
        /// </summary>
        private readonly SwitchableBeepPlayer _player = new SwitchableBeepPlayer();
        private string _soundsDir;
        /// <summary>
        /// Set by the ResetReference action and cleared by the next DataUpdate, which performs the
        /// reset on the F1 runtime or the engine, whichever is active.
        /// </summary>
        private volatile bool _resetRequested;
        /// <summary>
        /// True while the previous tick had a running game with data; its transitions drive
        /// ResetSession on start and FlushOpenAttempt on stop.
        /// </summary>
        private bool _wasRunning;
        /// <summary>
        /// Empty name and Guid.Empty mean nothing has been seen yet, so the first observed game or
        /// session never counts as a change.
        /// </summary>
        private string _observedHostGame = "";
        private Guid _observedHostSession;
        private CoachLog _log;
        private PluginContext _ctx;
        private volatile CoachDisplayState _displayState = CoachDisplayState.Waiting;
        /// <summary>
        /// Parallel to _moduleFailed: index i of that array marks _modules[i] as switched off.
        /// </summary>
        private PluginModule[] _modules = new PluginModule[0];
        private bool[] _moduleFailed = new bool[0];
        private readonly Stopwatch _updateTimer = new Stopwatch();
        private TelemetryModule _telemetry;
        private F1Module _f1;

        public PluginManager PluginManager { get; set; }

        public CoachSettings Settings { get { return _settings; } }

        public CoachDisplayState DisplayState
        {
            // A stale state is replaced by a waiting state, using the F1 wording while the F1
            // module is active.
            get { return _displayState.IsStale ? (F1Active ? CoachDisplayState.FromExperimentalGame("F1", "Telemetry stale; waiting for fresh source", false, false) : CoachDisplayState.Waiting) : _displayState; }
        }

        private static readonly ImageSource Icon = BuildIcon();

        public PluginContext Context { get { return _ctx; } }

        public IReadOnlyList<PluginModule> Modules { get { return _modules; } }

        public string DataRoot
        {
            get { return _ctx == null ? null : _ctx.DataRoot; }
        }

        public string SoundsFolder { get { return _soundsDir; } }

        public string AudioStatus { get; private set; } = "not initialised";

        public ProbeLogger Probe { get { return _telemetry == null ? null : _telemetry.Probe; } }

        internal RawDataAdapter Adapter { get { return _adapter; } }

        internal bool F1Active { get { return _f1 != null && _f1.Active; } }
        internal F1Module F1 { get { return _f1; } }
        /// <summary>
        /// Falls back to the context feedback only when it is a FeedbackQueue; any other
        /// implementation yields null.
        /// </summary>
        internal FeedbackQueue ActiveFeedbackQueue { get { return F1Active ? _f1.Queue : _ctx == null ? null : _ctx.Feedback as FeedbackQueue; } }
        internal StatusBoard ActiveFeedbackBoard { get { return F1Active ? _f1.Board : null; } }
        public string LeftMenuTitle { get { return "SyvoNor"; } }

        public ImageSource PictureIcon { get { return Icon; } }

        private static ImageSource BuildIcon()
        {
            var source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/SyvoNor;component/Assets/logo-white.png"));
            // Frozen so the shared static image can be used from any thread.
            source.Freeze();
            return source;
        }

        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new SettingsControl(this);
        }

        public void Init(PluginManager pluginManager)
        {
            SimHubLogger.Info("SyvoNor: starting");
            _log = new SimHubCoachLog();
            // The assembly folder, which is the SimHub folder here; "." only when the location has
            // no directory part.
            var binDir = Path.GetDirectoryName(typeof(SyvoNorPlugin).Assembly.Location) ?? ".";
            _soundsDir = Path.Combine(binDir, "SyvoNor", "sounds");
            var pluginFolderPath = Path.Combine(binDir, "SyvoNor");
            var dataRoot = Path.Combine(binDir, "PluginsData", "Common", "SyvoNor");
            Recovery = new PersonalDataRecovery(
                dataRoot,
                Path.Combine(binDir, "PluginsData", "Common", "SyvoNorPlugin.GeneralSettings.json"),
                Path.Combine(binDir, "PluginsData", "Common", "SyvoNor-backups"));
            var install = typeof(SyvoNorPlugin).Assembly;
            // The upgrade marker joins the module version ids of the plugin and core assemblies as
            // "mvid+mvid", so it differs whenever either assembly is rebuilt.
            Recovery.BeforeUpgrade(install.ManifestModule.ModuleVersionId.ToString("D") + "+" + typeof(CoachEngine).Assembly.ManifestModule.ModuleVersionId.ToString("D"));
            // The factory supplies a fresh CoachSettings when nothing is stored under the key.
            _settings = this.ReadCommonSettings(SettingsKey, () => new CoachSettings());
            // Failure is only logged; Init goes on without the data folder.
            try { Directory.CreateDirectory(dataRoot); } catch (Exception ex) { _log.Warn("could not create " + dataRoot + ": " + ex.Message); }
            _adapter = new RawDataAdapter();
            // Needs _settings and _soundsDir set first, and it saves settings at the end.
            ApplyAudioSettings();
            // The same store serves as Store, and its "datapack" subfolder holds downloaded data,
            // while bundled data is read from the plugin folder.
            var dataFolder = new DirectoryFileStore(dataRoot);
            _ctx = new PluginContext
            {
                Plugin = this,
                PluginManager = pluginManager,
                Settings = _settings,
                SimHubFolder = binDir,
                PluginFolder = pluginFolderPath,
                DataRoot = dataRoot,
                Store = dataFolder,
                BundledData = new DirectoryFileStore(Path.Combine(pluginFolderPath, "datapack")),
                DownloadedData = dataFolder.Sub("datapack"),
                Log = _log,
                Beeps = _player,
                Quick = new QuickControls(_settings, _player),
                Slots = new AnalysisBag(),
            };

            // Discover modules by reflection.
            _modules = CreateModules();
            // Must be resized whenever _modules is replaced, since both are indexed together.
            _moduleFailed = new bool[_modules.Length];
            // Null when no such module exists, which is why later uses go through ?. or null
            // checks.
            _telemetry = _modules.OfType<TelemetryModule>().FirstOrDefault();
            _f1 = _modules.OfType<F1Module>().FirstOrDefault();

            // These getters read the current engine or F1 runtime and do not mutate state.
            this.AttachDelegate("HasReference", () => F1Active ? _f1.Runtime.Active != null : _engine != null && _engine.HasReference);
            this.AttachDelegate("NextBrakeIn", () =>
            {
                var v = F1Active ? _f1.Runtime.NextBrakeIn : _engine != null ? _engine.NextBrakeIn : double.NaN;
                // NaN or infinity is published as -1.0; otherwise 12.3456 becomes 12.35.
                return IsFinite(v) ? Math.Round(v, 2) : -1.0;
            });
            this.AttachDelegate("CornerIndex", () => F1Active ? _f1.Runtime.CornerIndex : _engine != null ? _engine.CornerIndex : -1);
            this.AttachDelegate("LateralError", () =>
            {
                var v = F1Active ? _f1.Runtime.LateralError : _engine != null ? _engine.LateralError : double.NaN;
                return IsFinite(v) ? Math.Round(v, 1) : -1.0;
            });
            this.AttachDelegate("Status", () =>
            {
                // Adapter failures such as NoFields or NotGt7 take priority over the engine status
                // so the cause is visible.
                if (F1Active) return _f1.Status;
                return _adapter.Disabled || _adapter.StatusText == "NoFields" || _adapter.StatusText == "NotGt7"
                    ? _adapter.StatusText
                    : _engine == null ? _adapter.StatusText : _engine.Status.ToString();
            });
            this.AttachDelegate("AudioOutput", () => AudioStatus);
            this.AddAction("ResetReference", (a, b) =>
            {
                // Request only. DataUpdate owns the engine and everything hanging off it;
                // foreground action threads must not race it or assume what the thread
                // that serves SimHub commands happens to be.
                _resetRequested = true;
                if (_settings.DiagnosticsMode && Probe != null) Probe.NoteThread("action callback");
            });

            // Call order matters: Init, then ConfigureServices, engine creation, CreateAnalyzers,
            // then OnEngineCreated; a module that fails in one step is skipped in every later one.
            ForEachModule("Init", m => m.Init(_ctx));
            if (_settings.EnableV2Pipeline)
            {
                var services = new CoachServices();
                ForEachModule("ConfigureServices", m => m.ConfigureServices(_ctx, services));
                _engine = new CoachEngine(_settings, _ctx.Quick.Cues, services);
                ForEachModule("CreateAnalyzers", m =>
                {
                    var analyzers = m.CreateAnalyzers(_ctx);
                    if (analyzers == null) return;
                    // Null analyzer lists and null entries are ignored rather than passed to the
                    // engine.
                    foreach (var analyzer in analyzers) if (analyzer != null) _engine.AddAnalyzer(analyzer);
                });
            }
            else
            {
                // The v1 engine gets no services, and no module analyzers are collected.
                _engine = new CoachEngine(_settings, _ctx.Quick.Cues);
                _log.Info("EnableV2Pipeline is off: running the v1 engine");
            }
            // Set only after all analyzers are added, so OnEngineCreated sees a complete engine.
            _ctx.Engine = _engine;
            ForEachModule("OnEngineCreated", m => m.OnEngineCreated(_ctx, _engine));
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            _updateTimer.Restart();
            // The finally block records the cost even when the core throws.
            try { DataUpdateCore(ref data); }
            finally { _telemetry?.RecordUpdateCost(_updateTimer.Elapsed.TotalMilliseconds); }
        }

        private void DataUpdateCore(ref GameData data)
        {
            // The host game name and SessionId are the evidence for an in-place game
            // change: a new session or a different game name resets the session.
            if (data.GameRunning && data.NewData != null)
            {
                var game = data.GameName ?? "";
                // Example: previous session A and new session B, both non-empty, count as a
                // change; a game name that goes empty never does.
                bool hostChanged = (_observedHostSession != Guid.Empty && data.SessionId != Guid.Empty && data.SessionId != _observedHostSession)
                    || (_observedHostGame.Length > 0 && game.Length > 0 && game != _observedHostGame);
                // The open attempt is flushed before ResetSession so it closes with a reason;
                // clearing _wasRunning makes the next running tick reset the session again.
                if (hostChanged) { _engine.FlushOpenAttempt("Observed host session or game identity changed"); _engine.ResetSession(); _engine.ForgetSessionLocalAttemptReferences(); _ctx.Feedback?.Clear(); _telemetry?.Capture?.Stop(); _wasRunning = false; }
                if (data.SessionId != Guid.Empty) _observedHostSession = data.SessionId;
                if (game.Length > 0) _observedHostGame = game;
            }
            // The F1 module owns the whole pipeline while it is active: no engine updates.
            // Stop capture once on the transition.
            _f1?.Observe(data);
            if (_f1 != null && _f1.Wants(data))
            {
                // Runs only on the transition into F1: GT7 state, feedback and capture are torn
                // down once, then F1 takes over.
                if (!_f1.Active) { _engine.FlushOpenAttempt("GT7 game departed for F1"); _engine.ResetSession(); _engine.ForgetSessionLocalAttemptReferences(); _ctx.Feedback?.Clear(); _telemetry?.Capture?.Stop(); _f1.Activate(); _wasRunning = false; }
                if (_resetRequested) { _resetRequested = false; _f1.ResetReference(); }
                _f1.Update(data);
                // Returns early, so neither the GT7 engine nor the module hooks run while F1 owns
                // the tick.
                _displayState = CoachDisplayState.FromExperimentalGame("F1", _f1.Status, data.GameRunning && data.NewData != null, _f1.Runtime.Active != null);
                return;
            }
            // Transition back from F1: the engine starts a clean session.
            if (_f1 != null && _f1.Active)
            {
                _f1.Deactivate();
                _engine.ResetSession();
                _engine.ForgetSessionLocalAttemptReferences();
                _wasRunning = false;
            }
            if (_resetRequested)
            {
                _resetRequested = false;
                _engine.ResetReference();
            }
            // The first missing/not-running sample closes the attempt immediately.
            if (_wasRunning && (!data.GameRunning || data.NewData == null)) _engine.FlushOpenAttempt("Game stopped or telemetry lost");
            // Module hooks receive a copy of the observed GameData rather than the
            // mutable reference.
            var observed = data;
            // Hooks run even when the game is stopped, before the early return below.
            for (int i = 0; i < _modules.Length; i++) if (!_moduleFailed[i]) { try { _modules[i].BeforeEngineUpdate(_ctx, observed); } catch (Exception ex) { FailModule(i, "BeforeEngineUpdate", ex); } }
            if (!data.GameRunning || data.NewData == null)
            {
                _wasRunning = false;
                _displayState = CoachDisplayState.Waiting;
                return;
            }
            // First running tick after a stop or start-up: the engine begins a new session.
            if (!_wasRunning)
            {
                _wasRunning = true;
                _engine.ResetSession();
            }
            // A frame that cannot be built leaves _wasRunning set and shows the adapter's reason.
            if (!_adapter.TryToFrame(data, out var frame))
            {
                _displayState = CoachDisplayState.Unavailable(_adapter.StatusText);
                return;
            }
            _engine.Update(frame);
            for (int i = 0; i < _modules.Length; i++) if (!_moduleFailed[i]) { try { _modules[i].AfterEngineUpdate(_ctx, observed, frame); } catch (Exception ex) { FailModule(i, "AfterEngineUpdate", ex); } }
            // A paused or off-track frame is reported as paused.
            _displayState = CoachDisplayState.FromStatus(_engine.Status, frame.Paused || !frame.OnTrack);
        }

        public void End(PluginManager pluginManager)
        {
            // A shutdown failure is logged and the rest of teardown still runs.
            try { if (_engine != null) _engine.Shutdown(); } catch (Exception ex) { if (_log != null) _log.Warn("engine shutdown failed: " + ex.Message); }
            // Controls still push changes; this covers the rest.
            SaveSettings();
            // Disposed in reverse Order, including modules that were marked failed.
            for (int i = _modules.Length - 1; i >= 0; i--) try { _modules[i].Dispose(); } catch (Exception ex) { if (_log != null) _log.Warn("module " + _modules[i].GetType().Name + " failed to dispose: " + ex.Message); }
            _player.Dispose();
        }

        public void ApplyAudioSettings()
        {
            // Null means no player chosen yet; the fallback block below runs until one is.
            IBeepPlayer inner = null;
            if (_settings.EnableV2Pipeline)
            {
                if (MixerSupport.IsAvailable())
                {
                    try
                    {
                        var device = AudioDevices.Resolve(_settings.OutputDeviceName, out var foundDevice);
                        inner = MixerSupport.Create(device, _soundsDir, _settings.Volume, _settings.SpeechVolume);
                        var name = ((IVoiceLane)inner).DeviceName;
                        var deviceNamed = !string.IsNullOrWhiteSpace(_settings.OutputDeviceName);
                        // Example: device "Headset" named but not found gives "'Headset' not
                        // found, using default (mixer): " plus the actual device name.
                        AudioStatus = !deviceNamed || foundDevice ? "WASAPI mixer: " + name : "'" + _settings.OutputDeviceName + "' not found, using default (mixer): " + name;
                        if (deviceNamed && !foundDevice) SimHubLogger.Warn("SyvoNor: " + AudioStatus);
                    }
                    catch (Exception ex)
                    {
                        SimHubLogger.Warn("SyvoNor: audio mixer unavailable (" + ex.Message + "); beeps use the v1 output and speech is off.");
                        inner = null;
                    }
                }
                else SimHubLogger.Warn("SyvoNor: SimHub's NAudio has no MixingSampleProvider; beeps use the v1 output and speech is off.");
            }
            // The v1 path, or the fallback when the mixer is unavailable or failed: WASAPI on the
            // resolved device, then SoundPlayer, then silence.
            if (inner == null)
            {
            try
            {
                var device = AudioDevices.Resolve(_settings.OutputDeviceName, out var foundDevice);
                var wasapi = new NAudioBeepPlayer(device, _soundsDir, _settings.Volume);
                inner = wasapi;
                var deviceNamed = !string.IsNullOrWhiteSpace(_settings.OutputDeviceName);
                AudioStatus = !deviceNamed || foundDevice ? "WASAPI: " + wasapi.DeviceName : "'" + _settings.OutputDeviceName + "' not found, using default: " + wasapi.DeviceName;
                if (deviceNamed && !foundDevice) SimHubLogger.Warn("SyvoNor: " + AudioStatus);
            }
            catch (Exception ex)
            {
                SimHubLogger.Error("SyvoNor: WASAPI output unavailable (" + ex.Message + "), falling back to SoundPlayer on the system default device.");
                try
                {
                    inner = new WavBeepPlayer(_soundsDir, _settings.Volume);
                    AudioStatus = "SoundPlayer (system default)";
                }
                catch (Exception ex2)
                {
                    SimHubLogger.Error("SyvoNor: could not load beep sounds from " + _soundsDir + ": " + ex2.Message);
                    inner = new SilentBeepPlayer();
                    AudioStatus = "Silent (sounds missing)";
                }
            }
            }
            // Swapping keeps every holder of _player on the new output.
            _player.Swap(inner);
            // Whichever path was taken is recorded for the support log, so the first
            // thing to ask a tester who reports "no sound" is already on disk.
            if (_log != null) _log.Info("audio output: " + AudioStatus);
            SaveSettings();
        }

        public void ApplyVolume()
        {
            // A live adjustment only needs saving; otherwise the whole output is rebuilt, which
            // saves too.
            if (TryApplyLiveVolume()) SaveSettings();
            else ApplyAudioSettings();
        }

        /// <summary>Applies volume changes in place; true if the current player handled it.</summary>
        public bool TryApplyLiveVolume()
        {
            // The mixer is checked first and takes both volumes; the SoundPlayer and silent
            // players return false.
            var current = _player.Inner;
            var mixer = current as IVoiceLane;
            if (mixer != null) { mixer.SetVolume(_settings.Volume, _settings.SpeechVolume); return true; }
            var wasapi = current as NAudioBeepPlayer;
            if (wasapi != null) { wasapi.SetVolume(_settings.Volume); return true; }
            return false;
        }

        public void TestBeep()
        {
            _player.Play(Cue.Short);
        }

        /// <summary>Backup and recovery of personal data and settings.</summary>
        public PersonalDataRecovery Recovery { get; private set; }

        /// <summary>Save settings in the format SimHub's settings file expects.</summary>
        public void SaveSettings()
        {
            // Serialises saves from Init, End, the settings controls and audio changes.
            lock (_saveGate)
                this.SaveCommonSettings(SettingsKey, _settings);
        }

        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        private PluginModule[] CreateModules()
        {
            Type[] types;
            // GetTypes throws when any type fails to load; the types that did load are still used.
            try { types = typeof(SyvoNorPlugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
                _log.Warn("some plugin types could not be loaded: " + ex.Message);
            }
            var created = new List<KeyValuePair<int, PluginModule>>();
            // Only concrete PluginModule types with a public parameterless constructor qualify;
            // ordinal sorting by full name keeps creation order repeatable.
            foreach (var type in types.Where(t => !t.IsAbstract && typeof(PluginModule).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null).OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                // A constructor that throws only drops that module.
                try { var module = (PluginModule)Activator.CreateInstance(type); created.Add(new KeyValuePair<int, PluginModule>(module.Order, module)); }
                catch (Exception ex) { _log.Error("module " + type.Name + " could not be created: " + ex.Message); }
            }
            // Two modules with one Order: keep the first and say so.
            var ordered = new List<PluginModule>();
            // The sort is stable, so among equal Order values the type earlier by full name wins:
            // A.X and B.Y both at 10 keeps A.X.
            foreach (var p in created.OrderBy(p => p.Key))
            {
                if (ordered.Count > 0 && ordered[ordered.Count - 1].Order == p.Key)
                {
                    _log.Error("modules " + ordered[ordered.Count - 1].GetType().Name + " and " + p.Value.GetType().Name + " share Order " + p.Key + "; " + p.Value.GetType().Name + " is skipped");
                    try { p.Value.Dispose(); } catch (Exception) { }
                    continue;
                }
                ordered.Add(p.Value);
            }
            _log.Info("modules: " + string.Join(", ", ordered.Select(m => m.Order + " " + m.GetType().Name)));
            return ordered.ToArray();
        }

        private void ForEachModule(string what, Action<PluginModule> call)
        {
            for (int i = 0; i < _modules.Length; i++) if (!_moduleFailed[i]) { try { call(_modules[i]); } catch (Exception ex) { FailModule(i, what, ex); } }
        }

        private void FailModule(int index, string where, Exception ex)
        {
            _moduleFailed[index] = true;
            // Nothing clears the flag, so the module stays off for the rest of the process.
            _log.Error("module " + _modules[index].GetType().Name + " failed in " + where + " and is off until SimHub restarts: " + ex);
        }

        /// <summary>
        /// Lock object for SaveSettings only.
        /// </summary>
        private readonly object _saveGate = new object();
    }
}
