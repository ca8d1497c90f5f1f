/*
 * Runs one practice exercise at a time, chosen by its owner for a single technique family and
 * track unit, and gathers evidence for it. OnFrame decides on each frame whether a goal change is
 * safe and whether live telemetry is usable, and pauses it raises are posted to the worker.
 * Lasting state lives in PracticeExercise and is copied into the volatile _status by Publish.
 * OnLapCompleted measures full laps and also scores every unit and family to refresh a
 * recommendation, while OnAttemptCompleted measures partial segments against a retained base
 * segment. Both feed passes to the exercise and attach per-pass evidence, which FreezeReview turns
 * into a review once a five-plus-five run completes. OnSessionReset raises a generation counter so
 * that data from an older session is rejected until the worker has caught up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// Durable, owner-started exercises. The live thread consumes immutable snapshots and evidence.
    /// </summary>
    public sealed class PracticeAnalyzer : CoachAnalyzer
    {
        /// <summary>
        /// Set in OnAttached; Publish tolerates null, but most other members dereference this or
        /// _exercise, so OnAttached must run before them.
        /// </summary>
        private CoachServices _services;
        /// <summary>
        /// Holds the durable exercise state; every state change here goes through it and then
        /// reaches _status through Publish.
        /// </summary>
        private PracticeExercise _exercise;
        private volatile bool _usable;
        private int _generation = 1; // copied onto feedback created in this telemetry session

        /// <summary>
        /// Generation the worker has caught up to; OnSessionReset sets it to the new _generation
        /// only after its posted pause has run, and until then OnFrame treats data as unusable
        /// because the two differ.
        /// </summary>
        private int _workerGeneration = 1;
        /// <summary>
        /// A 0 or 1 flag, exchanged atomically so OnFrame queues at most one pause on the worker;
        /// the posted action resets it in a finally block.
        /// </summary>
        private int _pauseRequested;
        /// <summary>
        /// Id of the exercise whose start announcement was already enqueued; Choose clears it so a
        /// new goal is announced once.
        /// </summary>
        private string _announced = "";
        /// <summary>
        /// Latest snapshot from _exercise, replaced whole by Publish and read without locks by the
        /// frame path.
        /// </summary>
        private volatile PracticeStatus _status = new PracticeStatus();
        /// <summary>
        /// Corner ids of the target unit; AdviceExclusion lets matching-topic advice through only
        /// for these, so an empty array holds all of it back.
        /// </summary>
        private volatile int[] _focusCorners = Array.Empty<int>();
        /// <summary>
        /// Base segment for partial attempts: restored in OnAttached from the saved attempt or
        /// taken from the first valid segment in OnAttemptCompleted, and set to null by Choose.
        /// </summary>
        private LapRecord _segmentBase;
        /// <summary>
        /// Context of the last measured pass, handed to PracticeExercise.Start when data is usable.
        /// </summary>
        private volatile string _liveContext = "";
        private readonly PracticeRecommendations _recommendations = new PracticeRecommendations();
        private volatile PracticeRecommendation _recommendation = new PracticeRecommendation();
        /// <summary>
        /// Written every frame: true when nearly stopped, or on a straight with NextBrakeInS above
        /// 10.
        /// </summary>
        private volatile bool _goalChangeSafe;
        /// <summary>
        /// Identity of the loaded reference lap, built in OnFrame; empty without a reference, which
        /// blocks AcceptRecommendation and every non-segment context.
        /// </summary>
        private volatile string _liveReferencePrefix = "";
        /// <summary>
        /// Corner ids of the recommended unit, copied into _focusCorners when the recommendation is
        /// accepted.
        /// </summary>
        private volatile int[] _recommendedCorners = Array.Empty<int>();
        public override string Name => "Focused practice";
        public override int Order => 900;
        public PracticeStatus Status => _status;
        /// <summary>
        /// Hands out a new object whose Baseline array is freshly built through
        /// EvidenceSnapshots.Copy, so callers never hold the instance that OnLapCompleted replaces.
        /// </summary>
        public PracticeRecommendation Recommendation { get { var r = _recommendation; return new PracticeRecommendation { Family = r.Family, UnitId = r.UnitId, Context = r.Context, Reason = r.Reason, Score = r.Score, Baseline = r.Baseline.Select(EvidenceSnapshots.Copy).ToArray() }; } }
        /// <summary>
        /// Accepts only when a goal change is safe, no exercise is active, exactly five baseline
        /// passes are carried and the context begins with the live reference prefix, so the
        /// baseline belongs to the reference now loaded; otherwise it returns silently.
        /// </summary>
        public void AcceptRecommendation()
        {
            var r = _recommendation;
            if (!_goalChangeSafe || _status.State == PracticeState.Active || r.Baseline.Length != 5 || _liveReferencePrefix.Length == 0 || !r.Context.StartsWith(_liveReferencePrefix, StringComparison.Ordinal)) return;
            // Choose clears _liveContext and _focusCorners, so both are set again only after the
            // baseline passes are observed; setting them first would be wiped.
            Choose(r.Family, r.UnitId);
            foreach (var p in r.Baseline) _exercise.Observe(p);
            _liveContext = r.Context;
            _focusCorners = _recommendedCorners;
            Publish();
        }

        // Advisory only: immediate corrections and unrelated background priorities are never delayed.
        public string AdviceExclusion(FeedbackMessage message)
        {
            var s = _status;
            if (s.State != PracticeState.Active || !_usable || !message.Coaching || message.Priority == FeedbackPriority.Info || message.IsKeyCorrection || message.Topic == FeedbackTopic.System || message.Topic == FeedbackTopic.Setup || message.Topic == FeedbackTopic.Reference) return "";
            var wanted = s.Family == PracticeFamily.CornerEntrySpeedVariability ? FeedbackTopic.CornerEntry : s.Family == PracticeFamily.BrakeReleaseSmoothness ? FeedbackTopic.BrakeTechnique : FeedbackTopic.Throttle;
            if (message.Topic != wanted) return "another technique during the accepted exercise";
            foreach (int c in _focusCorners) if (message.CornerId == c) return "";
            return "another unit during the accepted exercise";
        }

        /// <summary>
        /// Rebuilds the exercise from the store; a saved context holding a "segment" token followed
        /// by an attempt id restores the segment base, so a resumed partial exercise keeps
        /// comparing against the same segment.
        /// </summary>
        public override void OnAttached(CoachServices services)
        {
            _services = services;
            _exercise = new PracticeExercise(services.Store);
            var parts = _exercise.Snapshot.Context.Split('|');
            int i = Array.IndexOf(parts, "segment");
            // Only an id of exactly 32 hex digits is accepted before it is used to build the
            // attempt file name.
            if (i >= 0 && i + 1 < parts.Length && parts[i + 1].Length == 32 && parts[i + 1].All(Uri.IsHexDigit))
                _segmentBase = PartialPracticeMeasures.FromSaved(PartialAttemptFile.Load(services.Store, "attempts/" + parts[i + 1] + ".gtbat"));
            Publish();
        }

        /// <summary>
        /// Refuses while an exercise runs or the car is not in a safe place, pausing with
        /// instructions instead, which also halts a running exercise. On success it clears every
        /// per-goal field so nothing carries over from the previous goal.
        /// </summary>
        public void Choose(PracticeFamily family, int unit)
        {
            if (_status.State == PracticeState.Active || !_goalChangeSafe)
            {
                _exercise.Pause("Pause the current exercise and choose a goal while stationary or clear of the next braking approach"); Publish(); return;
            }
            _exercise.Choose(family, unit); _announced = ""; _segmentBase = null; _liveContext = ""; _focusCorners = Array.Empty<int>(); Publish();
        }
        /// <summary>
        /// Publish runs on both branches; the live context is passed only while data is usable,
        /// otherwise the exercise starts with an empty one.
        /// </summary>
        public void Start()
        {
            if (!_goalChangeSafe) _exercise.Pause("Start or resume while stationary or clear of the next braking approach");
            else _exercise.Start(_usable ? _liveContext : ""); Publish();
        }
        public void Pause() { _exercise.Pause("Paused by driver"); Publish(); }
        public void Cancel() { _exercise.Cancel(); Publish(); }
        public override void OnSessionReset()
        {
            // Raising _generation first leaves _workerGeneration behind it, so OnFrame keeps
            // _usable false until the posted action runs.
            int next = Interlocked.Increment(ref _generation);
            _usable = false;
            _liveContext = "";
            _services.Worker.Post(() =>
            {
                // Synchronize the live snapshot before relaxing the worker epoch, so a thread
                // cannot accept the new session generation with the old lap's metric context.
                _liveContext = "";
                _exercise.Pause("Session reset; verify the context and resume explicitly");
                Publish();
                Volatile.Write(ref _workerGeneration, next);
            });
        }

        /// <summary>
        /// Recomputes the shared flags each frame from scratch, then narrows _usable by successive
        /// checks; once false, nothing turns it back on within the same frame.
        /// </summary>
        public override void OnFrame(FrameContext ctx)
        {
            _goalChangeSafe = ctx.Frame.SpeedMs < 1 || (ctx.Phase == CornerPhase.Straight && ctx.NextBrakeInS > 10);
            // The prefix is "gt7" then physics era, track, car key, reference kind, recording
            // ticks and lap time, each followed by "|"; a context starting with it was measured
            // against this exact reference lap.
            _liveReferencePrefix = ctx.Reference == null ? "" : string.Join("|", "gt7", ctx.Reference.PhysicsEra, ctx.Track.Value, ctx.Car.Key, ctx.Reference.Kind, ctx.Reference.RecordedUtc.Ticks, ctx.Reference.LapTimeMs) + "|";
            // Usable needs driving, an effective rate of at least 20 Hz, a found location and a
            // worker caught up with the current generation.
            _usable = ctx.Session == SessionState.Driving && ctx.EffectiveHz >= 20 && ctx.Location.Found && Volatile.Read(ref _workerGeneration) == Volatile.Read(ref _generation);
            // A running braking adaptation or pending setup advice makes data unusable, so two
            // experiments never share one context.
            if ((ctx.Board.Get<AdaptiveBrakingStatus>()?.Adapting ?? false) || !string.IsNullOrEmpty(ctx.Board.Get<SetupStatus>()?.PendingAdviceId)) _usable = false;
            // Family-specific protocol states gate measurements. A family that consumes brake or
            // throttle cannot run on a partial or non-finite sample.
            if (double.IsNaN(ctx.Frame.BrakePct) || double.IsInfinity(ctx.Frame.BrakePct) ||
                (_status.Family == PracticeFamily.BrakeReleaseSmoothness && !ctx.DerivativesAllowed) ||
                (_status.Family == PracticeFamily.ThrottlePickupConsistency && ((ctx.LiveChannels & (TelemetryChannels.Throttle | TelemetryChannels.ThrottleInput)) == 0 || double.IsNaN(ctx.Frame.ThrottlePct) || double.IsInfinity(ctx.Frame.ThrottlePct)))) _usable = false;
            // Checks the active context against what is being driven now: track at index 2, car at
            // index 3 as key or numeric car code, then reference, assists, session and physics
            // era.
            if (_usable && _status.Context.Length > 0)
            {
                string[] parts = _status.Context.Split('|');
                if (parts.Length <= 3 || parts[2] != ctx.Track.Value || (parts[3] != ctx.Car.Key && parts[3] != ctx.Frame.CarCode.ToString(CultureInfo.InvariantCulture))) _usable = false;
                // Reference identity is the lap record, not merely the rounded displayed time.
                // A new personal best must not silently relabel an already-running pass.
                if (Array.IndexOf(parts, "segment") < 0 && (_liveReferencePrefix.Length == 0 || !_status.Context.StartsWith(_liveReferencePrefix, StringComparison.Ordinal))) _usable = false;
                // Segment contexts keep the assist fields from index 7 and full-lap contexts from
                // index 9, so a full-lap context needs at least 13 fields, with ABS at 9, ASM at
                // 10, countersteer at 11 and the adaptive tag at 12.
                int baseIndex = Array.IndexOf(parts, "segment") >= 0 ? 7 : 9;
                // A "session:" token from another generation, such as "session:2" after a reset to
                // generation 3, also makes the context unusable.
                if (parts.Length <= baseIndex + 3 || parts[baseIndex] != ctx.Settings.AssistAbs.ToString() || parts[baseIndex + 1] != ctx.Settings.AssistAsm.ToString() || parts[baseIndex + 2] != ctx.Settings.AssistCountersteer.ToString() || parts[baseIndex + 3] != ctx.Settings.AdaptiveContextTag || parts.Any(x => x.StartsWith("session:", StringComparison.Ordinal) && x != "session:" + Volatile.Read(ref _generation)) || (!string.IsNullOrEmpty(ctx.Settings.PhysicsEraOverride) && parts[1] != ctx.Settings.PhysicsEraOverride)) _usable = false;
            }
            // The exchange keeps a single pause queued while data stays unusable, and the worker
            // rechecks the state because it may change before the action runs.
            if (!_usable && _status.State == PracticeState.Active && Interlocked.Exchange(ref _pauseRequested, 1) == 0)
                // Schedule the state change on the worker rather than raising the read-only
                // status property from a telemetry callback.
                _services.Worker.Post(() => { try { if (_exercise.Snapshot.State == PracticeState.Active) { _exercise.Pause("Required fresh aligned driving telemetry lost"); Publish(); } } finally { Interlocked.Exchange(ref _pauseRequested, 0); } });
            // Announces each exercise id once, when active and usable; its System topic means
            // AdviceExclusion never holds it back.
            if (_usable && _status.State == PracticeState.Active && _announced != _status.Id)
            {
                _announced = _status.Id;
                var msg = _status.Family == PracticeFamily.CornerEntrySpeedVariability ? "keep the brake onset consistent" : _status.Family == PracticeFamily.BrakeReleaseSmoothness ? "release the brake smoothly" : "keep throttle pickup consistent";
                ctx.Feedback.Enqueue(new FeedbackMessage("practice:" + _status.Id, FeedbackTopic.System, FeedbackPriority.Advice, false, _status.UnitId, ctx.LapNumber, "For five eligible passes at Turn " + _status.UnitId + ", " + msg + ".", "Practice: " + msg, ctx.WallTimeMs, ctx.Settings.MessageMaxAgeMs, FeedbackWindow.DrivingGap, Earcon.None, true, _generation, ""));
            }
        }

        /// <summary>
        /// The epoch is read once here and compared again before observing, so a reset during
        /// measurement discards the pass; laps with a zero SessionGeneration pass the first check.
        /// </summary>
        public override void OnLapCompleted(LapContext ctx)
        {
            int epoch = _workerGeneration;
            if (ctx.Lap.SessionGeneration > 0 && ctx.Lap.SessionGeneration != epoch) return;
            var set = ctx.Results?.Get<CornerMetricsSet>(); var status = _exercise.Snapshot;
            var pass = new PracticePass { SourceId = EvidenceSnapshots.SourceId(ctx.Lap), RecordedUtc = ctx.Lap.RecordedUtc };
            var reference = ctx.Reference; var units = set == null ? Array.Empty<CornerUnit>() : CornerUnits.Build(set.Map);
            if (set != null && ctx.Reference != null && ctx.ReferenceAligned != null)
            {
                // Measures every unit for every family, whatever goal is selected, with the unit's
                // summed SegmentDeltaS as its length, so recommendations refresh even when no
                // exercise runs.
                foreach (var u in units) foreach (PracticeFamily f in Enum.GetValues(typeof(PracticeFamily)))
                { var p = FullPracticeMeasures.Measure(ctx, f, u, set, epoch); double longLength = u.CornerIndices.Sum(i => set.Lap[i].SegmentDeltaS); _recommendations.Observe(f, u.Id, p, longLength); }
                // Best is keyed by the reference identity and keeps candidates whose assists and
                // adaptive tag match the settings and whose index 13 is "session:" plus the epoch
                // without a tag, or "declared" with one.
                _recommendation = _recommendations.Best(ctx.Lap.GameContext + "|" + ctx.Lap.PhysicsEra + "|" + ctx.Reference.Track.Value + "|" + ctx.Reference.Car.Key + "|" + ctx.Reference.Kind + "|" + ctx.Reference.RecordedUtc.Ticks + "|" + ctx.Reference.LapTimeMs + "|", c => { var q = c.Split('|'); return q.Length > 13 && q[9] == ctx.Settings.AssistAbs.ToString() && q[10] == ctx.Settings.AssistAsm.ToString() && q[11] == ctx.Settings.AssistCountersteer.ToString() && q[12] == ctx.Settings.AdaptiveContextTag && q[13] == (string.IsNullOrEmpty(ctx.Settings.AdaptiveContextTag) ? "session:" + epoch : "declared"); });
                _recommendedCorners = units.FirstOrDefault(x => x.Id == _recommendation.UnitId)?.CornerIds ?? Array.Empty<int>();
            }
            int unitPosition = Array.FindIndex(units, x => x.Id == status.UnitId);
            // Comes after the recommendation update, so a finished or cancelled exercise still
            // refreshes recommendations but records no pass.
            if (status.State == PracticeState.Completed || status.State == PracticeState.Cancelled) return;
            // Without a reference, a known track, a valid car code, a mapped target unit or both
            // alignments, the pass is still observed, carrying only its id, time and this
            // exclusion.
            if (reference == null || reference.Track.IsUnknown || reference.Car.CarCode < 0 || unitPosition < 0 || ctx.Aligned == null || ctx.ReferenceAligned == null) pass.Exclusion = "A known compatible reference and mapped target unit are required";
            else
            {
                pass = FullPracticeMeasures.Measure(ctx, status.Family, units[unitPosition], set, epoch); _focusCorners = units[unitPosition].CornerIds; _liveContext = pass.Context;
                // An adaptation or setup experiment already owning the context both excludes the
                // pass and pauses the exercise.
                if (pass.Exclusion.Length == 0 && ((ctx.Board.Get<AdaptiveBrakingStatus>()?.Adapting ?? false) || !string.IsNullOrEmpty(ctx.Board.Get<SetupStatus>()?.PendingAdviceId)))
                { pass.Exclusion = "An adaptation or setup experiment already owns this context"; _exercise.Pause(pass.Exclusion); }
            }
            if (epoch != _workerGeneration || !_exercise.Observe(pass)) return;
            Publish();
            if (_status.Id.Length > 0)
            {
                // The group starts from the state seen before Observe and is then replaced by the
                // pass the exercise stored under this source id, so evidence follows the pass as
                // it was recorded.
                var sample = new EvidenceSample { SourceLapId = pass.SourceId, RecordedUtc = pass.RecordedUtc, LapNumber = ctx.Lap.LapNumber, Eligible = pass.Exclusion.Length == 0, Exclusion = pass.Exclusion, Group = status.State == PracticeState.CollectingBaseline ? "baseline" : "exercise" };
                var accepted = _status.Passes.LastOrDefault(p => p.SourceId == pass.SourceId);
                if (accepted != null) { sample.Eligible = accepted.Exclusion.Length == 0; sample.Exclusion = accepted.Exclusion; sample.Group = accepted.Baseline ? "baseline" : "exercise"; }
                // The technique error unit is "1-R2" for brake-release smoothness and "m" for the
                // other families.
                EvidenceSnapshots.Add(sample.Observations, "selected technique error", pass.Metric, status.Family == PracticeFamily.BrakeReleaseSmoothness ? "1-R2" : "m");
                EvidenceSnapshots.Add(sample.Observations, "whole-unit time", pass.TimeS, "s");
                EvidenceSnapshots.Add(sample.Observations, "exit speed", pass.ExitSpeedMs, "m/s");
                // Eligible passes are published as Supported with Low confidence; excluded ones
                // are Withheld, with no confidence and the exclusion as the reason.
                ctx.Results.Set(new PracticeLapEvidence { Evidence = new CoachingEvidence { EvidenceId = "practice/" + _status.Id + "/" + pass.SourceId, SourceLapId = pass.SourceId, ContextId = pass.Context, RecordedUtc = pass.RecordedUtc, Producer = EvidenceProducer.Practice, Kind = EvidenceKind.Decision, Support = sample.Eligible ? EvidenceSupport.Supported : EvidenceSupport.Withheld, WithheldReason = sample.Exclusion, Confidence = sample.Eligible ? EvidenceConfidence.Low : EvidenceConfidence.None, Interpretation = _status.TechniqueOutcome + "; " + _status.PerformanceOutcome, SuggestedAction = _status.Reason, Samples = new List<EvidenceSample> { sample } } });
                FreezeReview(ctx);
            }
        }

        /// <summary>
        /// Handles partial attempts only while an exercise is set up and unfinished; the first
        /// valid segment on a known track becomes the fixed base and is itself recorded as an
        /// excluded pass, and later attempts are measured against it.
        /// </summary>
        public override void OnAttemptCompleted(LapContext ctx)
        {
            int epoch = _workerGeneration;
            if (_status.State == PracticeState.Idle || _status.State == PracticeState.Completed || _status.State == PracticeState.Cancelled || (ctx.Lap.SessionGeneration > 0 && ctx.Lap.SessionGeneration != epoch)) return;
            // Resume baselines are comparable only from the first valid protocol segment.
            if (_segmentBase == null && !ctx.Lap.Track.IsUnknown && PartialAttemptReferences.Validate(ctx.Lap, false) != null)
            {
                _segmentBase = ctx.Lap; _exercise.Observe(new PracticePass { SourceId = EvidenceSnapshots.SourceId(ctx.Lap), RecordedUtc = ctx.Lap.RecordedUtc, Exclusion = "First valid known segment retained as the fixed reference; repeat it for five comparable baseline passes" }); Publish();
                return;
            }
            PracticePass pass = PartialPracticeMeasures.Measure(ctx.Lap, _segmentBase, _status.Family, _status.UnitId, ctx.Settings);
            if (pass.Exclusion.Length == 0)
            {
                _liveContext = pass.Context; _focusCorners = new[] { _status.UnitId };
                // Without an adaptive tag the context gains "|session:" and the lap generation,
                // which OnFrame compares with the current generation.
                if (string.IsNullOrEmpty(ctx.Settings.AdaptiveContextTag)) pass.Context += "|session:" + ctx.Lap.SessionGeneration;
                _liveContext = pass.Context;
                if ((ctx.Board.Get<AdaptiveBrakingStatus>()?.Adapting ?? false) || !string.IsNullOrEmpty(ctx.Board.Get<SetupStatus>()?.PendingAdviceId))
                { pass.Exclusion = "An adaptation or setup experiment already owns this context"; _exercise.Pause(pass.Exclusion); }
            }
            // Stale completions from a prior reset remain ignored.
            if (epoch != _workerGeneration || !_exercise.Observe(pass)) return;
            Publish();
            // The group defaults to "exercise" here, unlike full laps, until the stored pass says
            // otherwise.
            var psample = new EvidenceSample { SourceLapId = pass.SourceId, RecordedUtc = pass.RecordedUtc, LapNumber = ctx.Lap.LapNumber, PartialAttempt = true, Eligible = pass.Exclusion.Length == 0, Exclusion = pass.Exclusion, Group = "exercise" };
            var accepted = _status.Passes.LastOrDefault(p => p.SourceId == pass.SourceId);
            if (accepted != null) { psample.Eligible = accepted.Exclusion.Length == 0; psample.Exclusion = accepted.Exclusion; psample.Group = accepted.Baseline ? "baseline" : "exercise"; }
            EvidenceSnapshots.Add(psample.Observations, "selected technique error", pass.Metric, _status.Family == PracticeFamily.BrakeReleaseSmoothness ? "1-R2" : "m");
            EvidenceSnapshots.Add(psample.Observations, "whole observed segment time", pass.TimeS, "s");
            EvidenceSnapshots.Add(psample.Observations, "segment exit speed", pass.ExitSpeedMs, "m/s");
            ctx.Results.Set(new PracticeLapEvidence { Evidence = new CoachingEvidence { EvidenceId = "practice/" + _status.Id + "/" + pass.SourceId, SourceLapId = pass.SourceId, ContextId = pass.Context, RecordedUtc = pass.RecordedUtc, Producer = EvidenceProducer.Practice, Kind = EvidenceKind.Decision, Support = psample.Eligible ? EvidenceSupport.Supported : EvidenceSupport.Withheld, WithheldReason = psample.Exclusion, Confidence = psample.Eligible ? EvidenceConfidence.Low : EvidenceConfidence.None, Interpretation = _status.TechniqueOutcome + "; " + _status.PerformanceOutcome, SuggestedAction = _status.Reason, Samples = new List<EvidenceSample> { psample } } });
            FreezeReview(ctx);
        }

        /// <summary>
        /// Stamps the evidence just placed in the results with unit, topic and context. Only a
        /// Completed status with exactly five eligible baseline and five eligible exercise passes
        /// turns it into the review, whose samples replace the single-pass sample with one per
        /// stored pass, excluded ones included.
        /// </summary>
        private void FreezeReview(LapContext ctx)
        {
            var status = _status;
            var ev = ctx.Results.Get<PracticeLapEvidence>()?.Evidence;
            if (ev == null) return;
            ev.UnitId = status.UnitId;
            ev.UnitLabel = "Unit " + status.UnitId;
            ev.Topic = status.Family.ToString();
            ev.ReferenceId = status.Context;
            ev.ContextId = status.Context;
            if (status.State != PracticeState.Completed) return;
            var baseline = status.Passes.Where(p => p.Baseline && p.Exclusion.Length == 0).ToArray();
            var subsequent = status.Passes.Where(p => !p.Baseline && p.Exclusion.Length == 0).ToArray();
            if (baseline.Length != 5 || subsequent.Length != 5) return;
            ev.EvidenceId = "practice/" + status.Id + "/review";
            ev.Interpretation = status.TechniqueOutcome + "; " + status.PerformanceOutcome + "; " + status.ExitSpeedOutcome;
            ev.Samples = status.Passes.Select(p => {
                var sample = new EvidenceSample { SourceLapId = p.SourceId, RecordedUtc = p.RecordedUtc, DecisionInputsVersion = 1,
                    PartialAttempt = status.Context.Contains("|segment|"), Eligible = p.Exclusion.Length == 0, Exclusion = p.Exclusion };
                sample.Group = p.Exclusion.Length > 0 ? "excluded" : p.Baseline ? "baseline" : "exercise";
                EvidenceSnapshots.Add(sample.Observations, "selected technique error", p.Metric, "personal metric");
                EvidenceSnapshots.Add(sample.Observations, "whole-unit time", p.TimeS, "s");
                EvidenceSnapshots.Add(sample.Observations, "entry speed", p.EntrySpeedMs, "m/s");
                EvidenceSnapshots.Add(sample.Observations, "exit speed", p.ExitSpeedMs, "m/s");
                return sample;
            }).ToList();
            // The eligible count can be fixed at 10 because the check above demands five plus
            // five.
            ev.EligibleCount = 10; ev.ExcludedCount = status.Passes.Count(p => p.Exclusion.Length > 0); ev.WindowComplete = true;
            ev.Support = EvidenceSupport.Supported; ev.Confidence = EvidenceConfidence.Low;
            ev.Rules.Add(new EvidenceRule("practice-five-plus-five", EvidenceConfidence.Low, "Fixed personal baseline and five comparable exercise passes; completion is not mastery"));
            EvidenceSnapshots.Add(ev.DecisionParameters, "target error", status.Target, "personal metric");
            EvidenceSnapshots.Add(ev.DecisionParameters, "entry-speed tolerance", 0.05, "fraction (minimum 1 m/s)");
            // The floors stop the threshold collapsing: none for technique, 0.02 s for time and
            // 0.5 m/s for exit speed.
            AddComparison(ev, "technique", baseline.Select(p => p.Metric), subsequent.Select(p => p.Metric), 0);
            AddComparison(ev, "whole-unit time", baseline.Select(p => p.TimeS), subsequent.Select(p => p.TimeS), .02);
            AddComparison(ev, "exit speed", baseline.Select(p => p.ExitSpeedMs), subsequent.Select(p => p.ExitSpeedMs), .5);
        }
        /// <summary>
        /// Takes the element at index Length/2 of the sorted values as the median, the upper middle
        /// for even counts, and the same index of the sorted absolute deviations as the MAD. For
        /// baseline times 80.0, 80.1, 80.2, 80.4 and 81.0 the median is 80.2, deviations sort to 0,
        /// 0.1, 0.2, 0.2, 0.8, the MAD is 0.2 and the threshold is max(0.02, 0.4) = 0.4. Inputs
        /// must be non-empty; FreezeReview passes five each.
        /// </summary>
        private static void AddComparison(CoachingEvidence evidence, string name, IEnumerable<double> before, IEnumerable<double> after, double floor)
        {
            double[] b = before.OrderBy(x => x).ToArray(), a = after.OrderBy(x => x).ToArray();
            double median = b[b.Length / 2];
            double mad = b.Select(x => Math.Abs(x - median)).OrderBy(x => x).ElementAt(b.Length / 2);
            EvidenceSnapshots.Add(evidence.DecisionStatistics, name + " baseline median", median, "personal metric");
            EvidenceSnapshots.Add(evidence.DecisionStatistics, name + " exercise median", a[a.Length / 2], "personal metric");
            EvidenceSnapshots.Add(evidence.DecisionParameters, name + " variability threshold", Math.Max(floor, 2 * mad), "personal metric");
        }
        /// <summary>
        /// The snapshot is stored before publishing, so the board and _status receive the same
        /// object.
        /// </summary>
        private void Publish() { _status = _exercise.Snapshot; _services?.Board?.Publish(_status); }
    }

    /// <summary>
    /// One measured or rejected attempt at the unit; numbers start as NaN so an unmeasured pass
    /// holds no false zeros, an empty Exclusion means eligible, and Baseline divides baseline from
    /// exercise passes in FreezeReview.
    /// </summary>
    public sealed class PracticePass
    {
        public string SourceId { get; set; } = ""; public DateTime RecordedUtc { get; set; }
        public bool Baseline { get; set; } public string Context { get; set; } = ""; public string Exclusion { get; set; } = "";
        public double Metric { get; set; } = double.NaN; public double TimeS { get; set; } = double.NaN; public double ExitSpeedMs { get; set; } = double.NaN; public double EntrySpeedMs { get; set; } = double.NaN;
    }

    /// <summary>
    /// Snapshot published by PracticeAnalyzer; while Id is empty no per-pass evidence is produced,
    /// and each outcome starts as "Insufficient evidence".
    /// </summary>
    public sealed class PracticeStatus
    {
        public PracticeFamily Family { get; set; } public int UnitId { get; set; } = 1; public PracticeState State { get; set; } public string Context { get; set; } = "";
        public List<PracticePass> Passes { get; set; } = new List<PracticePass>();
        public int BaselineEligible { get; set; } public int Eligible { get; set; } public int Excluded { get; set; } public string Reason { get; set; } = "Choose one supported goal and unit";
        public string Id { get; set; } = ""; public double Target { get; set; } = double.NaN;
        public string TechniqueOutcome { get; set; } = "Insufficient evidence"; public string PerformanceOutcome { get; set; } = "Insufficient evidence"; public string ExitSpeedOutcome { get; set; } = "Insufficient evidence";
    }
}
