using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace SyvoNor.Core
{
    // The user-initiated cue marker.
    //
    // This analyzer never speaks, never selects a cue and never changes the physics. One button press
    // produces one marker: an association computed from the cues that ACTUALLY played in the recent
    // history, the corner context at the press, and -- when recent-history buffering is on -- a
    // segment of raw telemetry from before and after the press.
    //
    // The button thread only writes a Stopwatch reading and a UTC reading, folds key-repeat into a
    // 750 ms debounce, and raises a flag. Nothing is enqueued per press; the next analysis frame
    // consumes the flag.
    //
    // At most FOUR segments record at once. A further press is counted as an overflow and answered
    // as not marked.
    public sealed class CueMarkerAnalyzer : CoachAnalyzer
    {
        private const int MaxFeedbackInbox = 256;
        private const int MaxBeepsPerFrame = 8;
        private const double PressDebounceMs = 750.0;
        /// <summary>
        /// This is also the upper bound on the press delay applied in HandlePress.
        /// </summary>
        private const double PressStaleMs = 1000.0;
        /// <summary>
        /// Only segments still collecting after the press count. A segment already handed to the
        /// worker no longer counts.
        /// </summary>
        private const int MaxPendingSegments = 4;
        private const double AckReactionMs = 4000.0;
        private const int MarkerSchemaVersion = 1;
        private const double AssociationWindowS = 10.0;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Stopwatch ProcessClock = Stopwatch.StartNew();

        private readonly CoachSettings _s;
        private readonly CueMarkerStore _store;
        private readonly SessionJournal _journal;
        private readonly Func<double> _clockMs;
        private readonly Func<DateTime> _utcNow;

        // ------- button thread (never blocks) -------
        private int _requested;                 // 1 while one button press waits for a frame
        private double _requestClockMs;         // Stopwatch reading at the press
        private long _requestUtcTicks;          // UTC.Now reading at the press
        private int _bounces;                   // folded by the debounce
        private int _overflows;                 // more presses than segments may record at once
        private int _sequence;                  // breaks a marker id inside one UTC second
        private volatile string _requestSource = "";

        // The plugin's one-line answer to the press, shown as a transient button reaction. It is set
        // whether or not the press had a telemetry frame, so the button never appears to do nothing.
        private volatile int _ackResult;
        private volatile string _ackText = "";
        private double _ackAtMs = double.NegativeInfinity;
        private int _ackSerial;

        // The recent-history ring, rebuilt whenever the pre-press length changes.
        private FrameRing _ring;                                                   // frame-thread owned
        private int _ringSeconds;                                                  // pre-press seconds the ring was built for
        private string _car;                                                       // car the epoch was counted for
        private string _track;                                                     // track ditto
        private volatile bool _ringActive;                                         // for the panel only
        private volatile int _pendingCount;                                        // segments between press and persist
        public bool BufferActive { get { return _ringActive; } }
        public int Pending { get { return _pendingCount; } }
        public int Bounces { get { return Volatile.Read(ref _bounces); } }
        public int Overflows { get { return Volatile.Read(ref _overflows); } }

        // ------- frame thread only -------
        private readonly CueHistory _history = new CueHistory();
        private readonly List<Segment> _pending = new List<Segment>();
        private readonly ConcurrentQueue<FeedbackLifecycleEvent> _feedback = new ConcurrentQueue<FeedbackLifecycleEvent>();
        private CoachLog _log = CoachLog.Null;
        private WorkQueue _worker;
        private StatusBoard _board;
        private string _era = "";
        private double _lastPressMs = double.NegativeInfinity;
        private int _epoch = 1;
        private int _beepCount;
        private readonly Cue[] _beepCue = new Cue[MaxBeepsPerFrame];
        private readonly bool[] _beepMuted = new bool[MaxBeepsPerFrame];

        // ------- read by the panel (volatile) -------
        private volatile int _count;
        private volatile int _unreadable;
        private volatile string _lastMarkerId = "";
        private volatile string _lastError = "";
        private long _totalBytes;
        private volatile int _pruned;
        private volatile bool _budgetFull;

        /// <summary>
        /// The clock and UTC sources can be replaced, so press timing can be driven without real
        /// time passing.
        /// </summary>
        public CueMarkerAnalyzer(CoachSettings settings, CueMarkerStore store, SessionJournal journal = null,
                                 Func<double> clockMs = null, Func<DateTime> utcNow = null)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (store == null) throw new ArgumentNullException("store");
            _s = settings;
            _store = store;
            _journal = journal;
            // A steady process clock, never Environment.TickCount.
            _clockMs = clockMs ?? delegate { return ProcessClock.Elapsed.TotalMilliseconds; };
            _utcNow = utcNow ?? delegate { return DateTime.UtcNow; };
        }

        public override string Name { get { return "CueMarker"; } }

        // After every real analyzer. The marker classifies what the coach already decided, so there
        // is nothing to gain by running early.
        public override int Order { get { return 960; } }

        public CueMarkerStore Store { get { return _store; } }

        // Host values folded into a marker at the press. Null when the host provides none.
        public Func<List<KeyValuePair<string, string>>> HostValues { get; set; }

        // Called with a short description on every marked press, so the host can capture the moment.
        public Action<string> CaptureMark { get; set; }

        // Whether the host has muted the coaching. Null when the host cannot say.
        public Func<bool> CoachingMuted { get; set; }

        public override void OnAttached(CoachServices services)
        {
            _worker = services.Worker;
            _board = services.Board;
            _log = services.Log ?? CoachLog.Null;
            _era = services.PhysicsEra ?? "";
            PostWork(RequestStatus);
        }

        // Called when the simulator leaves a driving session: anything still recording cannot reach
        // its deadline now.
        public void NoteGameStopped()
        {
            // Open segments are finished as truncated first, then the waiting press is answered.
            if (_pending.Count > 0) FinishAll("telemetry stopped before the recording window ended");
            // A pressed marker with no session cannot be associated: answer it at once instead of
            // leaving the button waiting for a frame that will not come.
            if (Volatile.Read(ref _requested) == 0) return;
            // This path answers after any plain exchange, without checking who cleared the flag.
            Interlocked.Exchange(ref _requested, 0);
            Acknowledge(CueMarkerResult.NoTelemetry, NoTelemetryReaction);
        }

        // If the simulator stops sending between the press and the next frame, the request
        // would otherwise wait forever. Runs every frame; a request no frame consumed within a second
        // is answered as having had no telemetry at the press.
        public void ExpireStaleRequest()
        {
            if (Volatile.Read(ref _requested) == 0) return;
            if (!(_clockMs() - Volatile.Read(ref _requestClockMs) > PressStaleMs)) return;
            // Only the caller whose exchange cleared the flag answers. If the frame thread
            // consumed the press in the meantime, nothing is acknowledged twice.
            if (Interlocked.Exchange(ref _requested, 0) != 0)
            {
                Acknowledge(CueMarkerResult.NoTelemetry, "No telemetry at the press: nothing was marked");
            }
        }

        // ----------------------------------------------------------------------------------- button

        // Button thread. Never blocks, never enqueues file work.
        public CueMarkerResult RequestMark(string source)
        {
            // A disabled press is answered on every press. It is not debounced and does not move
            // _lastPressMs.
            if (!_s.CueMarkerEnabled)
            {
                Acknowledge(CueMarkerResult.Disabled, "Cue marker is switched off");
                return CueMarkerResult.Disabled;
            }
            double now = _clockMs();
            // _lastPressMs moves only on an accepted press. With presses at 0, 300 and 800 ms, the
            // first and third are accepted and the second is a bounce. A bounce sets no answer, so
            // the earlier press's reaction stays on the button.
            if (now - Volatile.Read(ref _lastPressMs) < PressDebounceMs)
            {
                Interlocked.Increment(ref _bounces);
                return CueMarkerResult.Bounce;
            }
            // The timestamps and the source are written before the flag. The exchange that raises
            // the flag is a full fence, so a frame thread that sees the flag also sees this
            // press's readings.
            Volatile.Write(ref _lastPressMs, now);
            Volatile.Write(ref _requestClockMs, now);
            Interlocked.Exchange(ref _requestUtcTicks, _utcNow().Ticks);
            _requestSource = source ?? "";
            Interlocked.Exchange(ref _requested, 1);
            return CueMarkerResult.None;
        }

        // True while the plugin's one-line answer to the press must be shown.
        public bool AckActive
        {
            // _ackAtMs starts at negative infinity, so this is false until the first answer.
            get { return _clockMs() - Volatile.Read(ref _ackAtMs) < AckReactionMs; }
        }

        // The answer of the most recent press. Read only while AckActive holds.
        public string AckText { get { return _ackText; } }
        public CueMarkerResult AckResult { get { return (CueMarkerResult)_ackResult; } }

        public int AckSerial { get { return Volatile.Read(ref _ackSerial); } }

        // The text a press that found no telemetry frame shows: it states what did NOT happen.
        private const string NoTelemetryReaction = "No telemetry: nothing to mark";

        // One answer per press, recorded on whichever thread the press arrived on.
        private void Acknowledge(CueMarkerResult result, string text)
        {
            _ackText = text ?? "";
            _ackResult = (int)result;
            // The serial moves last. A panel watching it sees a new answer even when the text and
            // result repeat the previous ones.
            Volatile.Write(ref _ackAtMs, _clockMs());
            Interlocked.Increment(ref _ackSerial);
        }

        public void RequestRefresh() { PostWork(RequestStatus); }

        // One-line health summary for the panel.
        public string State
        {
            get
            {
                if (!_s.CueMarkerEnabled) return "Off";
                if (_lastError.Length > 0) return "Save failed";
                // A save error is reported ahead of recording, so a failure stays visible while
                // new segments record.
                if (_pendingCount > 0) return "Recording";
                if (!_s.CueMarkerBufferEnabled) return "Ready (no telemetry buffer)";
                return "Ready";
            }
        }

        public CueMarkerStatus Status()
        {
            bool enabled = _s.CueMarkerEnabled;
            return new CueMarkerStatus
            {
                Enabled = enabled,
                Buffering = enabled && _s.CueMarkerBufferEnabled,
                State = State,
                Count = _count,
                Unreadable = _unreadable,
                Pending = _pendingCount,
                TotalBytes = Interlocked.Read(ref _totalBytes),
                LastMarkerId = _lastMarkerId,
                LastError = _lastError,
                Bounces = Bounces,
                Overflows = Overflows,
                Pruned = _pruned,
                BudgetFull = _budgetFull,
            };
        }

        // ---------------------------------------------------------------------------- frame events

        // Called by the coach's cue beeper for every cue that actually produced a beep.
        public void OnBrakeCue(Cue cue, bool muted)
        {
            // Beeps past MaxBeepsPerFrame in one frame are dropped and never enter the history.
            if (_beepCount >= MaxBeepsPerFrame) return;
            _beepCue[_beepCount] = cue;
            _beepMuted[_beepCount] = muted;
            _beepCount++;
        }

        public void OnFeedback(FeedbackLifecycleEvent ev)
        {
            if (ev == null || !_s.CueMarkerEnabled) return;
            // Created, queued, suppressed and expired messages never reached the driver, so they are
            // not what a press asks about.
            if (ev.State == FeedbackDeliveryState.Produced || ev.State == FeedbackDeliveryState.Queued
                || ev.State == FeedbackDeliveryState.Suppressed || ev.State == FeedbackDeliveryState.Expired) return;
            _feedback.Enqueue(ev);
            // The inbox keeps the newest 256 events. TryDequeue ends the loop if the frame thread
            // empties the queue at the same time.
            while (_feedback.Count > MaxFeedbackInbox && _feedback.TryDequeue(out var _)) { }
        }

        public override void OnSessionReset()
        {
            FinishAll("the session was reset before the recording window ended");
            // The ring is not cleared here. Its frames keep their old epoch tag, and CopyTo asks
            // for the current epoch, so they never enter a new marker.
            _epoch++;
            _history.Clear();
            _beepCount = 0;
            _car = null;
            _track = null;
        }

        public override void OnFrame(FrameContext ctx)
        {
            // This runs before the flag is consumed below. A press older than PressStaleMs is
            // answered as no telemetry instead of being marked against a frame that arrived too
            // late.
            ExpireStaleRequest();

            if (!_s.CueMarkerEnabled)
            {
                if (_pending.Count > 0) FinishAll("the cue marker was switched off");
                _beepCount = 0;
                DropRing();
                return;
            }

            NoteContext(ctx);

            // Record first, so the frame at the press instant is in the ring when the press is served.
            if (_s.CueMarkerBufferEnabled)
            {
                int pre = CueMarkerContract.PreSeconds(_s);
                // Changing the pre-press length rebuilds the ring empty, so the next press may
                // find less history than asked for.
                if (_ring == null || _ringSeconds != pre)
                {
                    _ring = new FrameRing(CueMarkerContract.RingCapacity(pre));
                    _ringSeconds = pre;
                    _ringActive = true;
                }
                _ring.Add(ctx.Frame, _epoch);
            }
            else
            {
                // Turning buffering off finishes open segments as truncated, and drops the ring
                // they were seeded from.
                if (_pending.Count > 0) FinishAll("recent-history buffering was switched off");
                DropRing();
            }

            for (int i = 0; i < _beepCount; i++) _history.AddBeep(_beepCue[i], _beepMuted[i], ctx, _epoch);
            _beepCount = 0;
            FeedbackLifecycleEvent feedback;
            while (_feedback.TryDequeue(out feedback))
            {
                _history.AddFeedback(feedback, ctx, _epoch);
            }

            // The loop walks backwards because Finish removes the segment from _pending while the
            // loop is running.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Segment seg = _pending[i];
                // The deadline is checked before appending, so the first frame past EndWallMs is
                // never stored. A segment finished this way is not marked truncated.
                if (ctx.WallTimeMs > seg.EndWallMs)
                {
                    Finish(seg, null);
                }
                else if (seg.Count >= seg.Frames.Length)
                {
                    Finish(seg, "the size limit of one marker was reached");
                }
                else
                {
                    seg.Frames[seg.Count++] = ctx.Frame;
                }
            }

            // The cheap read skips the interlocked exchange on frames with no press. The exchange
            // then makes sure only one of this method, ExpireStaleRequest and NoteGameStopped
            // answers a given press. It runs after the pending loop, so a segment opened here
            // receives no copy of this frame from that loop. The press frame already reached the
            // segment through the ring copy.
            if (Volatile.Read(ref _requested) != 0 && Interlocked.Exchange(ref _requested, 0) != 0)
            {
                HandlePress(ctx);
            }
        }

        private void NoteContext(FrameContext ctx)
        {
            bool changed = false;
            var c = ctx.Car;
            if (c != null && c.Key != CarIdentity.Unknown.Key)
            {
                // Only a change from an already known value counts. The first known car or track,
                // and frames reporting unknown, never finish segments.
                if (_car != null && !string.Equals(_car, c.Key, StringComparison.Ordinal)) changed = true;
                _car = c.Key;
            }
            var t = ctx.Track;
            if (t != null && !t.IsUnknown)
            {
                if (_track != null && !string.Equals(_track, t.Value, StringComparison.Ordinal)) changed = true;
                _track = t.Value;
            }
            if (!changed) return;
            // A marker from another car must not be attributed to this one.
            FinishAll("the car or the track changed before the recording window ended");
            // The new epoch hides the ring's frames of the previous car or track from later
            // markers.
            _epoch++;
            _history.Clear();
            _beepCount = 0;
        }

        /// <summary>
        /// Dropping the ring only clears the reference. Open segments hold their own frame arrays.
        /// </summary>
        private void DropRing()
        {
            if (_ring == null) return;
            _ring = null;
            _ringActive = false;
        }

        // ------------------------------------------------------------------------------- the press

        private void HandlePress(FrameContext ctx)
        {
            // An overflowing press is answered and counted before any classification, so it
            // creates no marker id and no history snapshot.
            if (_pending.Count >= MaxPendingSegments)
            {
                Interlocked.Increment(ref _overflows);
                Acknowledge(CueMarkerResult.Overflow, "Not marked: " + MaxPendingSegments.ToString(Inv)
                    + " markers are still recording");
                PublishStatus();
                return;
            }

            // The delay between the press and this frame is clamped to 0..PressStaleMs. A press 40
            // ms before the frame gives a delay of 40, so pressWall is WallTimeMs minus 40.
            // Anything older than 1000 ms was already answered by ExpireStaleRequest.
            double delay = Math.Max(0.0, Math.Min(PressStaleMs,
                _clockMs() - Volatile.Read(ref _requestClockMs)));
            // The delay comes from _clockMs but is subtracted from the frame's WallTimeMs. This
            // only lines up while both read the same clock.
            double pressWall = ctx.WallTimeMs - delay;          // the press moment, on the plugin's clock
            DateTime utc = new DateTime(Interlocked.Read(ref _requestUtcTicks), DateTimeKind.Utc);

            // Classify now, while the press is seconds old: a cue that will have ended by the time
            // the segment persists must still be findable from the marker.
            CueAssociation assoc = CueAttribution.Resolve(_history.Snapshot(_epoch), pressWall);

            var snap = Capture(ctx, pressWall, delay, assoc);
            string trackValue = ctx.Track != null ? ctx.Track.Value : TrackKey.Unknown.Value;
            string trackName = ctx.Track != null && !ctx.Track.IsUnknown ? ctx.Track.DisplayName : "";
            string car = ctx.Car != null ? ctx.Car.Key : CarIdentity.Unknown.Key;
            string carName = ctx.Car != null && ctx.Car.Key != CarIdentity.Unknown.Key ? ctx.Car.Name : "";
            var ev = new CueMarkerEvent
            {
                MarkerId = "M" + utc.ToString("yyyyMMdd'-'HHmmss", Inv) + "-" + Interlocked.Increment(ref _sequence).ToString(Inv),
                CreatedUtc = utc,
                Track = trackValue,
                TrackName = trackName,
                Car = car,
                CarName = carName,
                LapNumber = ctx.LapNumber,
                CornerId = ctx.CornerId,
                LapDistanceM = ctx.Location.Found ? ctx.Location.S : double.NaN,
                Association = assoc.Kind,
                AssociationReason = assoc.Reason,
                CueLabel = assoc.Primary != null ? assoc.Primary.Label : "",
                MessageKey = assoc.Primary != null ? assoc.Primary.MessageKey : "",
            };

            // PressWallMs is kept on the segment so the measurements and the store place frames
            // relative to the press.
            var seg = new Segment { Event = ev, Snapshot = snap, PressWallMs = pressWall };
            // Without a ring, nothing is recorded after the press. The marker goes straight to the
            // worker and never counts as pending.
            if (_ring == null)
            {
                ev.Capture = CueMarkerCapture.None;
                ev.CaptureProblem = "recent-history buffering is off, so no telemetry was kept";
                PostWork(delegate { Persist(seg); });
            }
            else
            {
                int pre = CueMarkerContract.PreSeconds(_s);
                int post = CueMarkerContract.PostSeconds(_s);
                // The frame array is sized once at the press for pre plus post seconds. A segment
                // is never grown.
                seg.Frames = new TelemetryFrame[CueMarkerContract.SegmentCapacity(pre, post)];
                bool cutShort;
                // With pre at 5 s, frames from pressWall minus 5000 ms onward are copied. Frames
                // tagged with an older epoch are not copied. cutShort reports that the ring did
                // not reach back that far.
                seg.Count = _ring.CopyTo(seg.Frames, _epoch, pressWall - pre * 1000.0, out cutShort);
                seg.PreCutShort = cutShort;
                // With post at 3 s, the segment keeps collecting frames until a frame's wall time
                // passes pressWall plus 3000 ms.
                seg.EndWallMs = pressWall + post * 1000.0;
                _pending.Add(seg);
                _pendingCount = _pending.Count;
            }

            // The button reaction: how the press was attributed and whether telemetry was kept.
            bool any = assoc.Kind == CueAssociationKind.Attributed;
            // Attributed is taken to carry a Primary. The ambiguous and no-cue texts do not read
            // it.
            string reaction = (any ? "Marked: " + assoc.Primary.Label
                : assoc.Kind == CueAssociationKind.Ambiguous ? "Marked: several cues nearby"
                : "Marked: no recent cue") + (_ring == null ? " (no telemetry)" : "");
            Acknowledge(any ? CueMarkerResult.Marked : CueMarkerResult.MarkedUncertain, reaction);

            // Hand the press to the host's capture action.
            var handoff = CaptureMark;
            if (handoff != null)
            {
                // A failing host capture action is swallowed, so the marker, its reaction and its
                // status are still completed.
                try { handoff("cue problem " + ev.MarkerId); } catch (Exception) { }
            }
            if (_s.CueMarkerAckSound && ctx.Feedback != null && AckCanSound())
            {
                ctx.Feedback.Enqueue(new FeedbackMessage(
                    "cue-marker:ack", FeedbackTopic.System, FeedbackPriority.Info, true, -1, ctx.LapNumber,
                    "", "Cue marked", ctx.WallTimeMs, 5000.0, FeedbackWindow.Any, Earcon.Attention, false));
            }
            PublishStatus();
        }

        // The ack may sound, but never when the coach is meant to be silent: a host without a
        // readable mute reads as not muted.
        private bool AckCanSound()
        {
            if (!_s.EarconsEnabled || _s.FeedbackVerbosity == FeedbackVerbosity.Off) return false;
            try
            {
                var cm = CoachingMuted;
                return cm == null || !cm();
            }
            catch (Exception) { return true; }
        }

        private void FinishAll(string reason)
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Finish(_pending[i], reason);
            }
        }

        // The plugin is closing: every open segment is persisted as the prefix it holds.
        public void Shutdown()
        {
            // Segments are persisted in reverse order of _pending, each marked truncated whatever
            // its remaining time.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Segment seg = _pending[i];
                seg.Event.Truncated = true;
                seg.Event.TruncatedReason = "SimHub closed before the recording window ended";
                // Inline, not posted.
                Persist(seg);
            }
            _pending.Clear();
            _pendingCount = 0;
        }

        /// <summary>
        /// A null reason means the segment reached its deadline. Only a non-null reason marks the
        /// marker truncated.
        /// </summary>
        private void Finish(Segment seg, string truncatedReason)
        {
            _pending.Remove(seg);
            _pendingCount = _pending.Count;
            if (truncatedReason != null)
            {
                seg.Event.Truncated = true;
                seg.Event.TruncatedReason = truncatedReason;
            }
            // Persist runs on the worker when there is one. It then writes _lastMarkerId and the
            // status fields from that thread, which is why those fields are volatile.
            PostWork(delegate { Persist(seg); });
            PublishStatus();
        }

        private void Persist(Segment seg)
        {
            CueMarkerEvent ev = seg.Event;
            try
            {
                Describe(ev, seg);
                // Frames present but none copied means the ring held no frame of the current epoch
                // at the press.
                if (seg.Frames != null && seg.Count == 0)
                {
                    ev.CaptureProblem = "the recent-history buffer held no frames of this session yet";
                }
                else if (seg.Frames != null)
                {
                    CueMarkerMeasure.Quality(ev, seg.Frames, seg.Count, seg.PressWallMs);
                    // Cutting short is honest: the buffer or the session simply did not reach further back.
                    if (seg.PreCutShort) ev.Set("quality.preWindow", "shorter than the "
                        + CueMarkerContract.PreSeconds(_s).ToString(Inv) + " s asked for: the buffer or this session did not reach further back");
                    CueMarkerMeasure.BrakeOutcome(ev, seg.Snapshot.Association.Primary, seg.Frames, seg.Count, _s.BrakeOnsetPct);
                }
                // Pruning runs only after a successful save. The journal note of every marker it
                // trims is removed with it.
                if (_store.Save(ev, seg.Frames, seg.Count, seg.PressWallMs))
                {
                    _lastMarkerId = ev.MarkerId;
                    LinkJournal(ev);
                    var pruned = new List<CueMarkerEvent>();
                    _store.Prune(ev.MarkerId, pruned);
                    foreach (var p in pruned) UnlinkJournal(p);
                }
            }
            catch (Exception ex)
            {
                _log.Error("cue marker " + ev.MarkerId + " could not be stored: " + ex.Message);
            }
            // The captured segment is no longer needed once it has been written or has failed.
            seg.Frames = null;
            RequestStatus();
        }

        // The marker row for the telemetry journal: linked, never imported as a lap row.
        private void LinkJournal(CueMarkerEvent ev)
        {
            if (_journal == null || !_s.JournalEnabled) return;
            try
            {
                var ann = new JournalAnnotation
                {
                    Kind = "cue-marker",
                    Source = "CueMarker",
                    LapId = "current",
                    MessageKey = ev.MessageKey,
                    CornerId = ev.CornerId,
                    LapNumber = ev.LapNumber,
                    LapDistanceM = ev.LapDistanceM,
                    CreatedUtc = ev.CreatedUtc,
                    // A report, not a finding: the wording keeps a reader from taking what the driver
                    // said for a verified defect.
                    Text = "Cue problem reported by the driver: "
                        + (ev.Association == CueAssociationKind.Attributed ? ev.CueLabel
                        : ev.Association == CueAssociationKind.Ambiguous ? "several cues nearby, none chosen"
                        : "no recent cue") + ". A report, not proof of a defect.",
                };
                ann.Data.Add(new KeyValuePair<string, string>("marker", ev.MarkerId));
                ann.Data.Add(new KeyValuePair<string, string>("association", ev.Association.ToString()));
                ann.Data.Add(new KeyValuePair<string, string>("frames", ev.Frames.ToString(Inv)));
                string id = _journal.Annotate(ann);
                // An empty id means the journal kept no note, so no link is stored.
                if (id.Length == 0) return;
                // The part before the first '/' is stored as the link's first value. An id without
                // '/' makes Substring throw, and that lands in the catch below as a warning.
                _store.SetJournalLink(ev.MarkerId, id.Substring(0, id.IndexOf('/')), id);
            }
            catch (Exception ex)
            {
                _log.Warn("cue marker " + ev.MarkerId + ": the journal note failed: " + ex.Message);
            }
        }

        // Called once per stored marker, for markers trimmed away by the count or size limit.
        private void UnlinkJournal(CueMarkerEvent ev)
        {
            if (_journal == null || string.IsNullOrEmpty(ev.JournalAnnotationId)) return;
            try { _journal.RemoveAnnotation(ev.JournalAnnotationId); }
            catch (Exception ex) { _log.Warn("cue marker " + ev.MarkerId + ": its journal note could not be removed: " + ex.Message); }
        }

        private void PublishStatus()
        {
            StatusBoard b = _board;
            if (b != null) { b.Publish(Status()); }
        }

        private void RequestStatus()
        {
            try
            {
                // If listing fails, the previous counts stay, but the store's error, prune and
                // budget values are still refreshed and published.
                int n = 0, bad = 0; long bytes = 0;
                foreach (var e in _store.List())
                {
                    n++;
                    if (!e.Readable) bad++;
                    // A negative size is counted as zero, so it cannot shrink the total.
                    bytes += Math.Max(0L, e.Bytes);
                }
                _count = n;
                _unreadable = bad;
                Interlocked.Exchange(ref _totalBytes, bytes);
            }
            catch (Exception ex)
            {
                _log.Warn("counting cue markers failed: " + ex.Message);
            }
            _lastError = _store.LastError;
            _pruned = _store.Pruned;
            _budgetFull = _store.OverBudget;
            PublishStatus();
        }

        private void PostWork(Action work)
        {
            WorkQueue w = _worker;
            // Before OnAttached there is no worker, and the work, including file access, runs on
            // the caller's thread.
            if (w != null) w.Post(work);
            else work();
        }

        // ------------------------------------------------------------------------------- context

        private CueMarkerAnalyzer.PressSnapshot Capture(FrameContext ctx, double pressWallMs, double delayMs, CueAssociation assoc)
        {
            var snap = new PressSnapshot
            {
                Source = _requestSource ?? "",
                WallMs = pressWallMs,
                DelayMs = delayMs,
                SimTimeMs = ctx.SimTimeMs,
                Epoch = _epoch,
                Session = ctx.Session,
                SpeedMs = ctx.Frame.SpeedMs,
                LapTimeS = ctx.LapTimeS,
                Phase = ctx.Phase,
                Reference = ctx.Reference,
                TargetIndex = ctx.CueOnsetIndex,
                TargetS = ctx.CueTargetS,
                NextBrakeInS = ctx.NextBrakeInS,
                CueStage = ctx.CueStage,
                AudioLeadMs = ctx.AudioLeadS * 1000.0,
                Tier = ctx.Tier,
                LiveChannels = ctx.LiveChannels,
                EffectiveHz = ctx.EffectiveHz,
                DerivativesAllowed = ctx.DerivativesAllowed,
                Association = assoc,
                Verbosity = _s.FeedbackVerbosity,
                Speech = _s.SpeechEnabled,
                Earcons = _s.EarconsEnabled,
                CueVolume = _s.Volume,
                VoiceVolume = _s.SpeechVolume,
                AdaptiveMode = _s.AdaptiveBrakingMode,
            };
            // The partial-attempt context, written only while the cue reference is open and the
            // partial attempt is armed.
            var refLap = ctx.CueReference;
            var part = ctx.Board?.Get<PartialAttemptStatus>();
            // The partial attempt is recorded only while the cue reference is open and the attempt
            // is armed. Otherwise both values stay empty.
            if (refLap != null && !refLap.IsClosed && part != null && part.Armed)
            {
                snap.PartialAttemptSource = part.SourceId;
                snap.PartialAttemptConfidence = part.Confidence;
            }
            // The brake point's anchor and search mode at the press. An unknown anchor stays NaN
            // rather than reading as zero.
            if (refLap != null && snap.TargetIndex >= 0 && snap.TargetIndex < refLap.OnsetDistances.Length)
            {
                snap.TargetAnchorS = refLap.OnsetDistances[snap.TargetIndex];
                snap.TargetMode = refLap.OnsetModes[snap.TargetIndex].ToString();
                snap.LapLengthM = refLap.LapLength;
            }
            // The adaptive status at the press.
            if (ctx.Board != null) snap.Adaptive = ctx.Board.Get<AdaptiveBrakingStatus>();
            try
            {
                var cm = CoachingMuted;
                // Without a mute provider, CoachingMuted stays -1 and is written as unknown.
                if (cm != null) snap.CoachingMuted = cm() ? 1 : 0;
                var hv = HostValues;
                // If the mute provider throws, Host stays null and the marker carries no host
                // values.
                if (hv != null) snap.Host = hv();
            }
            catch (Exception) { /* a host-provider failure never blocks the marker */ }
            return snap;
        }

        // The marker's adaptive unit is the one whose anchor lies nearest the brake point the marker
        // anchored to, within 30 m.
        private const double AdaptiveUnitMatchM = 30.0;

        private static AdaptiveUnitView UnitAt(AdaptiveBrakingStatus status, double anchorS, double lapLength)
        {
            if (status.Units == null || double.IsNaN(anchorS)) return null;
            AdaptiveUnitView best = null;
            // Matching starts at 30 m, so a unit farther than that is never chosen. The <= test
            // gives a tie to the later unit in the list.
            double bestDist = AdaptiveUnitMatchM;
            foreach (var u in status.Units)
            {
                if (u == null || double.IsNaN(u.AnchorS)) continue;
                // With a 5000 m lap, anchors at 4990 m and 10 m differ by -4980 m, which wraps to
                // 20 m and matches.
                double d = Math.Abs(Wrap(u.AnchorS - anchorS, lapLength));
                if (d <= bestDist) { best = u; bestDist = d; }
            }
            return best;
        }

        // Unwraps a track-position delta into [-l/2, l/2]. A zero or unknown lap leaves the number
        // untouched.
        private static double Wrap(double d, double lapLength)
        {
            // The negated test also treats a NaN lap length as unknown.
            if (double.IsNaN(d) || !(lapLength > 0.0)) return d;
            if (d > lapLength / 2.0) d -= lapLength;
            else if (d < -lapLength / 2.0) d += lapLength;
            return d;
        }

        private static string Num(double v, string format)
        {
            return CueMarkerMeasure.Num(v, format);
        }

        // ------------------------------------------------------------------------- marker values

        private void Describe(CueMarkerEvent ev, Segment seg)
        {
            var snap = seg.Snapshot;
            // Every time in a marker is named for what it measures, so a file can be read years later
            // without knowing where these numbers came from.
            ev.Set("press.utc", ev.CreatedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv));
            ev.Set("press.source", snap.Source);
            ev.Set("press.wallMs", Num(snap.WallMs, "0.0"));
            ev.Set("press.simTimeMs", Num(snap.SimTimeMs, "0.0"));
            ev.Set("press.handledAfterMs", Num(snap.DelayMs, "0.0"));
            ev.Set("press.sessionState", snap.Session.ToString());
            // Speed is kept in m/s and only converted for the file: 25 m/s is written as 90.0.
            ev.Set("press.speedKmh", Num(snap.SpeedMs * 3.6, "0.0"));
            ev.Set("press.lapTimeS", Num(snap.LapTimeS, "0.000"));
            ev.Set("press.cornerPhase", snap.Phase.ToString());
            ev.Set("clock.wall", "wallMs values: the plugin's stopwatch, milliseconds since SimHub loaded the plugin");
            ev.Set("clock.sim", "simTimeMs values: the frame clock's session time in milliseconds (packet counter, frozen while paused)");
            ev.Set("clock.utc", "utc values: this PC's clock in UTC, read when the button was pressed");

            ev.Set("target.state", snap.TargetIndex < 0
                ? "none: no brake point was armed at the press" : "scheduled: the brake point the countdown was armed for at the press; a target is not a cue");
            if (snap.TargetIndex >= 0)
            {
                // Brake points are written 1-based, while TargetIndex stays 0-based.
                ev.Set("target.brakePoint", (snap.TargetIndex + 1).ToString(Inv));
                ev.Set("target.lapDistanceM", Num(snap.TargetS, "0.0"));
                ev.Set("target.anchorLapDistanceM", Num(snap.TargetAnchorS, "0.0"));
                // This is the distance from the armed target to its anchor. With a target at 410 m
                // and an anchor at 400 m, it is -10.0.
                ev.Set("target.approachShiftM", Num(Wrap(snap.TargetAnchorS - snap.TargetS, snap.LapLengthM), "0.0"));
                ev.Set("target.mode", snap.TargetMode);
                ev.Set("target.nextBrakeInS", Num(snap.NextBrakeInS, "0.00"));
                ev.Set("target.countdownStage", snap.CueStage.ToString(Inv));
            }
            ev.Set("context.contextCounter", snap.Epoch.ToString(Inv));
            ev.Set("context.markerSchema", MarkerSchemaVersion.ToString(Inv));
            ev.Set("context.pluginVersion", _store.PluginVersion);
            ev.Set("context.physicsEra", _era);
            ev.Set("context.referenceId", JournalAnalyzer.ReferenceId(snap.Reference));
            ev.Set("context.referenceSource", JournalAnalyzer.ReferenceSource(snap.Reference));
            ev.Set("context.partialAttemptSourceId", snap.PartialAttemptSource);
            ev.Set("context.partialAttemptConfidence", snap.PartialAttemptConfidence);
            ev.Set("context.adaptiveBraking", snap.AdaptiveMode.ToString());
            var ad = snap.Adaptive;
            if (ad != null)
            {
                ev.Set("context.adaptiveContextId", ad.ContextId);
                ev.Set("context.adaptiveGeneration", ad.Generation.ToString(Inv));
                ev.Set("context.adaptiveMovesCues", ad.Adapting ? "true" : "false");
                if (ad.LastDecision != null) ev.Set("context.adaptiveLastDecisionId", ad.LastDecision.DecisionId);
                // The adaptive unit nearest the brake point the marker anchored to.
                var unit = UnitAt(ad, snap.TargetAnchorS, snap.LapLengthM);
                if (unit != null)
                {
                    ev.Set("context.adaptiveUnit", unit.Label.Length > 0 ? unit.Label : unit.UnitId.ToString(Inv));
                    ev.Set("context.adaptiveUnitState", unit.State.ToString());
                    ev.Set("context.adaptiveAcceptedOffsetM", Num(unit.AcceptedM, "0.0"));
                    ev.Set("context.adaptiveTrialOffsetM", Num(unit.TrialM, "0.0"));
                }
            }
            // Scheduled cue lead only; the marker does not claim when the sound left the speaker.
            ev.Set("audio.leadMs", Num(snap.AudioLeadMs, "0"));
            // The -1, 0 and 1 from PressSnapshot.CoachingMuted become unknown, false and true.
            ev.Set("audio.coachingMuted", snap.CoachingMuted < 0 ? "unknown" : snap.CoachingMuted > 0 ? "true" : "false");
            ev.Set("audio.coachingAmount", snap.Verbosity.ToString());
            ev.Set("audio.speech", snap.Speech ? "on" : "off");
            ev.Set("audio.earcons", snap.Earcons ? "on" : "off");
            ev.Set("audio.cueVolume", Num(snap.CueVolume, "0.00"));
            ev.Set("audio.voiceVolume", Num(snap.VoiceVolume, "0.00"));
            // A named limitation, never a measured value.
            ev.Set("audio.latency", "not measured: the time from a request to the sound leaving the speaker is unknown");

            ev.Set("telemetry.tier", snap.Tier.ToString());
            ev.Set("telemetry.effectiveHz", Num(snap.EffectiveHz, "0.0"));
            ev.Set("telemetry.derivativesAllowed", snap.DerivativesAllowed ? "true" : "false");
            ev.Set("telemetry.liveChannels", CueMarkerMeasure.Names(snap.LiveChannels));

            if (snap.Host != null)
            {
                foreach (var kv in snap.Host) ev.Set(kv.Key, kv.Value);
            }

            var cues = snap.Association.Candidates;
            ev.Set("cue.count", cues.Length.ToString(Inv));
            ev.Set("cue.window", "cues that ended within " + AssociationWindowS.ToString("0", Inv) + " s before the press, newest first");
            for (int i = 0; i < cues.Length; i++)
            {
                CueRecord c = cues[i];
                string k = "cue." + i.ToString(Inv) + ".";
                ev.Set(k + "label", c.Label);
                ev.Set(k + "chosen", ReferenceEquals(c, snap.Association.Primary) ? "true" : "false");
                ev.Set(k + "sound", c.Audio.ToString() + (c.AudioDetail.Length > 0 ? " (" + c.AudioDetail + ")" : ""));
                // With a press at 120000 ms and a cue that ended at 117500 ms, this is 2.50.
                ev.Set(k + "endedBeforePressS", Num((snap.WallMs - c.LastWallMs) / 1000.0, "0.00"));
                ev.Set(k + "lap", c.LapNumber.ToString(Inv));
                if (c.CornerId >= 0) ev.Set(k + "corner", c.CornerId.ToString(Inv));
                if (c.Kind == CueRecord.KindBeep)
                {
                    ev.Set(k + "targetLapDistanceM", Num(c.TargetS, "0.0"));
                    ev.Set(k + "anchorLapDistanceM", Num(c.AnchorS, "0.0"));
                    ev.Set(k + "approachShiftM", Num(Wrap(c.AnchorS - c.TargetS, c.LapLengthM), "0.0"));
                    ev.Set(k + "mode", c.Mode);
                    ev.Set(k + "audioLeadMs", Num(c.AudioLeadMs, "0"));
                    ev.Set(k + "firstShortBeforePressS", Num((snap.WallMs - c.Short1WallMs) / 1000.0, "0.00"));
                    ev.Set(k + "secondShortBeforePressS", Num((snap.WallMs - c.Short2WallMs) / 1000.0, "0.00"));
                    ev.Set(k + "longBeforePressS", Num((snap.WallMs - c.LongWallMs) / 1000.0, "0.00"));
                    ev.Set(k + "longWallMs", Num(c.LongWallMs, "0.0"));
                    ev.Set(k + "longSimTimeMs", Num(c.LongSimMs, "0.0"));
                    ev.Set(k + "longLapDistanceM", Num(c.LongLapS, "0.0"));
                    ev.Set(k + "speedAtLongKmh", Num(c.SpeedAtLongMs * 3.6, "0.0"));
                }
                else
                {
                    ev.Set(k + "messageKey", c.MessageKey);
                    ev.Set(k + "topic", c.Topic);
                    ev.Set(k + "text", c.Text);
                    ev.Set(k + "deliveredWallMs", Num(c.FirstWallMs, "0.0"));
                }
            }
            // A NaN StaleAgeS means there was no earlier cue to report, and the key is left out.
            if (!double.IsNaN(snap.Association.StaleAgeS))
            {
                ev.Set("cue.lastCueBeforePressS", Num(snap.Association.StaleAgeS, "0.0"));
            }
        }

        // ---------------------------------------------------------------------------- data shapes

        private sealed class Segment
        {
            public CueMarkerEvent Event;
            public PressSnapshot Snapshot;
            public TelemetryFrame[] Frames;
            public int Count;
            public bool PreCutShort;
            public double PressWallMs;
            public double EndWallMs;
        }

        // Everything the press itself said, frozen so a later frame cannot change it.
        private sealed class PressSnapshot
        {
            public string Source = "";
            public double WallMs;
            public double DelayMs;
            public double SimTimeMs;
            public double SpeedMs;
            public double LapTimeS;
            public int Epoch;
            public SessionState Session;
            public CornerPhase Phase;
            public ReferenceRecord Reference;
            public int TargetIndex = -1;
            public double TargetS = double.NaN;
            public double TargetAnchorS = double.NaN;
            public double NextBrakeInS = double.NaN;
            public double LapLengthM = double.NaN;
            public string TargetMode = "";
            public int CueStage;
            public double AudioLeadMs;
            public TelemetryTier Tier;
            public TelemetryChannels LiveChannels;
            public double EffectiveHz;
            public bool DerivativesAllowed;
            public CueAssociation Association;
            public FeedbackVerbosity Verbosity;
            public bool Speech;
            public bool Earcons;
            public double CueVolume;
            public double VoiceVolume;
            public string PartialAttemptSource = "";
            public string PartialAttemptConfidence = "";
            public AdaptiveBrakingMode AdaptiveMode;
            public AdaptiveBrakingStatus Adaptive;
            // -1 unknown, 0 not muted, 1 muted.
            public int CoachingMuted = -1;
            public List<KeyValuePair<string, string>> Host;
        }
    }
}
