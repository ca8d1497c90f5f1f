using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Controls;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Wiring for the v2 replay-only reference capture. The analyzer runs on the
    /// engine thread; the panel requests are captured under a lock and serviced
    /// from a lock-free read of the coach thread's last activity time, so the
    /// panel path can never block on the coach tick even when the coach is hot.
    /// When the pipeline is inactive (v1), Status is NotActive.
    /// </summary>
    public sealed class ReplayCaptureModule : PluginModule
    {
        /// <summary>
        /// A shared empty status, so the property lambdas never see a null Status.
        /// </summary>
        private static readonly ReplayCaptureStatus NotReady = new ReplayCaptureStatus();

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _serviceGate = new object();

        private PluginContext _ctx;
        private ReplayCaptureAnalyzer _analyzer;
        private ReferenceManager _manager;
        private ForwardedUdpSource _udp;
        private ReplayCaptureStatus _v1Status;

        // Activity time of the coach thread (stopwatch ms), written at the top of
        // every host callback. The panel reads it to detect a detached coach
        // without ever taking a lock the tick may hold.
        private long _lastHostCallMs = long.MinValue / 2;

        /// <summary>
        /// Request flags are set from any thread and consumed only inside ServiceRequests under
        /// _serviceGate.
        /// </summary>
        private volatile bool _armRequested;
        private volatile bool _cancelRequested;
        private volatile bool _clearOffsetRequested;
        private volatile bool _ownLapChecked;
        private volatile bool _gameRunning;

        public override string Name { get { return "ReplayCapture"; } }
        public override int Order { get { return 40; } }
        public override SettingsTab PanelTab { get { return SettingsTab.References; } }
        public bool OwnLapChecked { get { return _ownLapChecked; } set { _ownLapChecked = value; } }
        public ForwardedUdpSource Listener { get { return _udp; } }

        public ReplayCaptureStatus Status
        {
            get
            {
                // With no engine, NotReady is returned. In v1 (no Services), the fixed unavailable
                // status built in OnEngineCreated is used. In v2, the status comes from the engine
                // board.
                CoachEngine engine = _ctx != null ? _ctx.Engine : null;
                if (engine == null)
                    return NotReady;
                if (engine.Services == null)
                    return _v1Status ?? NotReady;
                return engine.Board.Get<ReplayCaptureStatus>() ?? NotReady;
            }
        }

        public bool CanDiscard
        {
            // Applies the same checks as Discard apart from the track and car arguments.
            get { return _ctx != null && _ctx.Engine != null && _ctx.Engine.Services != null && _manager != null && _analyzer != null; }
        }

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            ctx.AttachProperty<string>("ReplayCaptureState", () => Status.State);
            ctx.AttachProperty<string>("ReplayCaptureMessage", () => Status.Message);
            ctx.AttachProperty<string>("ReplayCaptureSource", () => Status.Source);
            ctx.AttachProperty<bool>("ReplayFramesSeen", () => Status.ReplayFramesSeen);
            // The host action only raises a flag; arming happens on the next ServiceRequests,
            // using whatever OwnLapChecked value was last set.
            ctx.AddAction("ArmReplayCapture", () => _armRequested = true);
            ctx.AddAction("CancelReplayCapture", () => _cancelRequested = true);
        }

        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx)
        {
            // Missing slots or a missing pack fall back to DataPack.Empty, so car resolution still
            // runs with an empty catalog.
            DataPack pack = ctx.Slots != null ? ctx.Slots.Get<DataPack>() : null;
            if (pack == null)
                pack = DataPack.Empty;
            CarCatalog cars = pack.Cars;
            ReferenceManager manager = ctx.Slots != null ? ctx.Slots.Get<ReferenceManager>() : null;
            _manager = manager;
            System.Func<TelemetryFrame, CarIdentity> resolveCar =
                frame => CarIdentityResolver.Resolve(ref frame, cars);
            // Without a References module, every captured record completes at once with
            // TrackMatch.None and a reason, so the analyzer's completion path still runs.
            System.Action<ReferenceRecord, System.Action<TrackMatch, string>> offerCaptured = manager != null
                ? (System.Action<ReferenceRecord, System.Action<TrackMatch, string>>)manager.OfferCaptured
                : (record, completed) =>
                {
                    if (completed != null)
                        completed(TrackMatch.None, "the References module is not loaded");
                };
            _analyzer = new ReplayCaptureAnalyzer(
                ctx.Settings,
                new DecelerationBrakePointSource(),
                ctx.BrakePoints,
                resolveCar,
                offerCaptured,
                () => _clock.Elapsed.TotalMilliseconds);
            // The listener reads _gameRunning through the lambda, so it always sees the value from
            // the latest host callback.
            _udp = new ForwardedUdpSource(_analyzer, () => _gameRunning, ctx.Log);
            return new[] { (CoachAnalyzer)_analyzer };
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            if (engine.Services == null)
            {
                _v1Status = new ReplayCaptureStatus
                {
                    State = ReplayCaptureState.Unavailable.ToString(),
                    Message = "Replay capture needs the v2 pipeline (setting EnableV2Pipeline).",
                    Source = ctx.Settings.ReplayCaptureSource.ToString()
                };
            }
        }

        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            _gameRunning = data.GameRunning;
            // Every host callback proves the coach thread alive; the panel infers
            // a detach from the gap without ever touching an engine lock.
            Interlocked.Exchange(ref _lastHostCallMs, (long)_clock.Elapsed.TotalMilliseconds);
            ServiceRequests();
        }

        // ---- panel entry points (any thread) --------------------------------

        public void RequestArm(bool ownLap)
        {
            // _ownLapChecked is written before the arm flag. Volatile writes keep this order, so a
            // service that sees the flag also sees the choice.
            _ownLapChecked = ownLap;
            _armRequested = true;
        }

        public void RequestCancel()
        {
            _cancelRequested = true;
        }

        public void RequestClearOffset()
        {
            _clearOffsetRequested = true;
        }

        /// <summary>Discards a captured reference. The deletion is posted to the
        /// coach thread; returns false when nothing can be discarded.</summary>
        public bool Discard(TrackKey track, CarIdentity car)
        {
            CoachEngine engine = _ctx != null ? _ctx.Engine : null;
            ReferenceManager manager = _manager;
            ReplayCaptureAnalyzer analyzer = _analyzer;
            if (engine == null || engine.Services == null || manager == null || analyzer == null || track == null || car == null)
                return false;
            // The unsaved-offer record lives in coach-thread analyzer state, so
            // the whole deletion is marshalled to that thread.
            engine.Post(delegate
            {
                bool removed = manager.DeleteReference(track, car, ReferenceKind.Captured);
                // The deletion result is passed on so the analyzer knows whether a stored
                // reference was actually removed.
                analyzer.MarkCaptureDiscarded(track, car, removed);
            });
            return true;
        }

        /// <summary>
        /// Called from the panel render loop. If the host stopped calling update
        /// for over a second, the coach is detached: service requests directly so
        /// the UDP listener stops and the capture terminates without a game frame.
        /// </summary>
        public void TickFromPanel()
        {
            // The initial MinValue/2 makes the gap huge without overflowing, so before any host
            // call the panel services requests immediately.
            long last = Interlocked.Read(ref _lastHostCallMs);
            // Example: with the last host call at 5000 ms, a tick at 5600 ms returns here, while
            // one at 6200 ms services the requests.
            if ((long)_clock.Elapsed.TotalMilliseconds - last < 1000)
                return;
            ServiceRequests();
        }

        private void ServiceRequests()
        {
            ReplayCaptureAnalyzer analyzer = _analyzer;
            if (analyzer == null)
            {
                // With no analyzer, pending requests are dropped rather than held until one
                // exists.
                _armRequested = _cancelRequested = _clearOffsetRequested = false;
                return;
            }
            // The host callback and the panel tick can both get here, so each pass runs
            // exclusively.
            lock (_serviceGate)
            {
                // Cancel runs before arm, so a cancel and an arm pending in the same pass leave a
                // freshly armed capture. The offset is cleared after arming.
                if (_cancelRequested)
                {
                    _cancelRequested = false;
                    analyzer.Cancel();
                }
                if (_armRequested)
                {
                    _armRequested = false;
                    analyzer.Arm(_ctx.Settings.ReplayCaptureSource, _ownLapChecked);
                }
                if (_clearOffsetRequested)
                {
                    _clearOffsetRequested = false;
                    analyzer.ClearOffset();
                }
                // The UDP listener is wanted only while a UDP-forward capture is active; it is
                // started or stopped to match.
                bool wantUdp = analyzer.ArmedSource == ReplayCaptureSource.UdpForward
                    && ReplayCaptureSession.IsActive(analyzer.State);
                if (wantUdp && !_udp.IsRunning)
                {
                    string error;
                    if (!_udp.Start(_ctx.Settings.UdpForwardPort, out error))
                        analyzer.MarkUnavailable(error);
                }
                else if (!wantUdp && _udp.IsRunning)
                {
                    _udp.Stop();
                }
                // The listener's own poll also ticks the analyzer; when it is not
                // running the panel-driven path carries the termination decision.
                if (!_udp.IsRunning)
                    analyzer.Tick(_gameRunning);
            }
        }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            return new CapturePanel(this, ctx);
        }

        public override void Dispose()
        {
            // _udp is null when CreateAnalyzers never ran.
            if (_udp != null)
                _udp.Dispose();
        }
    }
}
