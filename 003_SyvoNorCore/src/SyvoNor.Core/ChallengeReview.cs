/*
 * Lets the driver pick one retained short segment or demonstration as the comparison, saves that
 * choice, and compares each later attempt against it. OnAttached restores the saved choice from
 * challenge/selection.bin. SelectReference validates and writes a new choice. OnAttemptCompleted
 * runs ChallengeComparison.Compare, publishes the resulting ChallengeReview to the board, attaches
 * coaching evidence and keeps up to 50 timestamped debrief text files. A generation counter shared
 * by OnSessionReset and OnAttemptCompleted keeps a result computed for an earlier session from
 * being published after a reset. Choices holds at most 20 recent reference candidates, newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace SyvoNor.Core
{
    public sealed class ChallengeAttemptEvidence
    {
        public CoachingEvidence Evidence { get; set; }
    }

    public sealed class ChallengeReferenceChoice
    {
        public string SourceId { get; internal set; }
        public string Label { get; internal set; }
    }

    /// <summary>
    /// Selects a short point-to-point reference segment and compares later attempts
    /// against it without requiring a five-pass baseline.
    /// </summary>
    public sealed class ChallengeAnalyzer : CoachAnalyzer
    {
        CoachServices _services;
        volatile LapRecord _reference;
        ChallengeDemonstration _demonstration;
        /// <summary>
        /// Incremented on every session reset; a result is published only if this still equals the
        /// generation read when the attempt began processing.
        /// </summary>
        int _generation = 1;
        /// <summary>
        /// Worker-side copy of the generation; attempts tagged with a different nonzero
        /// SessionGeneration are dropped against it.
        /// </summary>
        int _workerGeneration = 1;
        /// <summary>
        /// Guards publication so a reset cannot slip in between the generation check and Publish.
        /// </summary>
        readonly object _publication = new object();
        volatile string _lastAttemptId = "";
        ChallengeGoal _goal = new ChallengeGoal();
        volatile ChallengeReview _review = new ChallengeReview();
        /// <summary>
        /// Replaced as a whole array and never edited in place, so readers of Choices always see a
        /// complete list.
        /// </summary>
        volatile ChallengeReferenceChoice[] _choices = new ChallengeReferenceChoice[0];
        public LapRecord CaptureBounds { get { return _reference; } }

        public override string Name { get { return "Challenge debrief"; } }
        public override int Order { get { return 910; } }
        public ChallengeReview Review { get { return _review; } }
        public string LastAttemptId { get { return _lastAttemptId; } }
        public ChallengeReferenceChoice[] Choices { get { return _choices; } }
        /// <summary>
        /// Returns a copy so callers cannot alter the goal used by later comparisons.
        /// </summary>
        public ChallengeGoal SelectedGoal { get { var g = _goal; return new ChallengeGoal { Name = g.Name, TargetSeconds = g.TargetSeconds, EndpointsConfirmed = g.EndpointsConfirmed }; } }

        public override void OnAttached(CoachServices services)
        {
            _services = services;
            try {
                RefreshDemonstrations();
                // Saved layout: Int32 version 1, length-prefixed source id, length-prefixed goal
                // name, bool endpoints flag, double target where 0 means no target, and nothing
                // after that.
                if (services.Store.Exists("challenge/selection.bin")) {
                    // Files over 4096 bytes are refused before reading, which bounds the strings
                    // read below.
                    if (services.Store.SizeOf("challenge/selection.bin") > 4096) throw new InvalidDataException("Oversized challenge selection");
                    using (var r = new BinaryReader(services.Store.OpenRead("challenge/selection.bin"), System.Text.Encoding.UTF8)) {
                        if (r.ReadInt32() != 1) throw new InvalidDataException("Unsupported challenge selection");
                        var id = r.ReadString();
                        var goal = new ChallengeGoal { Name = r.ReadString(), EndpointsConfirmed = r.ReadBoolean() };
                        double target = r.ReadDouble();
                        // A stored 0 means no target; a valid goal can never carry 0 because
                        // ValidGoal requires a target above 0.
                        if (target > 0) goal.TargetSeconds = target;
                        // Trailing bytes, or a name or target that ValidGoal refuses, make the
                        // whole file invalid.
                        if (r.BaseStream.ReadByte() != -1 || !ValidGoal(goal)) throw new InvalidDataException("Invalid challenge selection");
                        _reference = Load(id);
                        _goal = goal;
                        _demonstration = ChallengeDemonstrationFile.IsId(id) ? ChallengeDemonstrationFile.Load(services.Store, id) : null;
                        // A demonstration whose recorded challenge name differs from the saved
                        // goal name is not used as the reference.
                        if (_demonstration != null && goal.Name != _demonstration.ChallengeName)
                            _reference = null;
                    }
                    // Puts the restored reference at the front of Choices.
                    if (_reference != null) Remember(_reference);
                    Publish(new ChallengeReview { Summary = _reference == null
                        ? "Selected segment unavailable; select another retained attempt"
                        : "Selected " + ReferenceSource + " " + _reference.AttemptId + ". Drive the same challenge for a comparison." });
                }
            }
            catch (Exception e) { services.Log.Warn("Challenge selection unavailable: " + e.Message); }
        }

        /// <summary>
        /// Validates the goal and the source, saves the selection, and only after a successful save
        /// switches the in-memory reference, goal and demonstration; on any failure the previous
        /// selection stays active and a review explains why.
        /// </summary>
        public bool SelectReference(string sourceId, ChallengeGoal goal)
        {
            if (!ValidGoal(goal)) {
                Publish(new ChallengeReview { Summary = "Use a challenge name up to 120 characters and a positive finite target up to 3600 seconds" });
                return false;
            }
            var lap = Load(sourceId);
            var demo = ChallengeDemonstrationFile.IsId(sourceId) ? ChallengeDemonstrationFile.Load(_services.Store, sourceId) : null;
            // The lap must pass PartialAttemptReferences.Validate, and a demonstration must carry
            // the same challenge name as the goal.
            if (lap == null || PartialAttemptReferences.Validate(lap, demo != null) == null || (demo != null && goal.Name != demo.ChallengeName)) {
                Publish(new ChallengeReview { Summary = "Drive a clean uninterrupted segment first, then select it as the comparison" });
                return false;
            }
            // A null name becomes empty because BinaryWriter.Write(string) throws on null.
            var selected = new ChallengeGoal { Name = goal.Name ?? "", TargetSeconds = goal.TargetSeconds, EndpointsConfirmed = goal.EndpointsConfirmed };
            try
            {
                _services.Store.WriteAtomic("challenge/selection.bin", delegate(Stream output) {
                    // leaveOpen is true, so disposing the writer flushes it without closing the
                    // stream that WriteAtomic owns.
                    using (var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, true)) {
                        writer.Write(1);
                        writer.Write(sourceId);
                        writer.Write(selected.Name);
                        writer.Write(selected.EndpointsConfirmed);
                        // No target is stored as 0: a null TargetSeconds writes 0.0, and
                        // OnAttached reads that back as no target.
                        writer.Write(selected.TargetSeconds.GetValueOrDefault());
                    }
                });
            }
            catch (Exception error)
            {
                Publish(new ChallengeReview { Exclusion = "Selection could not be saved", Summary = "Selection could not be saved: " + error.Message });
                return false;
            }
            _reference = lap;
            _goal = selected;
            _demonstration = demo;
            Remember(lap);
            Publish(new ChallengeReview { Summary = "Selected " + ReferenceSource + " " + sourceId + ". Drive the same challenge for a comparison." });
            return true;
        }

        /// <summary>
        /// Starts a new generation and clears the last attempt under the lock, then updates the
        /// worker's copy, directly when there is no worker or by posting to it otherwise. Example:
        /// after a reset from 1 to 2, an attempt still being processed with generation 1 computes
        /// its review but does not publish it.
        /// </summary>
        public override void OnSessionReset()
        {
            int next;
            lock (_publication) {
                next = Interlocked.Increment(ref _generation);
                _lastAttemptId = "";
                Publish(new ChallengeReview { Summary = "Session reset. The selected comparison is retained; waiting for a new compatible attempt." });
            }
            if (_services.Worker == null) Volatile.Write(ref _workerGeneration, next);
            else _services.Worker.Post(delegate { Volatile.Write(ref _workerGeneration, next); });
        }

        /// <summary>
        /// Drops laps from other sessions and the reference lap itself, compares the rest,
        /// publishes the review if no reset happened meanwhile, then adds evidence and a debrief
        /// file for accepted attempts.
        /// </summary>
        public override void OnAttemptCompleted(LapContext ctx)
        {
            var generation = Volatile.Read(ref _workerGeneration);
            // A SessionGeneration of 0 means the lap carries no generation, so it is always
            // considered.
            if (ctx.Lap.SessionGeneration > 0 && ctx.Lap.SessionGeneration != generation) return;
            // Only attempts that qualify as references are offered as choices and recorded as the
            // last attempt; the others are still compared.
            bool scoped = PartialAttemptReferences.Validate(ctx.Lap, false) != null;
            if (_reference != null && ctx.Lap.AttemptId == _reference.AttemptId) return;
            // The comparison runs outside the lock; only the publication step is serialized with
            // resets.
            var review = ChallengeComparison.Compare(ctx.Lap, _reference, _goal, ctx.Settings, _demonstration);
            lock (_publication) {
            if (scoped) Remember(ctx.Lap);
            if (generation == Volatile.Read(ref _generation)) {
                if (scoped) _lastAttemptId = ctx.Lap.AttemptId;
                Publish(review);
            }
            }
            // Evidence needs a review with an empty Exclusion and a 32-digit hex attempt id; a
            // default ChallengeReview has a non-empty Exclusion.
            if (review.Exclusion.Length != 0 || !Id(ctx.Lap.AttemptId)) return;
            var sample = new EvidenceSample { SourceLapId = ctx.Lap.AttemptId, RecordedUtc = ctx.Lap.RecordedUtc, LapNumber = ctx.Lap.LapNumber, PartialAttempt = true, Eligible = true, Group = "challenge" };
            // Records the overall segment loss, then four signed observations per zone, each with
            // its unit.
            EvidenceSnapshots.Add(sample.Observations, "observed segment loss", review.TimeLossS, "s");
            foreach (var zone in review.Zones) {
                EvidenceSnapshots.Add(sample.Observations, "zone " + zone.Zone + " brake later", zone.BrakeLaterM, "m");
                EvidenceSnapshots.Add(sample.Observations, "zone " + zone.Zone + " section loss", zone.TimeLossS, "s");
                EvidenceSnapshots.Add(sample.Observations, "zone " + zone.Zone + " minimum speed difference", zone.MinimumSpeedDifferenceKmh, "km/h");
                EvidenceSnapshots.Add(sample.Observations, "zone " + zone.Zone + " exit speed difference", zone.ExitSpeedDifferenceKmh, "km/h");
            }
            var reporting = ctx.Results;
            // The evidence id pairs the attempt with the reference, so the same attempt compared
            // against another reference yields a different id; ContextId joins game context,
            // physics era, track, car and reference with "|".
            if (reporting != null) reporting.Set(new ChallengeAttemptEvidence { Evidence = new CoachingEvidence {
                EvidenceId = "challenge/" + ctx.Lap.AttemptId + "/" + _reference.AttemptId,
                SourceLapId = ctx.Lap.AttemptId,
                ReferenceId = _reference.AttemptId,
                ReferenceSource = ReferenceSource,
                ContextId = string.Join("|", ctx.Lap.GameContext, ctx.Lap.PhysicsEra, ctx.Lap.Track.Value, ctx.Lap.Trace.CarCode, _reference.AttemptId),
                RecordedUtc = ctx.Lap.RecordedUtc,
                Producer = EvidenceProducer.Practice,
                Kind = EvidenceKind.Decision,
                Support = EvidenceSupport.Supported,
                Confidence = EvidenceConfidence.Low,
                Interpretation = review.Summary,
                Samples = new List<EvidenceSample> { sample }
            } });
            try {
                // Ticks are padded to 19 digits, enough for DateTime.MaxValue, so ordinal name
                // order matches time order for the pruning below.
                var path = "challenge/reviews/" + ctx.Lap.RecordedUtc.Ticks.ToString("D19", CultureInfo.InvariantCulture) + "-" + ctx.Lap.AttemptId + ".txt";
                // An existing debrief for the same time and attempt is kept, not overwritten.
                if (!_services.Store.Exists(path)) _services.Store.WriteAtomic(path, delegate(Stream output) {
                    var y = System.Text.Encoding.UTF8.GetBytes(ctx.Lap.RecordedUtc.ToString("O") + "\nAttempt " + ctx.Lap.AttemptId + "\n" + review.Summary);
                    output.Write(y, 0, y.Length);
                });
                // Keeps the 50 newest debriefs: names sort newest first, and every file after the
                // 50th is deleted.
                foreach (var old in _services.Store.List("challenge/reviews", "*.txt").OrderByDescending(p => p, StringComparer.Ordinal).Skip(50))
                    _services.Store.Delete(old);
            } catch (Exception e) {
                _services.Log.Warn("Challenge debrief could not be saved: " + e.Message);
                // A save failure republishes the same review with a note, but only if no reset has
                // happened since.
                lock (_publication) if (generation == Volatile.Read(ref _generation)) Publish(new ChallengeReview {
                    Exclusion = review.Exclusion, TimeLossS = review.TimeLossS, TargetGapS = review.TargetGapS,
                    Zones = review.Zones, Summary = review.Summary + "\nThe local debrief file could not be saved; check System logs."
                });
            }
        }

        /// <summary>
        /// Describes the reference in summaries and evidence; a demonstration adds its name, its
        /// conditions and the limits of what was checked.
        /// </summary>
        string ReferenceSource { get {
            return _demonstration == null
                ? "personal segment"
                : "driver-confirmed demonstration; " + _demonstration.ChallengeName + "; " + _demonstration.Conditions
                    + "; challenge namespace selected by driver and checked against geometry; replay track identity and official gold unverified";
        } }
        /// <summary>
        /// Demonstration ids load through ChallengeDemonstrationFile; any other id must be 32 hex
        /// digits to become an attempts/&lt;id&gt;.gtbat path, otherwise the result is null.
        /// </summary>
        LapRecord Load(string sourceId)
        {
            if (ChallengeDemonstrationFile.IsId(sourceId))
                return ChallengeDemonstrationFile.Load(_services.Store, sourceId)?.Lap;
            return Id(sourceId) ? PartialPracticeMeasures.FromSaved(PartialAttemptFile.Load(_services.Store, "attempts/" + sourceId + ".gtbat")) : null;
        }

        /// <summary>
        /// Adds up to 20 demonstrations taken from the end of the store listing to Choices,
        /// skipping any that fail to load.
        /// </summary>
        public void RefreshDemonstrations()
        {
            foreach (var path in _services.Store.List("challenge/demonstrations", "*.gtbdemo").Reverse().Take(20)) {
                var demonstration = ChallengeDemonstrationFile.Load(_services.Store, Path.GetFileNameWithoutExtension(path));
                if (demonstration != null) Remember(demonstration.Lap);
            }
        }

        /// <summary>
        /// Builds a display label, moves the choice to the front, drops any older entry with the
        /// same id and caps the list at 20. Example: with 20 choices and a new id, the oldest entry
        /// falls off.
        /// </summary>
        void Remember(LapRecord lap)
        {
            var choice = new ChallengeReferenceChoice {
                SourceId = lap.AttemptId,
                Label = (ChallengeDemonstrationFile.IsId(lap.AttemptId) ? "Driver-confirmed demonstration · " : "Personal · ")
                    + lap.RecordedUtc.ToLocalTime().ToString("g") + " · " + lap.Trace.DurationS.ToString("0.00", CultureInfo.InvariantCulture)
                    + " s · car " + lap.Trace.CarCode + (lap.Track.IsUnknown ? " · unknown track" : " · " + lap.Track.Value)
            };
            _choices = new[] { choice }.Concat(_choices.Where(c => c.SourceId != choice.SourceId)).Take(20).ToArray();
        }
        /// <summary>
        /// True only for exactly 32 hex digits, in either case.
        /// </summary>
        static bool Id(string id) { return id != null && id.Length == 32 && id.All(Uri.IsHexDigit); }
        /// <summary>
        /// The name may be at most 120 characters with no control characters, and null counts as
        /// empty. The target must be absent or finite within (0, 3600], so 0 and 3600.5 fail while
        /// 3600 passes.
        /// </summary>
        static bool ValidGoal(ChallengeGoal goal) { return goal != null && (goal.Name ?? "").Length <= 120 && !(goal.Name ?? "").Any(char.IsControl)
            && (!goal.TargetSeconds.HasValue || (!double.IsNaN(goal.TargetSeconds.Value) && !double.IsInfinity(goal.TargetSeconds.Value)
                && goal.TargetSeconds.Value > 0 && goal.TargetSeconds.Value <= 3600)); }
        /// <summary>
        /// Stores the latest review for Review and forwards it to the board when services and a
        /// board exist.
        /// </summary>
        void Publish(ChallengeReview review) { _review = review; if (_services != null && _services.Board != null) _services.Board.Publish(review); }
    }

    public sealed class ChallengeGoal
    {
        public string Name { get; set; } = "";
        public double? TargetSeconds { get; set; }
        public bool EndpointsConfirmed { get; set; }
    }

    public sealed class ChallengeZoneReview
    {
        public int Zone { get; internal set; }
        public double BrakeLaterM { get; internal set; }
        public double TimeLossS { get; internal set; }
        public double ExitSpeedDifferenceKmh { get; internal set; }
        public double MinimumSpeedDifferenceKmh { get; internal set; }
    }

    public sealed class ChallengeReview
    {
        /// <summary>
        /// A non-empty Exclusion marks a review as unusable for evidence; status messages built
        /// with defaults keep this text.
        /// </summary>
        public string Exclusion { get; internal set; } = "Select a retained clean segment as the comparison";
        public string Summary { get; internal set; } = "Drive a short challenge, then select its retained attempt. No five-pass baseline is required.";
        public double TimeLossS { get; internal set; }
        public double? TargetGapS { get; internal set; }
        public ChallengeZoneReview[] Zones { get; internal set; } = new ChallengeZoneReview[0];
    }
}
