using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Captures the GT7 replay that is currently playing into a stored reference. Arming
    /// starts a session, and the session records one complete playback lap. The finished lap
    /// is reduced to a ReferenceRecord and offered to the reference manager. For an own-lap
    /// capture it is used instead to calibrate the car's replay offset against a kept live lap.
    ///
    /// There are two inputs. SimHub frames arrive through OnFrame. Forwarded UDP frames
    /// arrive through OnForwardedFrame on the detached lane.
    ///
    /// Threading: every session change runs under _gate, and the published fields are read
    /// without the lock. Worker results come back through a queue and are applied under the
    /// lock. The jobs returned from a locked section run only after the lock is released.
    /// </summary>
    public sealed class ReplayCaptureAnalyzer : CoachAnalyzer
    {
        /// <summary>The port SimHub's own GT7 reader uses; never accepted as a forwarding port.</summary>
        public const int ReservedGamePort = 33740;
        /// <summary>Replays are played locally, so the forwarding listener binds to loopback only.</summary>
        public const string ForwardBindAddress = "127.0.0.1";
        /// <summary>
        /// Live laps kept for a calibration. A replay captured a little later still finds its
        /// matching lap, but a lap that is long gone no longer calibrates.
        /// </summary>
        public const int MaxKeptLiveLaps = 5;
        /// <summary>Feedback key shared by every capture outcome.</summary>
        public const string MessageKey = "replay:capture";

        private readonly CoachSettings _settings;
        private readonly BrakePointSource _decel;
        private readonly BrakePointSource _livePoints;
        private readonly Action<ReferenceRecord, Action<TrackMatch, string>> _offer;
        private readonly Func<double> _clock;
        private readonly ReplayCaptureSession _session;
        private CoachServices _services;

        private volatile ReferenceRecord _base;
        private volatile CarIdentity _currentCar;
        private volatile bool _seen;

        // What the other plugins read (written under _gate, read lock-free).
        private volatile int _state;
        private volatile int _armedSource;
        private long _wallOffsetBits;

        private volatile bool _publishedSeen;
        private long _statusVersion;

        // The track key a captured reference belongs to. It is nulled again if the driver
        // discards the capture, so the "Captured" line cannot outlive the file.
        // Read and written under _gate.
        private TrackKey _capturedTrack;
        // The car beside that label, so a discard clears only its own capture.
        // Read and written under _gate.
        private CarIdentity _capturedCar;
        private ReplayCaptureState _announcedState;

        private readonly object _gate = new object();
        // Worker results waiting to reach the session. The lock may NOT be held across a
        // Post: a worker job completing under the lock would deadlock against it.
        private readonly ConcurrentQueue<Outcome> _outcomes = new ConcurrentQueue<Outcome>();
        private readonly List<KeptLap> _kept = new List<KeptLap>();

        // The stored offset for the current car, read lock-free by the publisher.
        private volatile string _offsetText = "";
        private volatile string _offsetCarKey = "";

        // What was last posted, so the throttle below stays cheap.
        private volatile int _publishedSettingSource = -1;
        private volatile string _publishedOffset = "";
        private int _publishedSessionVersion = -1;
        private int _publishedFrames = -1;
        private double _lastPublishMs = double.NegativeInfinity;

        private string _captureText = "";

        // The outcome already announced, so a repeated call cannot announce it twice.
        private int _announcedGeneration = -1;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public ReplayCaptureAnalyzer(CoachSettings settings,
                                     BrakePointSource decelerationPoints,
                                     BrakePointSource livePoints,
                                     Func<TelemetryFrame, CarIdentity> resolveCar,
                                     Action<ReferenceRecord, Action<TrackMatch, string>> offerCaptured,
                                     Func<double> clockMs)
        {
            // Only settings is required. A missing point source, offer callback or clock is
            // handled below or where it is used.
            if (settings == null) throw new ArgumentNullException("settings");

            _settings = settings;
            _decel = decelerationPoints;
            _livePoints = livePoints;
            _offer = offerCaptured;

            // By default the clock is a private stopwatch, so the session times only ever move
            // forward.
            if (clockMs == null)
            {
                var sw = Stopwatch.StartNew();
                clockMs = () => sw.Elapsed.TotalMilliseconds;
            }
            _clock = clockMs;
            _session = new ReplayCaptureSession(settings, resolveCar);
        }

        public override string Name { get { return "ReplayCapture"; } }
        public override int Order { get { return 50; } }

        // The raw flags decide whether a frame is a replay. Without them, a capture from SimHub
        // frames is marked unavailable instead of waiting forever.
        public override TelemetryChannels RequiredChannels
        {
            get { return TelemetryChannels.RawFlags; }
        }

        public ReplayCaptureState State { get { return (ReplayCaptureState)_state; } }

        /// <summary>The source of the armed capture; for UdpForward OnForwardedFrame is its whole input.</summary>
        public ReplayCaptureSource ArmedSource { get { return (ReplayCaptureSource)_armedSource; } }

        /// <summary>True once a replay has been seen at all.</summary>
        public bool ReplayFramesSeen { get { return _seen; } }

        // ===================================================================
        // Forwarding setup
        // ===================================================================

        /// <summary>
        /// The forwarding port must not be the port SimHub's own GT7 reader uses (33740),
        /// and it must lie within 1024..65535.
        /// </summary>
        public static bool IsAllowedForwardPort(int port, out string reason)
        {
            if (port == ReservedGamePort)
            {
                reason = "Port " + ReservedGamePort + " belongs to SimHub's GT7 reader; choose another port (default 33745).";
                return false;
            }
            if (port < 1024 || port > 65535)
            {
                reason = "Choose a port between 1024 and 65535 (default 33745).";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Opens the forwarding listener on the loopback address.
        /// Returns null with a user-presentable reason when the port is refused.
        /// </summary>
        public static Socket OpenForwardSocket(int port, int receiveTimeoutMs, out string reason)
        {
            // The reason has already been set by IsAllowedForwardPort.
            if (!IsAllowedForwardPort(port, out reason)) return null;

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Best effort: keeps a second program from binding the same port and
                // seeing the same datagrams.
                try { socket.ExclusiveAddressUse = true; }
                catch (SocketException) { } // not supported in this configuration
                catch (PlatformNotSupportedException) { }

                socket.ReceiveTimeout = receiveTimeoutMs;
                // The socket is bound to loopback, so only local senders reach it.
                socket.Bind(new IPEndPoint(IPAddress.Parse(ForwardBindAddress), port));
                reason = null;
                return socket;
            }
            catch (SocketException ex)
            {
                // The socket is closed on any bind failure, so the port is not left held.
                socket.Close();
                // Both errors mean the port cannot be used right now, so the driver is told to
                // pick another one.
                bool busy = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                            || ex.SocketErrorCode == SocketError.AccessDenied;
                reason = busy
                    ? "Port " + port.ToString(Inv) + " is in use by another program or reserved by Windows. Choose another forward port."
                    : "Could not listen on " + ForwardBindAddress + ":" + port.ToString(Inv) + " (" + ex.SocketErrorCode.ToString() + ").";
                return null;
            }
        }

        // ===================================================================
        // Attach
        // ===================================================================

        public override void OnAttached(CoachServices services)
        {
            _services = services;

            // This is forced so that the board holds a status before any capture is armed.
            lock (_gate) Publish_Locked(true);
        }

        /// <summary>Remembered so the next Arm can hand it to the session.</summary>
        public override void OnReferenceChanged(ReferenceRecord reference)
        {
            // This is read under the lock by Arm. A frame that carries a reference overrides it.
            _base = reference;
        }

        // ===================================================================
        // Controls
        // ===================================================================

        /// <summary>
        /// Arms a capture from the given source. An own-lap capture calibrates the replay
        /// offset instead of storing a reference.
        /// </summary>
        public void Arm(ReplayCaptureSource source, bool ownLap)
        {
            Action after;
            lock (_gate)
            {
                // The source is published before the session arms, so OnFrame and OnForwardedFrame
                // route the first frames correctly.
                _armedSource = (int)source;
                _session.Arm(_clock.Invoke(), source, ownLap, _base);
                after = AfterSessionCall_Locked(false);
            }
            // The job runs after the lock is released, because a worker Post must not happen under
            // _gate.
            if (after != null) after();
        }

        public void Cancel()
        {
            Action after;
            lock (_gate)
            {
                _session.Cancel();
                after = AfterSessionCall_Locked(false);
            }
            if (after != null) after();
        }

        /// <summary>
        /// Timeout checking with no frame to ride on. The panel calls it, so a game that
        /// stopped publishing fails the armed session instead of waiting forever behind a
        /// stale visible status.
        /// </summary>
        public void Tick(bool hostRunning)
        {
            // The fast path reads only volatile fields. The lock is taken only while a capture is
            // active, an outcome waits, or the status is stale.
            if (!ReplayCaptureSession.IsActive(State) && _outcomes.IsEmpty && !StatusStale()) return;

            Action after;
            lock (_gate)
            {
                _session.CheckTimeouts(_clock.Invoke(), hostRunning);
                after = AfterSessionCall_Locked(false);
            }
            if (after != null) after();
        }

        /// <summary>
        /// <see cref="Tick"/> for the forwarded-UDP source, run on the detached lane. A lap
        /// finished there is built right away instead of being posted to the worker.
        /// </summary>
        public void TickForwarded(bool hostRunning)
        {
            if (!ReplayCaptureSession.IsActive(State) && _outcomes.IsEmpty && !StatusStale()) return;

            Action after;
            lock (_gate)
            {
                _session.CheckTimeouts(_clock.Invoke(), hostRunning);

                after = AfterSessionCall_Locked(true);
            }
            if (after != null) after();
        }

        // ===================================================================
        // Detached-lane hook
        // ===================================================================

        /// <summary>
        /// One forwarded frame, called only from the detached lane. It is ignored unless a
        /// UdpForward capture is active.
        /// </summary>
        public void OnForwardedFrame(in TelemetryFrame frame)
        {
            // This lock-free check only keeps frames cheap. The state can change before the lock
            // is taken, so it is checked again under the lock.
            if (ArmedSource != ReplayCaptureSource.UdpForward || !ReplayCaptureSession.IsActive(State)) return;

            Action after;
            lock (_gate)
            {
                // The session may have finished between the unlocked check and the lock.
                if (ReplayCaptureSession.IsActive(_session.State))
                    _session.OnFrame(in frame, _clock.Invoke());
                after = AfterSessionCall_Locked(true);
            }
            if (after != null) after();
        }

        /// <summary>Fails the armed capture with the given reason.</summary>
        public void MarkUnavailable(string reason)
        {
            Action after;
            lock (_gate)
            {
                _session.MarkUnavailable(reason);
                after = AfterSessionCall_Locked(false);
            }
            if (after != null) after();
        }

        /// <summary>Tells the panel the driver discarded this capture, matched by track AND car, so the "Captured: X" line cannot outlive the file.</summary>
        public void MarkCaptureDiscarded(TrackKey track, CarIdentity car, bool deleted)
        {
            if (track == null || car == null) return;

            lock (_gate)
            {
                // Both track and car must equal the last accepted capture. A discard of any other
                // reference leaves the label alone.
                if (_capturedTrack == null || _capturedCar == null || !_capturedTrack.Equals(track) || !_capturedCar.Equals(car)) return;

                // The capture text is kept with a suffix, so the panel still says what was
                // captured. Clearing the track and car makes a second discard a no-op.
                _captureText = _captureText + (deleted ? " (discarded)" : " (discarded; the file was already gone)");
                _capturedTrack = null;
                _capturedCar = null;
                // A discard does not change the session version, so the post must be forced or the
                // panel keeps the old line.
                Publish_Locked(true);
            }
        }

        /// <summary>Forgets this car's calibration.</summary>
        public void ClearOffset()
        {
            var car = _currentCar;
            var services = _services;
            if (car == null || services == null || services.Profiles == null) return;

            Action job = delegate
            {
                ReplayOffsetCalibrator.ClearOffset(services.Profiles, car);
                // This runs on the worker when there is one. NaN with zero samples shows the car
                // as uncalibrated.
                SetOffsetText(car, double.NaN, 0);
            };

            // Without a worker, the profile write runs on the caller's thread.
            if (services.Worker != null) services.Worker.Post(job);
            else job();
        }

        // ===================================================================
        // Frame path
        // ===================================================================

        public override void OnFrame(FrameContext ctx)
        {
            // The wall estimate is stored as its bit pattern, so it is published by one write
            // and read lock-free.
            Interlocked.Exchange(ref _wallOffsetBits, BitConverter.DoubleToInt64Bits(ctx.WallTimeMs - _clock.Invoke()));

            if (ctx.Reference != null) _base = ctx.Reference;
            if (ctx.Car != null) _currentCar = ctx.Car;

            // Replay playback was seen at any point this run.
            if (!_seen && ctx.Session == SessionState.ReplayOrDemo) _seen = true;

            // With nothing armed on this source, nothing waiting and nothing stale, a frame
            // takes no lock. The UDP source's input arrives on the detached lane instead.
            bool listens = ArmedSource == ReplayCaptureSource.SimHub && ReplayCaptureSession.IsActive(State);
            if (!listens && _outcomes.IsEmpty && !StatusStale()) return;

            Action after;
            lock (_gate)
            {
                // This repeats the check under the lock, because listens was computed before the
                // lock was taken.
                if (listens && ReplayCaptureSession.IsActive(_session.State))
                {
                    // Only the missing set decides whether the flags are unavailable.
                    if ((ctx.ChannelsMissing & TelemetryChannels.RawFlags) != 0)
                        _session.MarkUnavailable("SimHub does not expose the GT7 flags, so replays cannot be told from driving. Use UDP forwarding, see instructions.");
                    else
                        _session.OnFrame(in ctx.Frame, _clock.Invoke());
                }
                after = AfterSessionCall_Locked(false);
            }
            if (after != null) after();
        }

        // ===================================================================
        // Live-lap ledger
        // ===================================================================

        public override void OnLapCompleted(LapContext ctx)
        {
            var lap = ctx.Lap;
            if (lap == null || lap.Car == null) return;

            var profiles = ctx.Profiles != null ? ctx.Profiles : (_services != null ? _services.Profiles : null);

            // A different car brings a different stored offset: fetch it once per car
            // change, never per lap.
            if (!string.Equals(_offsetCarKey, lap.Car.Key, StringComparison.Ordinal) && profiles != null)
            {
                int samples;
                double stored = ReplayOffsetCalibrator.ReadOffset(profiles, lap.Car, out samples);
                SetOffsetText(lap.Car, stored, samples);
            }

            // An own-lap capture can only match a clean lap.
            if (!lap.IsClean || lap.LapTimeMs <= 0 || lap.Geometry == null || lap.Trace == null || _livePoints == null) return;

            // The same geometry the brake-point publisher uses, so the offset is estimated in
            // the frame of the line the driver actually brakes at.
            var points = _livePoints.Extract(lap.Geometry, lap.Trace, _settings);
            _kept.Add(new KeptLap(lap.Car, lap.LapTimeMs, lap.Geometry.Points, lap.Geometry.LapLength, points != null ? points : new BrakePoint[0]));
            while (_kept.Count > MaxKeptLiveLaps) _kept.RemoveAt(0);
        }

        // ===================================================================
        // Completion and fan-out
        // ===================================================================

        /// <summary>
        /// Called with the lock held after every session call that may have finished or
        /// failed the capture. Returns the job to run outside the lock, or null.
        /// </summary>
        private Action AfterSessionCall_Locked(bool listenerThread)
        {
            Action job = null;

            ApplyOutcomes_Locked();

            // A validating session may hold a finished lap: take it, start its build, and
            // apply any outcomes that arrived meanwhile.
            if (_session.State == ReplayCaptureState.Validating)
            {
                var raw = _session.TakeFinishedLap();
                if (raw != null)
                    job = StartBuild_Locked(raw, _session.Generation, _session.OwnLap, listenerThread);

                // The build job has not run yet. This drains only the outcomes that other threads
                // queued while the lock was held.
                ApplyOutcomes_Locked();
            }

            // The lock-free State is updated only after the outcomes have been applied. A reader
            // never sees a state that is older than the applied results.
            _state = (int)_session.State;
            Announce_Locked();
            Publish_Locked(false);
            return job;
        }

        private void ApplyOutcomes_Locked()
        {
            Outcome outcome;
            while (_outcomes.TryDequeue(out outcome))
            {
                // Only an accepted result of the current capture of a replay lap (not an
                // own-lap calibration) puts the capture line and its track and car on the panel.
                if (outcome.Accepted && outcome.Generation == _session.Generation
                    && _session.State == ReplayCaptureState.Validating && !_session.OwnLap)
                {
                    _captureText = outcome.Text;

                    // The returned match, not what the caller offered.
                    _capturedTrack = outcome.Track;
                    _capturedCar = outcome.Car;
                }

                // Every outcome is passed on with its generation, stale ones included. The session
                // decides whether it still applies.
                _session.ApplyOutcome(outcome.Generation, outcome.Accepted, outcome.Text);
            }
        }

        /// <summary>The expensive reduction and the store write, run outside the lock: on the detached lane for a forwarded capture, otherwise on the worker.</summary>
        private Action StartBuild_Locked(ReferenceRecord raw, int generation, bool ownLap, bool listenerThread)
        {
            Action build = delegate { BuildAndDeliver(raw, generation, ownLap); };
            var worker = _services != null ? _services.Worker : null;

            // A forwarded capture is built inline on the detached lane that finished the lap.
            // Every other capture is posted to the worker. With no worker, the build runs inline
            // on whichever thread releases the lock.
            if ((listenerThread && ArmedSource == ReplayCaptureSource.UdpForward) || worker == null) return build;
            return delegate { worker.Post(build); };
        }

        private void Announce_Locked()
        {
            var state = _session.State;
            if (state != ReplayCaptureState.Completed && state != ReplayCaptureState.Rejected && state != ReplayCaptureState.Unavailable) return;
            // Each state is announced once per generation. A later terminal state in the same
            // generation is announced again.
            if (_announcedGeneration == _session.Generation && _announcedState == state) return;

            _announcedGeneration = _session.Generation;
            _announcedState = state;

            var feedback = _services != null ? _services.Feedback : null;
            if (feedback == null) return;

            string visibleText;
            string logText;
            if (state == ReplayCaptureState.Completed)
            {
                visibleText = _session.OwnLap ? "Replay offset calibrated" : "Replay lap captured";
                logText = _session.Message;
            }
            else if (state == ReplayCaptureState.Rejected)
            {
                visibleText = "Replay capture rejected. " + _session.Message;
                logText = "Replay capture rejected: " + _session.Message;
            }
            else
            {
                visibleText = "Replay capture unavailable. See the plugin panel.";
                logText = "Replay capture unavailable: " + _session.Message;
            }

            // The shown text and the log text are separate strings.
            feedback.Enqueue(new FeedbackMessage(MessageKey, FeedbackTopic.System, FeedbackPriority.Info, true, -1, 0,
                visibleText, logText, WallNowMs(), _settings.StationaryMessageMaxAgeMs,
                FeedbackWindow.Stationary, Earcon.None));
        }

        private void Publish_Locked(bool force)
        {
            var board = _services != null ? _services.Board : null;
            if (board == null) return;

            double now = _clock.Invoke();

            // A new frame count while recording still refreshes the status, but no more
            // often than every 500 ms.
            bool framesRefresh = _session.FramesRecorded != _publishedFrames && now - _lastPublishMs >= 500;

            // A forced post skips every throttle check. Any session version change posts
            // immediately.
            if (!force && !framesRefresh && _session.Version == _publishedSessionVersion && !StatusStale()) return;

            // While idle, the panel shows the configured source. Otherwise it shows the source of
            // the armed session.
            ReplayCaptureSource configured = _session.State == ReplayCaptureState.Idle ? _settings.ReplayCaptureSource : _session.Source;

            string offset = _offsetText;

            board.Publish(new ReplayCaptureStatus
            {
                State = _session.State.ToString(),
                Message = _session.Message,
                Source = configured.ToString(),
                ReplayFramesSeen = _seen,
                OwnLapCalibration = _session.OwnLap,
                FramesRecorded = _session.FramesRecorded,
                CaptureText = _captureText,
                CapturedTrack = _capturedTrack,
                CapturedCar = _capturedCar,
                OffsetText = offset,
                Version = ++_statusVersion
            });

            _publishedSessionVersion = _session.Version;
            _publishedFrames = _session.FramesRecorded;
            // These record the inputs StatusStale compares against, so the next unchanged frame
            // takes no lock.
            _publishedSeen = _seen;
            _publishedSettingSource = (int)_settings.ReplayCaptureSource;
            _publishedOffset = offset;
            _lastPublishMs = now;
        }

        /// <summary>Settings/replay-flag changes do not always ride a session-state transition, so the publisher re-posts when any of its own inputs has moved.</summary>
        private bool StatusStale()
        {
            return _seen != _publishedSeen
                || (int)_settings.ReplayCaptureSource != _publishedSettingSource
                || !object.ReferenceEquals(_offsetText, _publishedOffset);
        }

        // ===================================================================
        // Build (worker or listener thread, no lock held)
        // ===================================================================

        private void BuildAndDeliver(ReferenceRecord raw, int generation, bool ownLap)
        {
            // A capture re-armed while this job waited must not be built or offered.
            if (!CaptureIsCurrent(generation)) return;

            // Every failure below posts a rejected outcome. The session leaves Validating only
            // through an applied outcome.
            try
            {
                // The replay's own distance and lap length as the lap geometry.
                var completed = new CompletedLap(raw.Points, new double[0], raw.LapLength, true);
                var points = _decel != null ? _decel.Extract(completed, raw.Trace, _settings) : null;
                if (points == null) points = new BrakePoint[0];

                // Reject before anything reaches the store.
                if (CountSignificant(points) == 0)
                {
                    PostOutcome(generation, false, "No braking zones were found in the replay lap.");
                    return;
                }

                if (ownLap)
                {
                    Calibrate(raw, points, generation);
                    return;
                }

                bool calibrated;
                bool wantOffset = _settings.ReplayUseCalibratedOffset;
                double offset = OffsetFor(raw.Car, wantOffset, out calibrated);

                // The shown points are shifted by the offset, and by 0 m when uncalibrated or
                // disabled. The raw points and trace are stored unshifted.
                var display = ReplayOffsetCalibrator.ApplyOffset(points, raw.Points, raw.PointSpeedsMs, raw.LapLength, offset);

                string source = raw.Source
                    + (!calibrated ? ", uncalibrated" : (!wantOffset ? ", replay offset correction disabled" : ", replay offset " + offset.ToString("0.0", Inv) + " m"));

                // The capture belongs to the physics era this build reports, 1.71 when none is known.
                string era = _services != null && !string.IsNullOrEmpty(_services.PhysicsEra) ? _services.PhysicsEra : "1.71";

                // The record is offered with an unknown track. The store's match decides the
                // track, and the callback reports it.
                var record = new ReferenceRecord(ReferenceKind.Captured, TrackKey.Unknown,
                                                 raw.Car, raw.LapTimeMs, raw.RecordedUtc, era,
                                                 raw.Points, raw.PointSpeedsMs, raw.LapLength,
                                                 display, raw.Trace, source, offset);

                if (_offer == null)
                {
                    PostOutcome(generation, false, "The reference manager is not available.");
                    return;
                }

                // The result comes back through the manager's callback.
                if (!CaptureIsCurrent(generation)) return;
                _offer(record, delegate(TrackMatch match, string reason)
                {
                    if (reason == null)
                        PostOutcome(generation, true, CapturedText(record, match), StoredTrack(match), record.Car);
                    else
                        PostOutcome(generation, false, "Not stored: " + reason);
                });
            }
            catch (Exception ex)
            {
                Log().Error("replay capture failed: " + ex.Message);
                PostOutcome(generation, false, "Internal error while building the reference: " + ex.Message);
            }
        }

        /// <summary>Estimates the offset against the most similar kept live lap and stores it under the car key.</summary>
        private void Calibrate(ReferenceRecord raw, BrakePoint[] replayPoints, int generation)
        {
            // This runs on the worker when there is one, otherwise inline on the building thread.
            Action job = delegate
            {
                if (!CaptureIsCurrent(generation)) return;
                try
                {
                    // Among the matching kept laps, the one whose time is closest to the
                    // captured one wins.
                    KeptLap match = null;
                    double best = double.MaxValue;
                    foreach (var kept in _kept)
                    {
                        if (!ReplayOffsetCalibrator.IsSameLap(raw, kept.Car, kept.LapTimeMs, kept.Polyline)) continue;

                        double diff = Math.Abs(raw.LapTimeMs - kept.LapTimeMs);
                        // The comparison is strict, so on a tie the earlier kept lap wins.
                        if (diff < best)
                        {
                            best = diff;
                            match = kept;
                        }
                    }

                    if (match == null)
                    {
                        PostOutcome(generation, false,
                            "No matching live lap. Drive a clean lap with this car, save its replay and capture it within the next " + MaxKeptLiveLaps.ToString(Inv) + " clean laps (lap times must agree within 50 ms).");
                        return;
                    }

                    double offset;
                    int samples;
                    string detail;
                    if (!ReplayOffsetCalibrator.TryComputeOffset(replayPoints, match.LivePoints, match.Polyline, match.LapLength, out offset, out samples, out detail))
                    {
                        PostOutcome(generation, false, detail);
                        return;
                    }

                    var profiles = _services != null ? _services.Profiles : null;

                    // Last look before the write: a re-arm that happened while the estimate
                    // ran must not get this calibration written or its status overwritten.
                    if (!CaptureIsCurrent(generation)) return;
                    // Without profiles the offset is not stored, but the text and the accepted
                    // outcome are still posted.
                    if (profiles != null) ReplayOffsetCalibrator.WriteOffset(profiles, raw.Car, offset, samples, DateTime.UtcNow);
                    SetOffsetText(raw.Car, offset, samples);
                    PostOutcome(generation, true, "Replay offset for " + raw.Car.Name + ": " + ReplayOffsetCalibrator.Describe(offset, samples) + ".");
                }
                catch (Exception ex)
                {
                    Log().Error("replay offset calibration failed: " + ex.Message);
                    PostOutcome(generation, false, "Internal error during calibration: " + ex.Message);
                }
            };

            var worker = _services != null ? _services.Worker : null;
            if (worker != null) worker.Post(job);
            else job();
        }

        /// <summary>The offset to apply for this car, and whether one was found at all.</summary>
        private double OffsetFor(CarIdentity car, bool useOffset, out bool calibrated)
        {
            calibrated = false;
            var profiles = _services != null ? _services.Profiles : null;
            if (profiles == null || car == null) return 0;

            int samples;
            double offset = ReplayOffsetCalibrator.ReadOffset(profiles, car, out samples);
            // A NaN or infinite stored value means no calibration, and 0 m is applied.
            calibrated = !double.IsNaN(offset) && !double.IsInfinity(offset);
            // A calibrated offset is still replaced by 0 when correction is disabled. The source
            // text then says so.
            return calibrated && useOffset ? offset : 0;
        }

        /// <summary>True while the session still belongs to the arming this build was queued for, so stale worker results are dropped instead of applied or announced.</summary>
        private bool CaptureIsCurrent(int generation)
        {
            // This takes _gate, which is reentrant, so it also works from a caller that already
            // holds the lock. Both the generation and the Validating state must still match. A
            // capture that was cancelled, re-armed or already resolved therefore drops its
            // results.
            lock (_gate) return _session.Generation == generation && _session.State == ReplayCaptureState.Validating;
        }

        private void SetOffsetText(CarIdentity car, double offsetM, int samples)
        {
            _offsetCarKey = car.Key;
            _offsetText = car.Name + ": " + ReplayOffsetCalibrator.Describe(offsetM, samples);
        }

        private void PostOutcome(int generation, bool accepted, string text, TrackKey track = null, CarIdentity car = null)
        {
            _outcomes.Enqueue(new Outcome(generation, accepted, text, track, car));
        }

        private double WallNowMs()
        {
            return _clock.Invoke() + BitConverter.Int64BitsToDouble(Interlocked.Read(ref _wallOffsetBits));
        }

        private CoachLog Log()
        {
            // Falls back to the null log before attach, or when no log is supplied.
            return _services != null && _services.Log != null ? _services.Log : CoachLog.Null;
        }

        private static int CountSignificant(BrakePoint[] points)
        {
            int n = 0;
            // Null entries are skipped rather than failing the count.
            for (int i = 0; i < points.Length; i++)
                if (points[i] != null && points[i].Significant) n++;
            return n;
        }

        /// <summary>The track key the store assigned to the capture, or null when it fell to Unknown, so the panel does not label a reference that is not selected.</summary>
        private static TrackKey StoredTrack(TrackMatch match)
        {
            // Unknown counts as no track, so the panel labels only a reference the store actually
            // placed.
            return match != null && match.Key != null && !match.Key.IsUnknown ? match.Key : null;
        }

        private static string CapturedText(ReferenceRecord record, TrackMatch match)
        {
            string track = match != null && match.Key != null && !match.Key.IsUnknown ? match.Key.DisplayName : "unknown track";
            return "Captured " + FormatLap(record.LapTimeMs) + ", " + record.Car.Name + ", " + track;
        }

        private static string FormatLap(int ms)
        {
            // For example, 83456 ms shows as 1:23.456. A lap time of zero or less shows as dashes.
            if (ms <= 0) return "-:--.---";
            int minutes = ms / 60000;
            int seconds = (ms / 1000) % 60;
            int millis = ms % 1000;
            return minutes.ToString(Inv) + ":" + seconds.ToString("00", Inv) + "." + millis.ToString("000", Inv);
        }

        /// <summary>A worker-thread result handed back to the session under the lock.</summary>
        private sealed class Outcome
        {
            public Outcome(int generation, bool accepted, string text, TrackKey track, CarIdentity car)
            {
                Generation = generation;
                Accepted = accepted;
                // A null text becomes empty, so the session and panel never get null.
                Text = text ?? "";
                Track = track;
                Car = car;
            }
            public int Generation { get; }
            public bool Accepted { get; }
            public string Text { get; }
            /// <summary>The match the store returned; never the offered label.</summary>
            public TrackKey Track { get; }
            /// <summary>The captured car, so a discard clears the label only from its own capture.</summary>
            public CarIdentity Car { get; }
        }

        /// <summary>One live lap kept for a later calibration capture, with the geometry the brake-point publisher used for it.</summary>
        private sealed class KeptLap
        {
            public KeptLap(CarIdentity car, int lapTimeMs, TracePoint[] polyline, double lapLength, BrakePoint[] livePoints)
            {
                Car = car;
                LapTimeMs = lapTimeMs;
                Polyline = polyline;
                LapLength = lapLength;
                LivePoints = livePoints;
            }
            public CarIdentity Car { get; }
            public int LapTimeMs { get; }
            public TracePoint[] Polyline { get; }
            public double LapLength { get; }
            public BrakePoint[] LivePoints { get; }
        }
    }
}
