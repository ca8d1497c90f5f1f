using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// The replay-calibration acquisition state machine. Pure .NET — no SimHub types, no
    /// clock of its own. The plugin feeds it every GT7 packet with a monotonic wall timestamp and
    /// it reports what to do: refuse, discard the capture, or hand over a <see cref="ReferenceRecord"/>
    /// built from a single lap of a replay, recorded from one start-line crossing to the next:
    /// <code>Arm → WaitingForReplay ⇄ WaitingForLine → Recording → Validating → Accepted | Rejected</code>
    ///
    /// The lap closes when GT7's lap count rises or its current-lap clock jumps back, or when the
    /// replay stream ends on a closed line. It is then checked against GT7's reported lap time, the
    /// frame rate and the playback speed.
    /// </summary>
    public sealed class ReplayCaptureSession
    {
        /// <summary>Armed but no replay lap started within this long: the capture gives up.</summary>
        public const double ReplayWaitMs = 120000.0;
        /// <summary>No fresh packets at all while armed: SimHub is not forwarding GT7 telemetry.</summary>
        public const double NoFramesMs = 3000.0;
        /// <summary>Replay frames stop for this long while recording: the replay stream ended.</summary>
        public const double StreamStopMs = 1000.0;
        /// <summary>A position jump this far while recording means the stream ended.</summary>
        public const double StreamEndJumpM = 500.0;
        /// <summary>Largest trusted forward packet gap.</summary>
        public const int MaxPacketGap = 30;
        /// <summary>Minimum drop of the replay's current-lap clock that proves a lap finished.</summary>
        public const double LapClockJumpBackMs = 250.0;
        /// <summary>A current-lap clock below this counts as just past the start line.</summary>
        public const double LapClockStartMs = 500.0;
        /// <summary>Minimum recorded sim time before an end crossing counts.</summary>
        public const double CrossingDebounceSeconds = 1.0;
        /// <summary>A capture may start only within this distance of GT7's start line.</summary>
        public const double BaseStartMatchM = 25.0;
        /// <summary>Minimum share of the expected lap distance that must be recorded.</summary>
        public const double MinCoverage = 0.95;
        /// <summary>
        /// Minimum share of the frames the effective rate predicts for the measured lap time.
        /// </summary>
        public const double MinFrameShare = 0.90;
        /// <summary>
        /// Largest allowed relative difference between path distance and speed-integrated distance.
        /// </summary>
        public const double MaxPlaybackSpeedError = 0.10;
        /// <summary>
        /// Smallest allowed gap between the last and first recorded positions for a closed lap.
        /// </summary>
        public const double ClosedLapMinGapM = 60.0;
        /// <summary>
        /// Share of the recorded distance allowed as the closing gap, when larger than the minimum.
        /// </summary>
        public const double ClosedLapGapFraction = 0.05;
        /// <summary>
        /// A recorded distance at or under this is never a closed lap.
        /// </summary>
        public const double MinLapLengthM = 400.0;
        /// <summary>
        /// How long a submitted lap may wait for the reference manager's outcome.
        /// </summary>
        public const double AnswerTimeoutMs = 60000.0;

        private readonly CoachSettings _s;
        private readonly Func<TelemetryFrame, CarIdentity> _resolveCar;

        private readonly FrameClock _clock;
        private readonly SessionClassifier _classifier;
        private readonly VehicleKinematics _kinematics;
        private readonly LapTraceBuilder _builder;

        private ReplayCaptureState _state = ReplayCaptureState.Idle;
        private string _message = "";
        private ReplayCaptureSource _source;
        private bool _ownLap;
        private ReferenceRecord _base;
        private int _version;
        private int _generation;

        // ---- acquisition timing ---------------------------------------------------------------
        private double _waitSinceMs;       // armed / left-the-line clock, for the replay timeout
        private double _nowMs;
        private double _lastFreshFrameMs;  // last distinct (non-duplicate) packet
        private bool _sawReplay;
        private int _replayFramesInWait;   // replay frames seen while WaitingForLine
        private bool _hasPrev;             // previous frame, for start-line detection
        private bool _prevWasReplay;
        private TelemetryFrame _prev;

        // ---- the open recording --------------------------------------------------------------
        private TelemetryFrame _start;            // first recorded frame
        private TelemetryFrame _last;             // previous recorded frame
        private TelemetryFrame _beforeLast;       // the one before _last
        private TelemetryFrame _latest;           // newest frame while validating
        private TelemetryFrame _close;            // finish-line frame
        private DerivedChannels _derived;
        private double _recordStartSimMs;
        private double _startTrimMs;              // replay time already elapsed at the recorded start

        // ---- GT7's last-lap time while recording -----------------------------------------------
        private int _lapMsSeen;                   // the latest last-lap value
        private int _lapMsBefore;                 // the value before the latest change
        private double _lapMsChangedSimMs;        // sim time of the latest change
        private int _lapTimeBaseline;             // the value a new lap time must differ from

        // distance-sampled centreline, as in LapTrace
        private readonly List<TracePoint> _points = new List<TracePoint>(8192);
        private readonly List<float> _speeds = new List<float>(8192);
        private double _distance;                 // cumulative path length
        private double _speedDistance;            // integral of speed*dt (playback-speed check)
        private double _lastPx, _lastPz;
        private int _frames;

        // ---- validation ----------------------------------------------------------------------
        private bool _awaitingLapTime;
        private int _lapTimeFramesWaited;
        private double _measuredMs;
        private ReferenceRecord _finished;

        // reference expectations
        private double _expectedLengthM = double.NaN;  // NaN = unknown
        private double _answerWaitSinceMs = double.NaN;

        public ReplayCaptureSession(CoachSettings settings, Func<TelemetryFrame, CarIdentity> resolveCar)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _s = settings;
            _resolveCar = resolveCar;
            _clock = new FrameClock(settings);
            _classifier = new SessionClassifier(settings);
            _kinematics = new VehicleKinematics(settings);
            _builder = new LapTraceBuilder(settings, 9000);
        }

        public ReplayCaptureState State { get { return _state; } }
        public string Message { get { return _message; } }
        public ReplayCaptureSource Source { get { return _source; } }
        public bool OwnLap { get { return _ownLap; } }
        public int Generation { get { return _generation; } }
        public int Version { get { return _version; } }

        public static bool IsActive(ReplayCaptureState state)
        {
            return state == ReplayCaptureState.Armed
                || state == ReplayCaptureState.WaitingForReplay
                || state == ReplayCaptureState.WaitingForLine
                || state == ReplayCaptureState.Recording
                || state == ReplayCaptureState.Validating;
        }

        /// <summary>Arms a capture. <paramref name="baseReference"/> is remembered so the recording
        /// can prove it covers GT7's reference start line; it may be null.</summary>
        public void Arm(double nowMs, ReplayCaptureSource source, bool ownLap, ReferenceRecord baseReference)
        {
            // A new generation makes any outcome still pending for the previous capture fail the
            // check in ApplyOutcome.
            _generation++;
            ClearCapture();
            _clock.Reset();
            _classifier.Reset();
            _kinematics.Reset();
            _source = source;
            _ownLap = ownLap;
            _base = baseReference;
            _waitSinceMs = nowMs;
            _lastFreshFrameMs = nowMs;
            _sawReplay = false;
            _replayFramesInWait = 0;
            _hasPrev = false;
            _prevWasReplay = false;
            SetState(ReplayCaptureState.Armed, "Armed.");
            // Armed is only passed through: the session lands in WaitingForReplay in the same
            // call. Each SetState raises Version, so arming raises it twice.
            SetState(ReplayCaptureState.WaitingForReplay,
                _source == ReplayCaptureSource.UdpForward
                    ? "Armed. Listening on " + ForwardEndpointText() + ". Start the replay in GT7."
                    : "Armed. Start the replay in GT7.");
        }

        /// <summary>Cancels the capture and returns to Idle.</summary>
        public void Cancel()
        {
            // Cancelling from Idle changes nothing; the generation is kept.
            if (_state == ReplayCaptureState.Idle) return;
            _generation++;
            ClearCapture();
            SetState(ReplayCaptureState.Idle, "Cancelled.");
        }

        /// <summary>Closes an active capture as unavailable, with the given reason.</summary>
        public void MarkUnavailable(string reason)
        {
            // Finished or idle sessions keep their state and message.
            if (!IsActive(_state)) return;
            _generation++;
            ClearCapture();
            SetState(ReplayCaptureState.Unavailable, reason ?? "");
        }

        /// <summary>One GT7 packet (the session is told every packet, duplicates included).</summary>
        public void OnFrame(in TelemetryFrame frame, double nowMs)
        {
            if (!IsActive(_state)) return;
            _nowMs = nowMs;
            // Process takes the frame by ref; working on a copy leaves the caller's read-only
            // frame untouched.
            TelemetryFrame f = frame;
            FrameVerdict verdict = _clock.Process(ref f);
            // Duplicates return before _lastFreshFrameMs is set, so a stream that only repeats its
            // last packet still runs into the no-frames and stream-stop timeouts.
            if (verdict == FrameVerdict.Duplicate) return;  // not new telemetry, no fresh-data timing
            _lastFreshFrameMs = nowMs;
            SessionState session = _classifier.Classify(in f);

            switch (_state)
            {
                case ReplayCaptureState.WaitingForReplay:
                    OnWaitingForReplay(ref f, verdict, session, nowMs);
                    break;
                case ReplayCaptureState.WaitingForLine:
                    OnWaitingForLine(ref f, verdict, session, nowMs);
                    break;
                case ReplayCaptureState.Recording:
                    OnRecording(ref f, verdict, session);
                    break;
                case ReplayCaptureState.Validating:
                    OnValidating(in f);
                    break;
            }
            // _prev is set after the state handler, so IsStartCrossing always compares against the
            // previous fresh frame, never against the current one.
            _prev = f;
            _hasPrev = true;
            _prevWasReplay = session == SessionState.ReplayOrDemo;
        }

        /// <summary>Periodic check: stream death, and the armed / replay-wait timeouts.</summary>
        public void CheckTimeouts(double nowMs, bool hostRunning)
        {
            _nowMs = nowMs;
            switch (_state)
            {
                case ReplayCaptureState.WaitingForReplay:
                    // The no-frames check applies only while the host runs. Otherwise only the
                    // two-minute wait can end the capture.
                    if (hostRunning && nowMs - _lastFreshFrameMs >= NoFramesMs)
                        SetState(ReplayCaptureState.Unavailable, NoFramesText());
                    else if (nowMs - _waitSinceMs >= ReplayWaitMs)
                        SetState(ReplayCaptureState.Unavailable,
                            hostRunning ? NoReplayText()
                                        : "No GT7 telemetry arrived. Start GT7 and the replay, then arm again.");
                    break;
                case ReplayCaptureState.Recording:
                    // A stalled stream while recording is judged by EndOfStream; it may still
                    // accept the lap.
                    if (nowMs - _lastFreshFrameMs >= StreamStopMs) EndOfStream();
                    break;
                case ReplayCaptureState.WaitingForLine:
                    if (nowMs - _lastFreshFrameMs >= NoFramesMs)
                        SetState(ReplayCaptureState.Unavailable, NoFramesText());
                    break;
                case ReplayCaptureState.Validating:
                    if (_awaitingLapTime)
                    {
                        // The replay ended while GT7's final lap time had not appeared yet.
                        if (nowMs - _lastFreshFrameMs >= StreamStopMs)
                            FinishValidation(ReplaySalvage.PickReportedMs(_latest.LastLapMs, _latest.BestLapMs,
                                _close.LastLapMs, _close.BestLapMs, _measuredMs, _s));
                    }
                    else if (double.IsNaN(_answerWaitSinceMs))
                    {
                        _answerWaitSinceMs = nowMs;  // first check: the answer gets its full minute
                    }
                    else if (nowMs - _answerWaitSinceMs >= AnswerTimeoutMs)
                        Reject("No answer from the reference manager within 60 s. Arm again; if it repeats,"
                             + " look for SyvoNor lines in the SimHub log.");
                    break;
            }
        }

        /// <summary>The finished reference (Captured), once validated. Taken, not borrowed.</summary>
        public ReferenceRecord TakeFinishedLap()
        {
            // A second call returns null until another lap is finished.
            ReferenceRecord r = _finished;
            _finished = null;
            return r;
        }

        /// <summary>The reference manager's verdict on the submitted lap. Valid only while the
        /// matching generation is still validating with its lap time resolved — a stale answer must
        /// never publish.</summary>
        public void ApplyOutcome(int generation, bool accepted, string message)
        {
            // Answers from an older generation, from any other state, or arriving before the lap
            // time is resolved are ignored.
            if (generation != _generation || _state != ReplayCaptureState.Validating || _awaitingLapTime) return;
            _finished = null;
            SetState(accepted ? ReplayCaptureState.Completed : ReplayCaptureState.Rejected, message ?? "");
        }

        public int FramesRecorded { get { return _frames; } }
        public double RecordedDistanceM { get { return _distance; } }

        // ------------------------------------------------------------------------------------
        // acquisition states
        // ------------------------------------------------------------------------------------

        private void OnWaitingForReplay(ref TelemetryFrame f, FrameVerdict verdict, SessionState session, double nowMs)
        {
            // Live driving restarts the replay wait, so the two-minute limit counts only time
            // spent not driving.
            if (session == SessionState.Driving) { _waitSinceMs = nowMs; return; }
            if (session != SessionState.ReplayOrDemo) return;
            _sawReplay = true;
            _replayFramesInWait = 0;
            SetState(ReplayCaptureState.WaitingForLine, "Replay telemetry is arriving. Waiting for the start line.");
            OnWaitingForLine(ref f, verdict, session, nowMs);
        }

        private void OnWaitingForLine(ref TelemetryFrame f, FrameVerdict verdict, SessionState session, double nowMs)
        {
            if (session == SessionState.Driving)
            {
                _waitSinceMs = nowMs;
                SetState(ReplayCaptureState.WaitingForReplay, "Live driving detected. Start the replay; the capture waits for it.");
                return;
            }
            if (session == SessionState.Loading)
            {
                // The replay ended (or restarted) before we trusted a start line.
                _waitSinceMs = nowMs;
                SetState(ReplayCaptureState.WaitingForReplay, "The replay ended or restarted before the start line. Waiting for the replay.");
                return;
            }
            if (session != SessionState.ReplayOrDemo) return;

            // Only the first replay frame after entering WaitingForLine may start a lap from a
            // small clock alone, without a zero or a lap-count change before it.
            bool firstReplayFrame = _replayFramesInWait == 0;
            _replayFramesInWait++;
            if (IsStartCrossing(in f, firstReplayFrame)) StartRecording(ref f, verdict);
        }

        private void OnRecording(ref TelemetryFrame f, FrameVerdict verdict, SessionState session)
        {
            double jump = Dist(_last.PosX, _last.PosZ, f.PosX, f.PosZ);

            // The replay stream ended or the world reset; EndOfStream decides whether the
            // recorded lap was complete.
            if (f.Loading || session == SessionState.Loading || jump > StreamEndJumpM)
            {
                EndOfStream();
                return;
            }
            if (f.Paused)
            {
                Reject("The replay was paused. Let the lap run without pausing.");
                return;
            }
            if (session == SessionState.Driving)
            {
                Reject("Live driving started during the capture.");
                return;
            }

            // Packets trusted for strict checks require BOTH ends of the delta to carry the packet counter.
            bool hasPid = HasPacketId(in f) && HasPacketId(in _last);
            int gap = hasPid ? f.PacketId - _last.PacketId : 1;
            if (hasPid && gap < 0)
            {
                Reject("The replay was rewound (the packet counter went backwards).");
                return;
            }
            if (hasPid && gap > MaxPacketGap)
            {
                Reject("Telemetry gap of " + gap.ToString(Inv)
                    + " packets. Keep the replay playing at normal speed.");
                return;
            }
            // Allowed travel: the faster end's speed over the packet interval (60 Hz) or the wall
            // time between the frames, plus the configured slack.
            double seconds = hasPid
                ? gap / 60.0
                : System.Math.Max(0.0, (f.TimestampMs - _last.TimestampMs) / 1000.0);
            // Example: a gap of 3 packets is 0.05 s. At 50 m/s that allows 2.5 m plus
            // ReplayMaxJumpM.
            double allowed = System.Math.Max(_last.SpeedMs, f.SpeedMs) * seconds + _s.ReplayMaxJumpM;
            if (jump > allowed)
            {
                Reject("Position jump of " + jump.ToString("0", Inv)
                    + " m. The replay skipped or the camera switched car.");
                return;
            }
            if (HasCarCode(in f) && HasCarCode(in _start) && f.CarCode != _start.CarCode)
            {
                Reject("The car changed during the capture (multi-car replay).");
                return;
            }

            // A falling lap count means the replay was rewound or restarted.
            if (f.LapCount < _last.LapCount)
            {
                Reject("The replay was rewound or restarted.");
                return;
            }

            // This runs before the end check, so a last-lap change on the closing frame is
            // recorded with its sim time. FinishAtLine then sees it as changed at the line.
            TrackLastLap(in f);

            // The closing frame is never appended. _last stays the final frame before the line,
            // and IsClosedLap measures from there.
            if (IsEndCrossing(in f))
            {
                FinishAtLine(in f);
                return;
            }

            Append(ref f, verdict);
        }

        private void OnValidating(in TelemetryFrame f)
        {
            // Once the lap time is resolved, further frames are ignored while the reference
            // manager answers.
            if (!_awaitingLapTime) return;
            _latest = f;
            _lapTimeFramesWaited++;
            CheckLapTime(in f);
        }

        // ------------------------------------------------------------------------------------
        // crossing detection
        // ------------------------------------------------------------------------------------

        /// <summary>A replay crossing the start line: GT7's lap count rose by one, the current-lap
        /// clock jumped back, or the clock just left zero (or the first replay frame shows a
        /// small clock).</summary>
        private bool IsStartCrossing(in TelemetryFrame f, bool firstReplayFrame)
        {
            bool prevReplay = _hasPrev && _prevWasReplay;

            // A lap count rising by exactly one from a replay frame is a crossing, whatever the
            // lap clock shows.
            if (prevReplay && f.LapCount == _prev.LapCount + 1) return true;

            // A negative current-lap clock is treated like a missing one.
            if (!HasLapClock(in f) || f.CurrentLapMs < 0) return false;  // without GT7's clock the line cannot be timed

            bool bothReplay = prevReplay && HasLapClock(in _prev) && !(_prev.CurrentLapMs < 0);
            if (bothReplay && _prev.CurrentLapMs > 0
                && f.CurrentLapMs < _prev.CurrentLapMs - LapClockJumpBackMs) return true;

            // A clock of exactly 0 has not left the line yet. The start is the first frame between
            // 0 and 500 ms, after a 0 frame or on the first replay frame.
            if (f.CurrentLapMs == 0 || f.CurrentLapMs >= LapClockStartMs) return false;
            return (bothReplay && _prev.CurrentLapMs == 0) || firstReplayFrame;
        }

        /// <summary>The frame that closes the lap: after the crossing debounce, GT7's lap count
        /// rises, or the replay's current-lap clock jumps back.</summary>
        private bool IsEndCrossing(in TelemetryFrame f)
        {
            // The debounce keeps the start frame, whose lap count has just risen, from closing the
            // lap at once.
            if ((f.SimTimeMs - _recordStartSimMs) / 1000.0 < CrossingDebounceSeconds) return false;
            if (f.LapCount > _last.LapCount) return true;
            return HasLapClock(in f) && HasLapClock(in _last)
                && _last.CurrentLapMs > 0
                && f.CurrentLapMs >= 0 && f.CurrentLapMs < _last.CurrentLapMs - LapClockJumpBackMs;
        }

        // ------------------------------------------------------------------------------------
        // acquisition
        // ------------------------------------------------------------------------------------

        private void StartRecording(ref TelemetryFrame f, FrameVerdict verdict)
        {
            ClearCapture();
            _builder.Begin(f.SimTimeMs);
            _start = f;
            _recordStartSimMs = f.SimTimeMs;
            // Replay time already elapsed past the line at the first recorded frame counts
            // toward the measured lap.
            _startTrimMs = HasLapClock(in f) && f.CurrentLapMs >= 0 && f.CurrentLapMs < LapClockStartMs
                         ? f.CurrentLapMs : 0.0;
            _lapMsSeen = f.LastLapMs;
            _lapMsBefore = f.LastLapMs;
            // Negative infinity keeps changedAtLine false until a last-lap change has been seen.
            _lapMsChangedSimMs = double.NegativeInfinity;
            _expectedLengthM = double.NaN;
            // The expected length is used only when this lap starts within 25 m of the base
            // reference's first point. Otherwise EndOfStream falls back to the closed-line test.
            if (_base != null && _base.Points != null && _base.Points.Length > 1
                && Dist(f.PosX, f.PosZ, _base.Points[0].X, _base.Points[0].Z) <= BaseStartMatchM)
            {
                _expectedLengthM = _base.LapLength;  // started on the reference start line
            }

            Append(ref f, verdict);
            SetState(ReplayCaptureState.Recording, "Recording the lap. Let it run without pausing, rewinding or skipping.");
        }

        private void Append(ref TelemetryFrame f, FrameVerdict verdict)
        {
            _kinematics.Compute(in f, verdict, _clock.DerivativesAllowed, ref _derived);
            _builder.Append(in f, in _derived);

            // Distance-sampled centreline + cumulative distance, independent of replay pace.
            if (_points.Count == 0)
            {
                _points.Add(new TracePoint(f.PosX, f.PosZ, 0.0));
                _speeds.Add((float)f.SpeedMs);
                _lastPx = f.PosX; _lastPz = f.PosZ;
            }
            else
            {
                double d = Dist(_lastPx, _lastPz, f.PosX, f.PosZ);
                // Distance is measured from the last kept point, so small moves add up until they
                // reach the spacing. No travel is lost between kept points.
                if (d >= _s.MinPointSpacingMetres)
                {
                    _distance += d;
                    _points.Add(new TracePoint(f.PosX, f.PosZ, _distance));
                    _speeds.Add((float)f.SpeedMs);
                    _lastPx = f.PosX; _lastPz = f.PosZ;
                }
            }
            // Trapezoid rule over each frame's DtS. The first frame has no predecessor and adds
            // nothing.
            if (_frames > 0)
            {
                _speedDistance += 0.5 * (_last.SpeedMs + f.SpeedMs) * f.DtS;
            }
            // On the first frame, _beforeLast is that frame itself.
            _beforeLast = _frames > 0 ? _last : f;
            _last = f;
            _frames++;
        }

        private void FinishAtLine(in TelemetryFrame f)
        {
            _close = f;
            _latest = f;
            _measuredMs = MeasuredMs(in f);
            // If GT7's last-lap time changed within a second before the line it may already be
            // this lap's, so a new time must differ from the value before that change.
            bool changedAtLine = f.SimTimeMs - _lapMsChangedSimMs <= 1000.0;
            _lapTimeBaseline = changedAtLine ? _lapMsBefore : _lapMsSeen;
            _lapTimeFramesWaited = 0;
            _awaitingLapTime = true;
            SetState(ReplayCaptureState.Validating, "Lap complete. Checking the lap time.");
            CheckLapTime(in f);
        }

        private void TrackLastLap(in TelemetryFrame f)
        {
            if (f.LastLapMs == _lapMsSeen) return;
            _lapMsBefore = _lapMsSeen;
            _lapMsSeen = f.LastLapMs;
            _lapMsChangedSimMs = f.SimTimeMs;
        }

        // ------------------------------------------------------------------------------------
        // validation
        // ------------------------------------------------------------------------------------

        private void CheckLapTime(in TelemetryFrame f)
        {
            // A lap time counts only when it is positive and differs from the baseline. After
            // LapTimeResolveFrames frames without one, -1 makes FinishValidation use the measured
            // time.
            if (f.LastLapMs > 0 && f.LastLapMs != _lapTimeBaseline) FinishValidation(f.LastLapMs);
            else if (_lapTimeFramesWaited >= _s.LapTimeResolveFrames) FinishValidation(-1);
        }

        /// <summary>The replay stream ended. Was it the lap finishing, or a pre-lap reset?</summary>
        private void EndOfStream()
        {
            // Example: with an expected length of 5 000 m, at least 4 750 m must be recorded. A
            // NaN or non-positive length counts as unknown.
            bool lengthKnown = !double.IsNaN(_expectedLengthM) && _expectedLengthM > 0.0;
            bool complete = lengthKnown
                ? _distance >= MinCoverage * _expectedLengthM
                : IsClosedLap();
            if (!complete)
            {
                Reject(lengthKnown
                    ? "The replay ended before the lap was complete ("
                      + (100.0 * _distance / _expectedLengthM).ToString("0", Inv) + " % of the lap)."
                    : "The replay ended before the lap was complete (the recorded line is not closed).");
                return;
            }

            _measuredMs = MeasuredMs(in _last);
            // The frame before _last is offered as a second source because GT7's lap time may
            // appear on either of the last two frames.
            int reportedMs = ReplaySalvage.PickReportedMs(_last.LastLapMs, _last.BestLapMs,
                _beforeLast.LastLapMs, _beforeLast.BestLapMs, _measuredMs, _s);
            if (reportedMs <= 0)
            {
                Reject("GT7's lap time does not match the recorded lap (measured " + FormatLap(_measuredMs) + ").");
                return;
            }
            SetState(ReplayCaptureState.Validating, "The replay ended at the line. Lap time confirmed by GT7.");
            FinishValidation(reportedMs);
        }

        private void FinishValidation(int reportedMs)
        {
            _awaitingLapTime = false;
            // GT7's time is used only when it agrees with the measured time; otherwise the
            // measured time is rounded to whole milliseconds.
            int lapTimeMs = reportedMs > 0 && ReplaySalvage.Agrees(reportedMs, _measuredMs, _s)
                          ? reportedMs : (int)Math.Round(_measuredMs);

            double hz = _clock.EffectiveHz;
            // Example: a 90 s lap at 60 Hz expects 5 400 frames and needs at least 4 860. With no
            // valid rate the check is skipped.
            if (!double.IsNaN(hz) && hz > 0.0 && _frames < MinFrameShare * (_measuredMs / 1000.0) * hz)
            {
                Reject("Too few frames (" + _frames.ToString(Inv) + " for " + FormatLap(_measuredMs) + " at "
                    + hz.ToString("0", Inv) + " Hz). Close other apps and play the replay again.");
                return;
            }
            // The ratio is path distance over speed-integrated distance. Example: 1.12 means 12 %
            // more ground than the speed gives, over the 10 % limit.
            if (_speedDistance > 0.0 && System.Math.Abs(_distance / _speedDistance - 1.0) > MaxPlaybackSpeedError)
            {
                Reject("The replay did not play at normal speed (the car covered "
                    + (_distance / _speedDistance).ToString("0.00", Inv) + " times the distance its speed gives). "
                    + "Play the lap at normal speed, without fast-forward or slow motion.");
                return;
            }
            if (!IsClosedLap())
            {
                Reject("The recorded lap is not closed or is shorter than 400 m.");
                return;
            }

            CarIdentity car = _resolveCar != null ? _resolveCar(_start) : null;
            // A missing resolver, a null result or the unknown car key all reject the lap.
            if (car == null || car.Key == CarIdentity.Unknown.Key)
            {
                Reject("The car could not be identified (no car code in the telemetry).");
                return;
            }

            // The builder is finished only after every check has passed. A rejection before this
            // point leaves it to ClearCapture's Reset.
            LapTrace trace = _builder.Finish();

            TracePoint[] pts = _points.ToArray();
            float[] speeds = _speeds.ToArray();
            // Both ends exist: IsClosedLap has just required more than 400 m of distance, so at
            // least two points were kept.
            TracePoint head = pts[0], tail = pts[pts.Length - 1];
            double closing = Dist(tail.X, tail.Z, head.X, head.Z);
            // The lap length includes the closing gap from the last point back to the first.
            double lapLength = _distance + closing;
            string when = "Replay capture " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv);
            _finished = new ReferenceRecord(ReferenceKind.Captured, TrackKey.Unknown, car, lapTimeMs,
                System.DateTime.UtcNow, "", pts, speeds, lapLength, new BrakePoint[0], trace, when, 0.0);
            _answerWaitSinceMs = _nowMs;
            SetState(ReplayCaptureState.Validating, "Finding brake points and identifying the track.");
        }

        private void Reject(string reason)
        {
            ClearCapture();
            SetState(ReplayCaptureState.Rejected, reason);
        }

        private bool IsClosedLap()
        {
            // The closing gap limit is the larger of 60 m and 5 % of the distance. Example: a 5
            // 000 m lap may end up to 250 m from its start.
            if (_frames < 2 || _distance <= MinLapLengthM) return false;
            double gap = Dist(_last.PosX, _last.PosZ, _start.PosX, _start.PosZ);
            double limit = System.Math.Max(ClosedLapMinGapM, ClosedLapGapFraction * _distance);
            return gap <= limit;
        }

        private double MeasuredMs(in TelemetryFrame end)
        {
            // Packet timing assumes 60 packets per second. Example: 5 400 packets plus a 120 ms
            // trim gives 90 120 ms. Without packet ids on both frames, wall time is used.
            if (HasPacketId(in end) && HasPacketId(in _start))
            {
                double packetMs = (end.PacketId - _start.PacketId) * 1000.0 / 60.0;
                return packetMs + _startTrimMs;
            }
            return (end.TimestampMs - _start.TimestampMs) + _startTrimMs;
        }

        private void ClearCapture()
        {
            _builder.Reset();
            _points.Clear();
            _speeds.Clear();
            _distance = 0.0;
            _speedDistance = 0.0;
            _frames = 0;
            _awaitingLapTime = false;
            _lapTimeFramesWaited = 0;
            _finished = null;
            _answerWaitSinceMs = double.NaN;
            _expectedLengthM = double.NaN;
        }

        private void SetState(ReplayCaptureState state, string message)
        {
            // Setting the same state with the same message changes nothing and leaves Version as
            // it is.
            if (state == _state && string.Equals(message, _message, StringComparison.Ordinal)) return;
            _state = state;
            _message = message;
            _version++;
        }

        private string NoFramesText()
        {
            string s = "No forwarded GT7 packets arrived on " + ForwardEndpointText()
                     + ". Enable UDP forwarding in SimHub's GT7 settings, see instructions.";
            if (_source != ReplayCaptureSource.UdpForward)
                s = "SimHub did not pass replay telemetry. Use UDP forwarding, see instructions.";
            return s;
        }

        private string NoReplayText()
        {
            if (_sawReplay) return "No replay lap started within 2 minutes. Arm again while the replay is running.";
            if (_source != ReplayCaptureSource.UdpForward)
                return "SimHub did not pass replay telemetry. Use UDP forwarding, see instructions.";
            return "No replay telemetry arrived through UDP forwarding within 2 minutes.";
        }

        private string ForwardEndpointText() { return "127.0.0.1:" + _s.UdpForwardPort.ToString(Inv); }

        private static string FormatLap(double ms)
        {
            if (double.IsNaN(ms) || ms < 0.0) return "unknown";
            // Example: 83 456 ms formats as "1:23.456".
            long t = (long)System.Math.Round(ms);
            return (t / 60000).ToString(Inv) + ":" + (t / 1000 % 60).ToString("00", Inv) + "." + (t % 1000).ToString("000", Inv);
        }

        private static bool HasPacketId(in TelemetryFrame f) { return (f.Channels & TelemetryChannels.PacketId) != 0; }
        private static bool HasCarCode(in TelemetryFrame f) { return (f.Channels & TelemetryChannels.CarCode) != 0; }
        private static bool HasLapClock(in TelemetryFrame f) { return (f.Channels & TelemetryChannels.CurrentLapTime) != 0; }

        private static double Dist(double ax, double az, double bx, double bz)
        {
            double dx = bx - ax;
            double dz = bz - az;
            return System.Math.Sqrt(dx * dx + dz * dz);
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
