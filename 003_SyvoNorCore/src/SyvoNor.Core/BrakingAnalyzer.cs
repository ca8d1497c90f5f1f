/*
 * Grades each brake point on the clock thread and does lap-level learning on a worker queue.
 * OnFrame follows cue and base changes, lets the grader produce a grade, and learns which corner
 * follows each onset. It holds the newest grade for speech until the grader stops revising it, and
 * publishes live status once per snapshot interval or straight after a grade. Grades reach the
 * worker through a concurrent inbox; at lap completion the worker keeps one grade per onset,
 * rebinds the planner, and on clean laps refits the deceleration model, moves progressive targets
 * and corrects misses repeated on consecutive laps. A session counter stamped on each grade lets
 * the worker drop grades from earlier sessions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Grades each brake point against the current cue and learns which
    /// corner every cue onset belongs to. It fits the car's deceleration
    /// model from clean laps, moves progressive brake targets, speaks brake
    /// feedback and two-lap corrections, and publishes live and per-lap
    /// braking status.
    /// </summary>
    public sealed class BrakingAnalyzer : CoachAnalyzer
    {
        /// <summary>
        /// Number of recent laps whose braking samples feed the model fit.
        /// </summary>
        private const int FitLaps = 5;

        /// <summary>
        /// The band ahead of a cue onset in which a deep-corner frame names
        /// that onset's corner.
        /// </summary>
        private const double CornerLearnFromM = 5.0;
        /// <summary>
        /// Upper edge of that band, measured as the signed lap distance from the onset to the car.
        /// For an onset at 100 m, frames between 105 m and 140 m can name its corner.
        /// </summary>
        private const double CornerLearnToM = 40.0;

        /// <summary>
        /// Consecutive laps one grade must repeat before it becomes advice.
        /// </summary>
        private const int RepeatLaps = 2;

        /// <summary>
        /// How far a stored segment's start may sit from a planner segment's
        /// start and still count as the same segment.
        /// </summary>
        private const double SegmentMatchM = 30.0;

        /// <summary>
        /// Settings shared with the grader and the planner; read for verbosity, intervals and fit
        /// parameters.
        /// </summary>
        private readonly CoachSettings _s;
        /// <summary>
        /// Cue targets shared with the cue side; the constructor replaces their recompute callback
        /// with this analyzer's handler.
        /// </summary>
        private readonly BrakingCueTargets _targets;
        private readonly BrakeGrader _grader;
        private readonly ProgressiveTargetPlanner _planner;

        // Services (set in OnAttached; stable afterwards).
        private WorkQueue _worker;
        private CoachLog _log = CoachLog.Null;
        private FileStore _store;
        private ProfileStore _profiles;
        private StatusBoard _board;
        private FeedbackChannel _feedback;
        private string _era = "1.71";
        /// <summary>
        /// 1 while a recompute post is queued. Together with _recomputeRecord it makes requests
        /// coalesce, so only the newest record is processed.
        /// </summary>
        private int _recomputePending;
        private ReferenceRecord _recomputeRecord;

        /// <summary>
        /// The wall clock of the last frame. Written by the clock loop,
        /// read by the worker's feedback messages.
        /// </summary>
        private double _lastWallMs;

        /// <summary>
        /// Read and written only through Volatile; the setter stores "Idle" in place of null.
        /// </summary>
        private string _calibrationText = "Idle";

        // Everything below is the clock thread's; see OnFrame.
        private ReferenceLap _cue;

        /// <summary>Each onset's enclosing corner in the cue's order,
        /// or -1 until a frame with a known corner learns it.</summary>
        private int[] _cornerByIndex = new int[0];

        /// <summary>
        /// The most recent grade, held unspoken until the grader stops revising it or a grade for
        /// another onset arrives.
        /// </summary>
        private GradeRecord _speak;
        /// <summary>
        /// The grade the held onset had before the held grade; it decides whether a Good is worth
        /// saying.
        /// </summary>
        private BrakeGrade _speakPrevious;
        /// <summary>
        /// Per-onset grade from the previous pass, sized to the cue's onset count.
        /// </summary>
        private BrakeGrade[] _previousGrade = new BrakeGrade[0];
        /// <summary>
        /// Per-onset last spoken text and the lap it was spoken on, used to silence an identical
        /// call within two laps.
        /// </summary>
        private string[] _lastText = new string[0];
        private int[] _lastTextLap = new int[0];
        /// <summary>
        /// Last base reference whose track and car were handed to the worker for loading.
        /// </summary>
        private ReferenceRecord _lastBase;
        /// <summary>
        /// NegativeInfinity forces the next frame to publish, whatever the interval.
        /// </summary>
        private double _lastPublishWallMs = double.NegativeInfinity;

        /// <summary>The last reference announced through OnReferenceChanged.</summary>
        private ReferenceRecord _notified;

        /// <summary>
        /// Bumped by every explicit reset. Grades carry it, so the worker
        /// drops grades that belong to an earlier session.
        /// </summary>
        private int _session;

        // Grades handed from the clock thread to the worker.
        private readonly ConcurrentQueue<GradeRecord> _gradeInbox =
            new ConcurrentQueue<GradeRecord>();

        // Worker state.
        private int _workerSession;
        /// <summary>
        /// Track and car whose braking data is loaded; a change of either reloads it and clears fit
        /// and correction history.
        /// </summary>
        private TrackKey _pairTrack;
        private CarIdentity _pairCar;
        /// <summary>
        /// Progressive flag last passed to the planner, compared by SyncPlanner to detect a change.
        /// </summary>
        private bool _plannerProgressive;
        /// <summary>
        /// Speed and deceleration samples per clean lap, paired by index and capped at FitLaps
        /// lists each.
        /// </summary>
        private readonly List<List<double>> _fitSpeeds = new List<List<double>>();
        private readonly List<List<double>> _fitDecels = new List<List<double>>();

        /// <summary>Grades taken from the inbox that wait for the lap they
        /// belong to. Grades of an earlier session or of a finished lap are
        /// dropped when a lap completes.</summary>
        private readonly List<GradeRecord> _pendingGrades = new List<GradeRecord>();

        /// <summary>Last lap's significant miss per onset, for two-lap
        /// corrections.</summary>
        private readonly Dictionary<int, GradeRecord> _correctionHistory =
            new Dictionary<int, GradeRecord>();

        /// <summary>
        /// Throws only for null targets. Assigning RecomputeRequested replaces any handler already
        /// set on the targets.
        /// </summary>
        public BrakingAnalyzer(CoachSettings settings, BrakingCueTargets targets)
        {
            _s = settings;
            _targets = targets ?? throw new ArgumentNullException("targets");
            _grader = new BrakeGrader(settings);
            _planner = new ProgressiveTargetPlanner(settings);
            _targets.RecomputeRequested = OnRecomputeRequested;
        }

        public override string Name { get { return "Braking"; } }
        public override int Order { get { return 200; } }

        /// <summary>
        /// Called on the clock thread when a brake grade is enqueued to the
        /// feedback channel, with the message's identity and text.
        /// </summary>
        public Action<BrakeGradeObservation> GradeObserved { get; set; }

        /// <summary>
        /// Called on the clock thread for every grade, whether or not it is
        /// spoken.
        /// </summary>
        public Action<BrakeGradeObservation> OutcomeObserved { get; set; }

        public BrakeGrader Grader
        {
            get { return _grader; }
        }

        public ProgressiveTargetPlanner Planner
        {
            get { return _planner; }
        }

        /// <summary>
        /// Raised on the worker thread when the planner's targets changed and
        /// the cue has to be rebuilt.
        /// </summary>
        public Action RequestCueRebuild { get; set; }

        /// <summary>
        /// Volatile access lets another thread set the text while PublishLive reads it on the clock
        /// thread.
        /// </summary>
        public string CalibrationText
        {
            get { return Volatile.Read(ref _calibrationText); }
            set { Volatile.Write(ref _calibrationText, value ?? "Idle"); }
        }

        /// <summary>
        /// Services must be attached before frames arrive for worker posts, persistence and
        /// feedback to happen. A null log becomes CoachLog.Null so warnings need no null checks,
        /// and an empty physics era falls back to "1.71".
        /// </summary>
        public override void OnAttached(CoachServices services)
        {
            _worker = services.Worker;
            _log = services.Log ?? CoachLog.Null;
            _store = services.Store;
            _profiles = services.Profiles;
            _board = services.Board;
            _feedback = services.Feedback;
            _era = string.IsNullOrEmpty(services.PhysicsEra) ? "1.71" : services.PhysicsEra;
        }

        /// <summary>
        /// Clears the clock-side grading state at once; the worker forgets its
        /// correction history when it reaches the new session.
        /// </summary>
        public override void OnSessionReset()
        {
            _grader.Reset();
            _speak = null;
            // Incremented before posting, so grades created from now on carry the new session. The
            // lambda captures the local copy, not the field.
            int session = ++_session;
            Array.Clear(_lastText, 0, _lastText.Length);
            Array.Clear(_lastTextLap, 0, _lastTextLap.Length);
            WorkQueue worker = _worker;
            if (worker != null)
            {
                worker.Post(() => ReachSession(session));
                return;
            }
            // Without a worker the session is reached inline.
            ReachSession(session);
        }

        /// <summary>
        /// Worker-side start of a new session: the last lap's misses must not
        /// combine with the new session's grades into a correction.
        /// </summary>
        private void ReachSession(int session)
        {
            // OnLapCompleted filters pending grades against this value, so grades stamped with the
            // new session wait until this runs.
            _workerSession = session;
            _correctionHistory.Clear();
        }

        // ------------------------------------------------------------------
        // Clock thread
        // ------------------------------------------------------------------

        public override void OnReferenceChanged(ReferenceRecord reference)
        {
            // A repeat of the same non-null reference is ignored; null always passes and resets
            // the grader again.
            if (reference != null && reference == _notified)
            {
                return;
            }

            _notified = reference;
            _grader.Reset();
            _speak = null;
            _lastPublishWallMs = double.NegativeInfinity;
            // Only a null reference clears the cue and corner map. A new non-null reference keeps
            // them until OnFrame sees a different cue.
            if (reference == null)
            {
                _cue = null;
                // Written with Volatile because the worker's Progress reads the map with
                // Volatile.Read.
                Volatile.Write(ref _cornerByIndex, new int[0]);
                _previousGrade = new BrakeGrade[0];
            }
        }

        public override void OnFrame(FrameContext ctx)
        {
            // Interlocked.Exchange makes the double write atomic. Worker messages read it back
            // with CompareExchange(ref, 0, 0), which leaves the value unchanged.
            Interlocked.Exchange(ref _lastWallMs, ctx.WallTimeMs);

            if (ctx.CueReference != _cue)
            {
                OnCueChanged(ctx.CueReference);
            }

            if (ctx.Reference != null && ctx.Reference != _lastBase)
            {
                OnBaseSeen(ctx.Reference);
            }

            // Grading runs before LearnCorner, and LearnCorner before OnGrade, so a corner learned
            // on this frame is already in the map when OnGrade copies it into the record.
            bool graded = _grader.Update(ctx);
            LearnCorner(ctx);

            if (graded)
            {
                OnGrade(ctx);
            }

            // A grade the grader may still replace keeps waiting across frames; it is spoken once
            // the grader settles it.
            if (_speak != null && !_grader.LastMayBeReplaced)
            {
                Speak(ctx);
            }

            // With a 500 ms interval and a last publish at 1000 ms, a frame at 1400 ms publishes
            // nothing and one at 1500 ms publishes. A grade publishes at once.
            if (graded ||
                ctx.WallTimeMs - _lastPublishWallMs >= _s.SnapshotIntervalMs)
            {
                _lastPublishWallMs = ctx.WallTimeMs;
                PublishLive(ctx);
            }
        }

        private void OnCueChanged(ReferenceLap cue)
        {
            ReferenceLap previous = _cue;
            _cue = cue;
            _lastPublishWallMs = double.NegativeInfinity;
            // Compared by reference, so a rebuilt cue with equal content still counts as a new
            // cue.
            int n = cue == null ? 0 : cue.OnsetDistances.Length;
            // Corner mappings survive a cue rebuild when the onsets are where
            // they were.
            bool same = previous != null && cue != null && previous.OnsetDistances.Length == n;
            // The mappings survive only if the onset count is unchanged and every onset moved at
            // most 60 m. A move from 200 m to 250 m keeps them, and a move to 270 m resets every
            // per-onset array.
            for (int i = 0; same && i < n; i++)
                if (Math.Abs(previous.OnsetDistances[i] - cue.OnsetDistances[i]) > 60.0) same = false;
            if (!same)
            {
                int[] unknown = new int[n];
                for (int i = 0; i < n; i++) unknown[i] = -1;
                // Fresh arrays are sized to the new onset count, with every corner unknown (-1).
                Volatile.Write(ref _cornerByIndex, unknown);
                _previousGrade = new BrakeGrade[n];
                _lastText = new string[n];
                _lastTextLap = new int[n];
            }
        }

        /// <summary>
        /// Learns onset-index → enclosing-corner-id: when the car is in a
        /// corner just past a cue's onset, that corner is the cue's name.
        /// Small array writes only.
        /// </summary>
        private void LearnCorner(FrameContext ctx)
        {
            ReferenceLap cue = ctx.CueReference;
            if (cue == null || !ctx.Location.Found ||
                ctx.CornerId < 1 || ctx.CueOnsetIndex < 0) return;

            // A map whose length differs from the onset count belongs to another cue, so nothing
            // is learned until OnCueChanged has resized it.
            int n = cue.OnsetDistances.Length;
            if (n == 0 || _cornerByIndex.Length != n) return;

            // The enclosing corner follows the onset before the next cue.
            int onset = (ctx.CueOnsetIndex - 1 + n) % n;
            // CueOnsetIndex names the next cue, so the onset just passed is the one before,
            // wrapping. With 8 onsets and next index 0, onset 7 is learned.
            double ahead = LapGeometry.Signed(ctx.Location.S,
                cue.OnsetDistances[onset], cue.LapLength);
            // Frames nearer than 5 m or farther than 40 m past the onset teach nothing.
            if (ahead < CornerLearnFromM || ahead > CornerLearnToM) return;

            // Later frames in the band overwrite earlier ones, so the last frame with a known
            // corner wins.
            _cornerByIndex[onset] = ctx.CornerId;
        }

        /// <summary>
        /// A grade just completed. It is enqueued for the worker's lap
        /// processing, reported as an outcome, and held for speaking.
        /// </summary>
        private void OnGrade(FrameContext ctx)
        {
            // A grade whose index falls outside the corner map is dropped: it is not queued,
            // observed or spoken.
            int it = _grader.LastIndex;
            int n = _cornerByIndex.Length;
            if (it < 0 || it >= n) return;

            // Only a grade against the current cue can be tied to a target
            // point of the current base.
            bool current = _grader.LastCue == _targets.CurrentCue;

            // A grade against an older cue gets PointIndex -1 and a null Base, so Progress never
            // applies it to a target.
            GradeRecord gradeRecord = new GradeRecord
            {
                LapNumber = _grader.LastLapNumber,
                OnsetIndex = it,
                PointIndex = current ? _targets.PointIndexAt(it) : -1,
                Base = current ? _targets.CurrentBase : null,
                Grade = _grader.LastGrade,
                ErrorM = _grader.LastErrorM,
                TargetS = _grader.LastTargetS,
                OnsetS = _grader.LastOnsetS,
                CornerId = _cornerByIndex[it],
                Session = _session,
            };
            _gradeInbox.Enqueue(gradeRecord);

            // The observation's generation is the session counter plus one, so the first session
            // reports 1.
            OutcomeObserved?.Invoke(new BrakeGradeObservation
            {
                LapNumber = gradeRecord.LapNumber,
                SessionGeneration = gradeRecord.Session + 1,
                CornerId = gradeRecord.CornerId,
                OnsetIndex = gradeRecord.OnsetIndex,
                Grade = gradeRecord.Grade,
                ErrorM = gradeRecord.ErrorM,
                TargetS = gradeRecord.TargetS,
                OnsetS = gradeRecord.OnsetS,
                WallTimeMs = ctx.WallTimeMs,
                RecordedUtc = DateTime.UtcNow
            });

            // A grade still waiting for confirmation is replaced when the
            // grader revises the same corner.
            if (_grader.LastWasReplacement && _speak != null &&
                _speak.OnsetIndex == it)
                _speak = gradeRecord;
            else
            {
                // A new onset flushes the held grade even if the grader might still revise it. The
                // onset's earlier grade is saved as the held grade's predecessor.
                if (_speak != null) Speak(ctx);
                _speak = gradeRecord;
                _speakPrevious = _previousGrade[it];
            }
            // Updated after the replacement check, so a revised grade never becomes its own
            // predecessor.
            _previousGrade[it] = gradeRecord.Grade;
        }

        /// <summary>
        /// Composes and enqueues the announcement for the pending grade.
        /// </summary>
        private void Speak(FrameContext ctx)
        {
            // The held grade is cleared first, so each record is spoken at most once even when a
            // check below returns early.
            GradeRecord gr = _speak;
            BrakeGrade prev = _speakPrevious;
            _speak = null;

            int it = gr.OnsetIndex;
            // An onset index beyond the per-onset arrays, left over after the cue shrank, is
            // dropped silently.
            if (it >= _lastText.Length) return;

            bool urgentGrade = gr.Grade == BrakeGrade.VeryEarly ||
                               gr.Grade == BrakeGrade.VeryLate ||
                               gr.Grade == BrakeGrade.Missed;

            // SpeakBrakeGrades off silences all grades. Otherwise verbosity All speaks every
            // grade, Medium speaks only VeryEarly, VeryLate and Missed, and any other level speaks
            // none.
            if (!_s.SpeakBrakeGrades ||
                (_s.FeedbackVerbosity != FeedbackVerbosity.All &&
                 !(_s.FeedbackVerbosity == FeedbackVerbosity.Medium && urgentGrade)))
                return;

            // The frame's channel wins over the one captured in OnAttached.
            FeedbackChannel feedback = ctx.Feedback ?? _feedback;
            if (feedback == null) return;

            // The corner stored at grading time is used if known; otherwise a corner learned since
            // then is looked up.
            int cornerId = gr.CornerId >= 1 ? gr.CornerId
                : (it < _cornerByIndex.Length ? _cornerByIndex[it] : -1);
            string target = Target(cornerId, it);
            string text;
            // Urgent grades go out as corrections and the rest as advice; Good switches to praise
            // below.
            FeedbackPriority priority = urgentGrade
                ? FeedbackPriority.Correction : FeedbackPriority.Advice;
            Earcon earcon = Earcon.None;

            switch (gr.Grade)
            {
                case BrakeGrade.Early:
                case BrakeGrade.VeryEarly:
                    text = PhraseBook.Join(target, "early",
                        PhraseBook.Metres(Math.Abs(gr.ErrorM)));
                    break;
                case BrakeGrade.Late:
                case BrakeGrade.VeryLate:
                    text = PhraseBook.Join(target, "late",
                        PhraseBook.Metres(Math.Abs(gr.ErrorM)));
                    break;
                case BrakeGrade.Missed:
                    text = PhraseBook.Join(target, "missed brake point");
                    break;
                // Good is spoken only after a non-Good grade at the same onset. Late then Good
                // says "good", while Good then Good or a first Good stays silent.
                case BrakeGrade.Good:
                    // A good grade is spoken only when it follows a miss.
                    if (prev == BrakeGrade.None || prev == BrakeGrade.Good) return;
                    text = PhraseBook.Join(target, "good");
                    priority = FeedbackPriority.Praise;
                    earcon = Earcon.OnTarget;
                    break;
                default:
                    return;
            }

            // The same call twice in a row is noise, not a second thought.
            if (text == _lastText[it] && gr.LapNumber - _lastTextLap[it] <= 2)
                return;
            // Reached only if the text differs from the onset's last spoken text or that was more
            // than two laps earlier. Identical "early" text on lap 5 and lap 7 is spoken once, and
            // again on lap 8.
            _lastText[it] = text;
            _lastTextLap[it] = gr.LapNumber;
            string spoken = text;

            // The key carries the onset index, the same form that target-move and correction
            // messages use for that onset.
            FeedbackMessage message = new FeedbackMessage(
                "brake:" + it, FeedbackTopic.BrakePoint,
                priority, false, cornerId, gr.LapNumber,
                text, spoken, ctx.WallTimeMs, _s.MessageMaxAgeMs,
                FeedbackWindow.DrivingGap,
                earcon, coaching: true,
                sourceSessionGeneration: gr.Session + 1,
                sourceLapId: "");

            // Observers hear of the message before it is enqueued. A record without a base reports
            // empty strings, DateTime.MinValue and -1 for the reference details.
            GradeObserved?.Invoke(new BrakeGradeObservation
            {
                FeedbackId = message.Id,
                MessageKey = message.Key,
                LapNumber = gr.LapNumber,
                SessionGeneration = gr.Session + 1,
                CornerId = cornerId,
                OnsetIndex = it,
                Grade = gr.Grade,
                ErrorM = gr.ErrorM,
                TargetS = gr.TargetS,
                OnsetS = gr.OnsetS,
                WallTimeMs = ctx.WallTimeMs,
                RecordedUtc = DateTime.UtcNow,
                Text = text,
                ReferenceKind = gr.Base?.Kind.ToString() ?? "",
                ReferenceSource = gr.Base?.Source ?? "",
                ReferenceUtc = gr.Base?.RecordedUtc ?? DateTime.MinValue,
                ReferenceTimeMs = gr.Base?.LapTimeMs ?? -1
            });

            feedback.Enqueue(message);
        }

        /// <summary>
        /// A new base reference arrived; the worker loads the braking data
        /// of its track and car.
        /// </summary>
        private void OnBaseSeen(ReferenceRecord baseRecord)
        {
            // Recorded even without a worker, so the same base is not offered again on later
            // frames.
            _lastBase = baseRecord;
            WorkQueue worker = _worker;
            if (worker == null) return;

            worker.Post(delegate
            {
                // Load failures are logged and swallowed, so the worker keeps running the other
                // queued work.
                try { EnsurePair(baseRecord.Track, baseRecord.Car); }
                catch (Exception ex) { _log.Warn("Braking: could not load braking data: " + ex.Message); }
            });
        }

        // ------------------------------------------------------------------
        // Derived state → status board. Between grades this is throttled to
        // the snapshot interval; a grade publishes immediately.
        // ------------------------------------------------------------------

        private void PublishLive(FrameContext ctx)
        {
            ReferenceLap cue = ctx.CueReference;
            int i = ctx.CueOnsetIndex;
            bool valid = cue != null && i >= 0 && i < cue.OnsetDistances.Length;
            // One read of the map reference keeps both corner lookups below on the same array,
            // even if a cue change swaps it.
            int[] corners = _cornerByIndex;
            double distanceToTarget = double.NaN;
            // The distance is NaN unless there is a valid onset, a located car and a target. It is
            // wrapped by the cue's lap length, so a target past the line still counts forward.
            if (valid && ctx.Location.Found && !double.IsNaN(ctx.CueTargetS))
                distanceToTarget = LapGeometry.Wrap(ctx.CueTargetS - ctx.Location.S, cue.LapLength);

            int last = _grader.LastIndex;
            // Mode and grade names are looked up by casting the enum values to array indices.
            BrakingLiveStatus status = new BrakingLiveStatus
            {
                ShiftM = _targets.CurrentShiftMetres,
                DistanceToTargetM = distanceToTarget,
                Mode = valid ? ModeNames[(int)cue.OnsetModes[i]] : "",
                CornerId = valid && i < corners.Length ? corners[i] : -1,
                ProgressiveOffsetM = valid ? _targets.ProgressiveOffsetAt(i) : 0.0,
                LastGrade = GradeNames[(int)_grader.LastGrade],
                LastErrorM = _grader.LastErrorM,
                LastIndex = last,
                LastCornerId = last >= 0 && last < corners.Length ? corners[last] : -1,
                LeadMs = _s.AudioLeadMs,
                CalibrationText = CalibrationText,
                CueOnsetIndex = ctx.CueOnsetIndex,
                WallTimeMs = ctx.WallTimeMs
            };

            // The frame's board wins over the one captured in OnAttached.
            StatusBoard board = ctx.Board ?? _board;
            if (board == null) return;
            board.Publish(status);
        }

        /// <summary>
        /// The cue targets asked for a recompute. Requests coalesce: only the
        /// latest record is processed, on the worker.
        /// </summary>
        private void OnRecomputeRequested(ReferenceRecord record)
        {
            WorkQueue worker = _worker;
            if (worker == null || record == null) return;
            // The newest record is stored before the pending check, so a post that is already
            // queued picks it up.
            Volatile.Write(ref _recomputeRecord, record);
            // When a post is flagged and the worker still has queued items, that post will process
            // this record. When the flag is set but the queue is empty, another post is made,
            // because the first may already be running.
            if (Interlocked.CompareExchange(ref _recomputePending, 1, 0) != 0 &&
                worker.Pending > 0) return;

            worker.Post(delegate
            {
                // The flag is cleared before the record is taken, so a request arriving during
                // processing schedules a fresh post.
                Volatile.Write(ref _recomputePending, 0);
                // Taking the record out lets a second post that finds nothing return at once.
                ReferenceRecord pending = Interlocked.Exchange(ref _recomputeRecord, null);
                if (pending == null) return;
                bool changed = false;
                try
                {
                    EnsurePair(pending.Track, pending.Car);
                    changed = SyncPlanner(pending);
                }
                catch (Exception ex)
                {
                    _log.Warn("Braking: target recompute failed: " + ex.Message);
                }
                // A cue rebuild is requested only when the sync succeeded and changed the binding.
                if (changed) RequestCueRebuild?.Invoke();
            });
        }

        // ------------------------------------------------------------------
        // Worker: lap completion
        // ------------------------------------------------------------------

        public override void OnLapCompleted(LapContext ctx)
        {
            // Runs on the worker and consumes the grades queued by the clock thread up to now.
            if (ctx == null || ctx.Lap == null) return;
            LapRecord lap = ctx.Lap;
            // A lap on a different track or car first reloads that pair's data and clears fit and
            // correction history.
            EnsurePair(lap.Track, lap.Car);

            // Everything in the inbox moves to the pending list, including grades for a later lap
            // or session.
            GradeRecord queued;
            while (_gradeInbox.TryDequeue(out queued)) _pendingGrades.Add(queued);

            // One grade per onset for this lap: later grades replace earlier ones.
            int session = _workerSession;
            // Keyed by onset, so a later grade for the same onset replaces an earlier one, and the
            // values come out in onset order.
            SortedDictionary<int, GradeRecord> byOnset = new SortedDictionary<int, GradeRecord>();
            for (int i = 0; i < _pendingGrades.Count; i++)
            {
                GradeRecord pending = _pendingGrades[i];
                if (pending.Session == session && pending.LapNumber == lap.LapNumber)
                    byOnset[pending.OnsetIndex] = pending;
            }
            // Only grades of the next lap in this session survive, plus any grades from later
            // sessions. When lap 7 completes, lap 8 grades stay while lap 7 and lap 9 grades go.
            _pendingGrades.RemoveAll(g => g.Session < session ||
                (g.Session == session &&
                 (g.LapNumber <= lap.LapNumber || g.LapNumber > lap.LapNumber + 1)));
            List<GradeRecord> lapGrades = new List<GradeRecord>(byOnset.Values);

            // The planner is kept bound to the lap's reference whether or not the lap was clean.
            if (ctx.Reference != null && SyncPlanner(ctx.Reference))
                RequestCueRebuild?.Invoke();

            // Only clean laps feed the model, move targets or produce corrections.
            if (lap.IsClean)
            {
                FitDeceleration(ctx);
                Progress(ctx, lapGrades);
                Corrections(ctx, lapGrades);
            }

            // Grades of None do not count as graded zones.
            int gradedZones = 0;
            int goodZones = 0;
            foreach (GradeRecord gradeRecord in lapGrades)
            {
                if (gradeRecord.Grade == BrakeGrade.None) continue;
                gradedZones++;
                if (gradeRecord.Grade == BrakeGrade.Good) goodZones++;
            }

            StatusBoard board = ctx.Board ?? _board;
            if (board == null) return;
            // Six good grades out of eight graded gives 75%; a lap with no graded zones reports
            // NaN.
            board.Publish(new BrakingStatus
            {
                LapGoodPct = gradedZones > 0 ? 100.0 * goodZones / gradedZones : double.NaN,
                ModelText = _targets.Shift.Model.Describe(),
                LapNumber = lap.LapNumber,
                GradedZones = gradedZones,
                GoodZones = goodZones,
                ProgressiveMoves = _planner.MovesTotal,
                TargetText = TargetText()
            });
        }

        private string TargetText()
        {
            if (_planner.Base == null) return "";
            if (_planner.Progressive)
                return "Auto towards " + _planner.SourceKind;
            if (_planner.SourceKind != ReferencePick.OwnBest)
                return _planner.SourceKind.ToString();
            return "Own best";
        }


        private void EnsurePair(TrackKey track, CarIdentity car)
        {
            // object.Equals accepts null on either side, so an unknown pair compares equal to an
            // earlier unknown pair.
            if (Equals(track, _pairTrack) && Equals(car, _pairCar)) return;
            _pairTrack = track;
            _pairCar = car;

            // Cleared before loading, so a failed load leaves empty history and zero moves rather
            // than the previous pair's data.
            _fitSpeeds.Clear();
            _fitDecels.Clear();
            _correctionHistory.Clear();
            _planner.MovesTotal = 0;
            DecelModel model = DecelModel.None;
            CsvTable segments = null;
            // Steps run in order, so a failure keeps what was read before it and leaves defaults
            // for the rest.
            if (Persistent(track, car))
            {
                try
                {
                    segments = ProgressiveTargetPlanner.Load(_store, track, car);
                    KeyValueFile profile = _profiles.LoadPair(track, car);
                    model = DecelModel.ReadFrom(profile, _era, _s);
                    _planner.MovesTotal = profile.GetInt("prog.movesTotal", 0);
                }
                catch (Exception ex)
                {
                    _log.Warn("Braking: could not load braking data for " +
                        track + "/" + car + ": " + ex.Message);
                }
            }
            // The planner is loaded with the rows, which are null when nothing was read, and given
            // a null base until SyncPlanner binds one.
            _planner.LoadRows(segments);
            _planner.SetBase(null, false, ReferencePick.OwnBest, null);
            _targets.Shift.SetModel(model);
        }

        private bool Persistent(TrackKey track, CarIdentity car)
        {
            // An unknown track, or a missing store, profile store, track or car, disables every
            // load and save.
            return _store != null && _profiles != null && track != null && car != null &&
                !track.IsUnknown;
        }

        // ------------------------------------------------------------------
        // Worker: planner and model fit
        // ------------------------------------------------------------------

        /// <summary>
        /// Keeps the planner bound to the base reference and the chosen
        /// source; true when that binding changed.
        /// </summary>
        private bool SyncPlanner(ReferenceRecord baseRecord)
        {
            bool progressive = _targets.Progressive;
            ReferencePick kind = _targets.SourceKind();
            ReferenceRecord source = _targets.SourceRecord(kind);
            // A missing source, or one identical to the base, falls back to own best with no
            // source.
            if (source == null || source == baseRecord)
            {
                kind = ReferencePick.OwnBest;
                source = null;
            }
            // A binding identical in base, source kind, source and progressive flag needs no
            // rebinding.
            if (_planner.Base == baseRecord &&
                _planner.SourceKind == kind && _planner.Source == source &&
                _plannerProgressive == progressive) return false;
            _planner.SetBase(baseRecord, progressive, kind, source);
            _plannerProgressive = progressive;
            _planner.PublishTo(_targets);
            // Binding in progressive mode saves immediately and stamps the enable time if none is
            // stored.
            if (_planner.Progressive && Persistent(baseRecord.Track, baseRecord.Car))
                SaveProgress(baseRecord, true);
            return true;
        }

        private void FitDeceleration(LapContext ctx)
        {
            // Only laps whose derivatives can be trusted feed the regression.
            if (!ctx.DerivativesAllowed) return;
            // Samples come from the lap trace and its events under the current settings.
            List<double> speeds = new List<double>();
            List<double> decels = new List<double>();
            DecelModel.CollectSamples(ctx.Lap.Trace, ctx.Events, _s, speeds, decels);
            // A lap with no samples does not take one of the FitLaps slots.
            if (speeds.Count == 0) return;

            _fitSpeeds.Add(speeds);
            _fitDecels.Add(decels);
            // With a sixth lap added, the oldest lap's samples are dropped.
            if (_fitSpeeds.Count > FitLaps)
            {
                _fitSpeeds.RemoveAt(0);
                _fitDecels.RemoveAt(0);
            }

            List<double> s = new List<double>();
            List<double> d = new List<double>();
            for (int i = 0; i < _fitSpeeds.Count; i++)
            {
                s.AddRange(_fitSpeeds[i]);
                d.AddRange(_fitDecels[i]);
            }
            // Samples from all kept laps are pooled into one fit.
            DecelModel model = DecelModel.Fit(s, d, _s);
            // An invalid fit leaves the previous model in place and saves nothing.
            if (!model.IsValid) return;
            _targets.Shift.SetModel(model);

            LapRecord lap = ctx.Lap;
            if (!Persistent(lap.Track, lap.Car)) return;
            try
            {
                KeyValueFile profile = _profiles.LoadPair(lap.Track, lap.Car);
                // The model is written under the lap's physics era, or the attached era when the
                // lap has none.
                model.WriteTo(profile, lap.PhysicsEra ?? _era);
                _profiles.SavePair(lap.Track, lap.Car, profile);
            }
            catch (Exception ex)
            {
                _log.Warn("Braking: could not save the deceleration model: " + ex.Message);
            }
        }

        private void Progress(LapContext ctx, List<GradeRecord> lapGrades)
        {
            // Targets move only in progressive mode, and only when the planner's base is this
            // lap's reference.
            if (!_planner.Progressive || ctx.Reference == null ||
                _planner.Base != ctx.Reference) return;
            int count = _planner.Count;
            BrakeGrade[] grades = new BrakeGrade[count];
            double[] errors = new double[count];
            int[] events = new int[count];
            double[] waste = new double[count];

            // NaN marks a segment with no measurement; grades default to None and event flags to
            // 0.
            for (int i = 0; i < count; i++)
            {
                errors[i] = double.NaN;
                waste[i] = double.NaN;
            }

            // Grades stamped with another base or with no target point are left out.
            foreach (GradeRecord gradeRecord in lapGrades)
            {
                if (gradeRecord.Base == _planner.Base &&
                    gradeRecord.PointIndex >= 0 && gradeRecord.PointIndex < count)
                {
                    grades[gradeRecord.PointIndex] = gradeRecord.Grade;
                    errors[gradeRecord.PointIndex] = gradeRecord.ErrorM;
                }
            }

            double baseLapLength = _planner.Base.LapLength;
            if (ctx.Events != null)
            {
                foreach (LapEvent e in ctx.Events)
                {
                    // Lockups, off-tracks and countersteers become planner flags; other event
                    // kinds and events with no reference position are skipped. Every segment
                    // containing the event's start gets the flag.
                    int flag = e.Kind == LapEventKind.Lockup ? ProgressiveTargetPlanner.EventLockup
                        : e.Kind == LapEventKind.OffTrack ? ProgressiveTargetPlanner.EventOffTrack
                        : e.Kind == LapEventKind.Countersteer ? ProgressiveTargetPlanner.EventCountersteer : 0;
                    if (flag == 0 || double.IsNaN(e.StartRefS)) continue;
                    for (int i = 0; i < count; i++)
                        if (InSegment(e.StartRefS, _planner.SegmentStartS(i),
                                      _planner.SegmentEndS(i), baseLapLength))
                            events[i] |= flag;
                }
            }

            // Composite sources are timed from the stored segment bests,
            // captured sources from the source lap's own clock.
            CsvTable compositeSegments = _planner.SourceKind == ReferencePick.Composite && Persistent(ctx.Lap.Track, ctx.Lap.Car)
                ? LoadSegments(ctx.Lap.Track, ctx.Lap.Car) : null;
            // The clock is built only for captured sources; composite sources use the stored
            // segment bests instead.
            LapGeometry.Clock sourceClock =
                _planner.SourceKind == ReferencePick.Captured
                    ? LapGeometry.Clock.For(_planner.Source) : null;
            for (int i = 0; i < count; i++)
            {
                double s0 = _planner.SegmentStartS(i);
                double s1 = _planner.SegmentEndS(i);
                // The driven lap's time on the base segment is compared with the source or stored
                // best.
                double seconds = SegmentSeconds(ctx.Aligned, s0, s1, baseLapLength);
                double best = _planner.SourceKind == ReferencePick.Composite
                    ? SegmentBestSeconds(compositeSegments, i, s0, baseLapLength)
                    : SourceSeconds(sourceClock, s0, s1);
                // Waste is in milliseconds: 12.40 s driven against a 12.10 s best gives 300 ms. A
                // NaN on either side gives NaN.
                waste[i] = (seconds - best) * 1000.0;
            }

            LapRecord lap = ctx.Lap;
            // Targets are copied before ApplyLap so each move's size and direction can be spoken.
            double[] beforeTargets = new double[count];
            for (int i = 0; i < count; i++) beforeTargets[i] = _planner.TargetS(i);
            int[] moved = _planner.ApplyLap(waste, grades, errors, events, lap.RecordedUtc);
            // Progress is saved after every applied lap, even when no target moved.
            if (Persistent(lap.Track, lap.Car)) SaveProgress(_planner.Base, false);
            if (moved.Length == 0) return;

            _planner.PublishTo(_targets);
            RequestCueRebuild?.Invoke();

            FeedbackChannel feedback = ctx.Feedback ?? _feedback;
            // Target moves are announced only at verbosity All or Medium.
            if (feedback == null ||
                (_s.FeedbackVerbosity != FeedbackVerbosity.All &&
                 _s.FeedbackVerbosity != FeedbackVerbosity.Medium)) return;
            int[] corners = Volatile.Read(ref _cornerByIndex);
            foreach (int i in moved)
            {
                // A point with no matching cue onset falls back to its own index for naming and
                // for the message key.
                int cueIndex = OnsetOfPoint(i);
                int corner = cueIndex >= 0 && cueIndex < corners.Length ? corners[cueIndex] : -1;
                // A target moving from 420 m to 412 m gives a shift of -8 and is spoken as "target
                // 8 m earlier".
                double shift = _planner.TargetS(i) - beforeTargets[i];
                string text = PhraseBook.Join(Target(corner,
                    cueIndex < 0 ? i : cueIndex),
                    "target " + PhraseBook.Metres(Math.Abs(shift)) +
                    (shift >= 0.0 ? " later" : " earlier"));
                // Stamped with the next lap's number and with the last frame's wall clock, read
                // atomically from the clock thread's value.
                feedback.Enqueue(new FeedbackMessage("brake:" + (cueIndex < 0 ? i : cueIndex), FeedbackTopic.BrakePoint, FeedbackPriority.Advice,
                    false, corner, lap.LapNumber + 1, text, text,
                    Interlocked.CompareExchange(ref _lastWallMs, 0.0, 0.0),
                    _s.MessageMaxAgeMs, FeedbackWindow.DrivingGap,
                    Earcon.TargetMoved, coaching: true));
            }
        }

        /// <summary>
        /// Runs only on clean laps and uses _correctionHistory, which holds the last lap's grade
        /// for each onset.
        /// </summary>
        private void Corrections(LapContext ctx, List<GradeRecord> lapGrades)
        {
            LapRecord lap = ctx.Lap;
            HashSet<int> gradedThisLap = new HashSet<int>();
            FeedbackChannel feedback = ctx.Feedback ?? _feedback;

            foreach (GradeRecord gradeRecord in lapGrades)
            {
                // Each onset graded this lap is remembered, so onsets without a grade can be
                // dropped from history below.
                gradedThisLap.Add(gradeRecord.OnsetIndex);
                bool significant = gradeRecord.Grade == BrakeGrade.VeryEarly ||
                                   gradeRecord.Grade == BrakeGrade.VeryLate;

                GradeRecord prior;
                _correctionHistory.TryGetValue(gradeRecord.OnsetIndex, out prior);
                // The same VeryEarly or VeryLate at one onset on consecutive laps yields a
                // correction. VeryLate by 18 m on lap 4 and 12 m on lap 5 gives "brake earlier,
                // about 12 m", the smaller of the two.
                if (significant && prior != null &&
                    prior.LapNumber == lap.LapNumber - 1 &&
                    prior.Grade == gradeRecord.Grade)
                {
                    // Removing the entry means a third identical miss starts a new pair instead of
                    // repeating the correction.
                    _correctionHistory.Remove(gradeRecord.OnsetIndex);
                    // Corrections go out at any verbosity except Off, regardless of
                    // SpeakBrakeGrades.
                    if (feedback != null &&
                        _s.FeedbackVerbosity != FeedbackVerbosity.Off)
                    {
                        double pair = Math.Min(
                            Math.Abs(prior.ErrorM),
                            Math.Abs(gradeRecord.ErrorM));
                        string advice = gradeRecord.Grade == BrakeGrade.VeryEarly
                            ? "brake later" : "brake earlier";

                        string text = PhraseBook.Join(
                            Target(gradeRecord.CornerId, gradeRecord.OnsetIndex), advice,
                            "about " + PhraseBook.Metres(pair));
                        feedback.Enqueue(new FeedbackMessage("brake:" + gradeRecord.OnsetIndex, FeedbackTopic.BrakePoint, FeedbackPriority.Correction,
                            true, gradeRecord.CornerId, lap.LapNumber + 1,
                            text, text,
                            Interlocked.CompareExchange(ref _lastWallMs, 0.0, 0.0),
                            _s.MessageMaxAgeMs, FeedbackWindow.DrivingGap,
                            Earcon.None, coaching: true));
                    }
                }
                else
                {
                    // Any other grade, including Good and Missed, becomes the onset's new history
                    // entry.
                    _correctionHistory[gradeRecord.OnsetIndex] = gradeRecord;
                }
            }

            // A corner graded earlier but ungraded this lap holds no
            // consecutive-miss evidence.
            List<int> abandoned = new List<int>();
            // Collected first and removed afterwards, since the dictionary cannot change while it
            // is being enumerated.
            foreach (KeyValuePair<int, GradeRecord> entry in _correctionHistory)
            {
                if (!gradedThisLap.Contains(entry.Key)) abandoned.Add(entry.Key);
            }
            foreach (int key in abandoned) _correctionHistory.Remove(key);
        }


        // ------------------------------------------------------------------
        // Worker: persistence and timing helpers
        // ------------------------------------------------------------------

        private void SaveProgress(ReferenceRecord baseRecord, bool markEnabled)
        {
            try
            {
                // The planner's rows are written first, then the profile gets the enable stamp
                // (first time only) and the move total.
                _planner.Save(_store, baseRecord.Track, baseRecord.Car);
                KeyValueFile profile = _profiles.LoadPair(baseRecord.Track, baseRecord.Car);
                if (markEnabled && !profile.Contains("prog.enabledSinceUtc"))
                    profile.SetUtc("prog.enabledSinceUtc", DateTime.UtcNow);
                profile.Set("prog.movesTotal", _planner.MovesTotal);
                _profiles.SavePair(baseRecord.Track, baseRecord.Car, profile);
            }
            catch (Exception ex)
            {
                _log.Warn("Braking: could not save the progressive targets: " + ex.Message);
            }
        }

        private CsvTable LoadSegments(TrackKey track, CarIdentity car)
        {
            // Relative path inside the file store, one file per track and car.
            string path = "tracks/" + track.Value + "/" + car.Key + "/segments.csv";
            try
            {
                // A missing file returns null without a warning; read or parse failures log a
                // warning and return null.
                if (!_store.Exists(path)) return null;
                using (var stream = _store.OpenRead(path))
                using (var reader = new StreamReader(stream))
                    return CsvTable.Parse(reader);
            }
            catch (Exception ex)
            {
                _log.Warn("Braking: could not read " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The best recorded seconds for the segment at `index` (start `startS`):
        /// the row with that index when its start is within
        /// <see cref="SegmentMatchM"/>, else the nearest row within that
        /// distance, else NaN.
        /// </summary>
        private static double SegmentBestSeconds(CsvTable segments, int index, double startS, double lapLength)
        {
            // No table means no best, so the segment's waste becomes NaN.
            if (segments == null) return double.NaN;
            double best = double.NaN;
            double bestGap = SegmentMatchM;
            for (int r = 0; r < segments.RowCount; r++)
            {
                double start, seconds;
                // Rows whose start or best time cannot be parsed are skipped.
                if (!double.TryParse(segments.Get(r, "StartS"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out start) ||
                    !double.TryParse(segments.Get(r, "BestTimeS"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    continue;
                int stored;
                double gap = Math.Abs(LapGeometry.Signed(start, startS, lapLength));
                // A row with the same index and a start within 30 m returns at once. Otherwise the
                // nearest row wins, and a later row wins a tie.
                if (int.TryParse(segments.Get(r, "Index"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out stored) &&
                    stored == index && gap <= SegmentMatchM) return seconds;
                if (gap <= bestGap) { bestGap = gap; best = seconds; }
            }
            return best;
        }

        /// <summary>Seconds the aligned driven lap spends on ref distances
        /// [start,end) wrapping the line, clamped to its captured stretch.</summary>
        private static double SegmentSeconds(AlignedLap aligned, double start, double end, double lapLength)
        {
            // At least two aligned samples are needed to time anything.
            if (aligned == null || aligned.RefS == null || aligned.RefS.Length < 2) return double.NaN;
            double lo = aligned.RefS[0];
            double hi = aligned.RefS[aligned.RefS.Length - 1];
            // Distances are clamped to the captured stretch, so times outside it read as its first
            // or last sample.
            Func<double, double> at = s => aligned.TimeAtRefS(Math.Min(hi, Math.Max(lo, s)));
            // A negative start means the segment crosses the line. For a 5000 m lap, [-100, 200]
            // sums the time from 4900 m to the end of capture and the time from the start of
            // capture to 200 m.
            if (start < 0.0) return at(hi) - at(lapLength + start) + (at(end) - at(lo));
            // An end past the lap length is split the same way at the line.
            if (end > lapLength) return at(hi) - at(start) + (at(end - lapLength) - at(lo));
            return at(end) - at(start);
        }

        /// <summary>Seconds the chosen source lap spends on base distances
        /// [start, end): each endpoint timed on the source lap at its
        /// matched distance.</summary>
        private double SourceSeconds(LapGeometry.Clock clock, double start, double end)
        {
            ReferenceRecord source = _planner.Source;
            ReferenceRecord baseRecord = _planner.Base;
            if (clock == null || source == null || baseRecord == null) return double.NaN;
            double a = ToSource(baseRecord, source, start);
            double b = ToSource(baseRecord, source, end);
            if (double.IsNaN(a) || double.IsNaN(b)) return double.NaN;
            // Each endpoint is timed on the source lap's own clock at its matched source distance.
            double seconds = clock.TimeAt(b) - clock.TimeAt(a);
            // A negative difference means the segment crosses the source's line, so one lap time
            // is added. Times of 98.5 s and 1.2 s on a 100 s lap give 2.7 s.
            return seconds < 0.0 ? seconds + clock.LapTimeS : seconds;
        }

        private double ToSource(ReferenceRecord baseRecord, ReferenceRecord source, double baseS)
        {
            double x, z;
            // The base distance becomes a world position on the base polyline.
            BrakeZoneMath.PositionOnPolyline(baseRecord.Points, baseRecord.LapLength, baseS, out x, out z);
            // The search starts at the proportional distance: 1000 m on a 5000 m base maps to 1010
            // m on a 5050 m source.
            double guess = baseRecord.LapLength > 0.0
                ? LapGeometry.Wrap(baseS, baseRecord.LapLength) * source.LapLength / baseRecord.LapLength
                : baseS;
            double sourceS;
            // Fails to NaN when the position cannot be projected onto the source within the lost
            // threshold.
            return LapGeometry.Project(source.Points, source.LapLength, x, z,
                guess, 150.0, _s.LostThresholdMetres, out sourceS)
                ? sourceS : double.NaN;
        }

        /// <summary>True when distance s sits inside the zone [start, end)
        /// measured the positive way around from start.</summary>
        private static bool InSegment(double s, double start, double end, double lapLength)
        {
            // end − start is the zone length, so an end beyond the lap length still works once s −
            // start is wrapped into one lap.
            return LapGeometry.Wrap(s - start, lapLength) < (end - start);
        }

        /// <summary>The cue onset whose target point is `point`, or -1.</summary>
        private int OnsetOfPoint(int point)
        {
            // Linear scan over the current cue; the first onset mapped to the point wins.
            ReferenceLap cue = _targets.CurrentCue;
            if (cue == null) return -1;
            for (int i = 0; i < cue.OnsetDistances.Length; i++)
                if (_targets.PointIndexAt(i) == point) return i;
            return -1;
        }

        /// <summary>The spoken name for the cue's corner: the corner's own
        /// name, else its brake point number.</summary>
        private static string Target(int cornerId, int cueIndex)
        {
            // Corner ids below 1 are unknown, so the brake point is named by its cue index
            // instead.
            if (cornerId < 1) return PhraseBook.BrakePoint(cueIndex);
            return PhraseBook.Corner(cornerId);
        }

        /// <summary>
        /// Indexed by casting OnsetMode and BrakeGrade to int, so each list must follow its enum's
        /// value order.
        /// </summary>
        private static readonly string[] ModeNames = { "Full", "LongOnly" };
        private static readonly string[] GradeNames =
        {
            "None", "Good", "Early", "Late", "VeryEarly", "VeryLate", "Missed"
        };

        /// <summary>
        /// Built once on the clock thread and read on the worker after passing through the inbox.
        /// PointIndex is -1 and Base null for grades against an older cue, CornerId is -1 while
        /// unknown, and Session is the clock-side counter at grading time.
        /// </summary>
        private sealed class GradeRecord
        {
            public int LapNumber;
            public int OnsetIndex;
            public int PointIndex;
            public ReferenceRecord Base;
            public BrakeGrade Grade;
            public double ErrorM;
            public double TargetS;
            public double OnsetS;
            public int CornerId;
            public int Session;
        }
    }
}
