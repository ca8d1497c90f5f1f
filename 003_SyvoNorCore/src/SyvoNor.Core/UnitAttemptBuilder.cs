/*
 * Decides, for one lap, whether each coaching unit's pass can serve as adaptive-braking evidence.
 * Anchors picks, for each unit, the reference cue brake point nearest ahead of its start. Build
 * turns per-corner metrics and the pass evaluation into one UnitAttempt per unit. It then marks
 * the attempt valid or records the first exclusion from a fixed priority: lap-wide problems,
 * incidents, an invalid pass, driving off line, a missing onset, time or entry speed, and last the
 * cue. Cue walks the lap's cue marks to find the target heard before the unit's approach, checks
 * for muting and moved targets, and verifies that any learned offset shows in that target.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    // What this lap proves about each coaching unit: one attempt per unit, either
    // valid or with the reason it was excluded.
    internal static class UnitAttemptBuilder
    {
        /// <summary>
        /// This is the farthest a cue onset may lie from the anchor, or forward of the unit's
        /// start, and still count for the unit.
        /// </summary>
        internal const double AnchorSearchM = 80.0;
        /// <summary>
        /// The approach begins this far before a unit's start; cue changes from there to the unit's
        /// end disturb the attempt.
        /// </summary>
        internal const double ApproachGuardM = 300.0;
        /// <summary>
        /// The search starts this far before the unit's start, so a cue point just ahead of the
        /// start line can still anchor the unit.
        /// </summary>
        private const double AnchorBackM = 5.0;
        /// <summary>
        /// Tolerance in metres within which two targets or two offsets count as the same.
        /// </summary>
        private const double TargetMatchM = 0.05;

        public static double[] Anchors(CornerUnit[] units, ReferenceRecord reference)
        {
            var anchors = new double[units.Length];
            for (int i = 0; i < units.Length; i++)
            {
                anchors[i] = double.NaN;
                // The window is the shorter of the search distance and the unit length, and a
                // point must lie strictly inside it. Example: for a unit at 1000 m that is 60 m
                // long, cue points 25 m and 55 m forward of 995 m give the 25 m one; with none
                // inside 60 m the anchor stays NaN.
                double best = Math.Min(AnchorSearchM, units[i].LengthM);
                // Without a reference, every anchor stays NaN.
                if (reference == null) continue;
                foreach (int index in reference.CueBrakePointIndices)
                {
                    double s = reference.BrakePoints[index].S;
                    double along = CornerGeometry.Forward(units[i].StartS - AnchorBackM, s, reference.LapLength);
                    if (along < best) { best = along; anchors[i] = s; }
                }
            }
            return anchors;
        }

        public static UnitAttempt[] Build(
            LapContext ctx,
            CornerMetricsSet set,
            CornerUnit[] units,
            double[] anchors,
            System.Collections.Generic.IList<CueMark> marks,
            string contextId,
            string sessionId,
            string lapId,
            string cueSource,
            CoachSettings settings)
        {
            var lap = ctx.Lap;
            var aligned = ctx.Aligned;
            double lapLength = aligned.LapLength;
            string detail;
            // Lap-wide reasons are found once and applied to every unit below.
            AttemptExclusion lapReason = LapExclusion(ctx, out detail);
            var passes = CornerPassEvaluator.Evaluate(units, set.Lap, aligned, ctx.Events, lap.IsClean, ctx.ReferenceAligned, settings);
            var attempts = new UnitAttempt[units.Length];
            for (int i = 0; i < units.Length; i++)
            {
                var unit = units[i];
                var pass = passes[i];
                var attempt = new UnitAttempt
                {
                    ContextId = contextId,
                    SessionId = sessionId,
                    LapId = lapId,
                    LapNumber = lap.LapNumber,
                    RecordedUtc = lap.RecordedUtc,
                    UnitId = unit.Id,
                    UnitLabel = unit.Label,
                    AnchorS = anchors[i],
                    CueSource = cueSource ?? "",
                    EntrySpeedMs = pass.EntrySpeedMs,
                    UnitTimeS = pass.TimeS
                };
                attempts[i] = attempt;

                foreach (int corner in unit.CornerIndices)
                {
                    // Skips corner indices that lie past the lap's metrics.
                    if (corner >= set.Lap.Length) continue;
                    var metrics = set.Lap[corner];
                    // While the onset is still NaN, the first finite corner onset in CornerIndices
                    // order fills it.
                    if (double.IsNaN(attempt.BrakeOnsetS) && CornerGeometry.IsFinite(metrics.BrakeOnS))
                    {
                        attempt.BrakeOnsetS = metrics.BrakeOnS;
                    }
                    // The negated comparison also replaces a NaN minimum, so the lowest finite
                    // corner minimum wins.
                    if (CornerGeometry.IsFinite(metrics.MinSpeedMs) && !(attempt.MinSpeedMs <= metrics.MinSpeedMs))
                    {
                        attempt.MinSpeedMs = metrics.MinSpeedMs;
                    }
                    // Exit speed comes from the last corner that has a finite one.
                    if (CornerGeometry.IsFinite(metrics.ExitSpeedMs)) attempt.ExitSpeedMs = metrics.ExitSpeedMs;
                }
                if (CornerGeometry.IsFinite(attempt.BrakeOnsetS))
                {
                    // Gives the onset relative to the unit start; the replay report's Classify
                    // splits held-out passes on this value.
                    attempt.OnsetFromStartM = CornerGeometry.SignedDelta(unit.StartS, attempt.BrakeOnsetS, lapLength);
                }

                bool incident;
                // Rev-limiter events are listed in Incidents, but only off-track and countersteer
                // events set the incident flag.
                attempt.Incidents = Incidents(aligned, ctx.Events, unit, out incident);
                string cueReason;
                // Cue runs before the exclusion chain, so CueTargetS and LearnedOffsetM are filled
                // even when another reason excludes the attempt.
                AttemptExclusion cue = Cue(attempt, unit, marks, lapLength, out cueReason);

                // Only the first reason in this order is recorded; e.g. a replay lap with an
                // off-track excursion is excluded as Replay, not as Incident.
                if (lapReason != AttemptExclusion.None) Exclude(attempt, lapReason, detail);
                else if (incident) Exclude(attempt, AttemptExclusion.Incident, attempt.Incidents);
                else if (!pass.Valid) Exclude(attempt, AttemptExclusion.PassNotValid, pass.Reason);
                else if (CornerPassEvaluator.WideIn(aligned, unit.StartS, unit.LengthM, settings.CleanLapMaxLateralM))
                {
                    Exclude(attempt, AttemptExclusion.OffLine, "too far from the reference line inside the unit");
                }
                else if (!CornerGeometry.IsFinite(attempt.BrakeOnsetS)) Exclude(attempt, AttemptExclusion.OnsetUnknown, "no brake onset in the unit");
                else if (!CornerGeometry.IsFinite(attempt.UnitTimeS) || attempt.UnitTimeS <= 0)
                {
                    Exclude(attempt, AttemptExclusion.TimingUnusable, "no unit time");
                }
                else if (!CornerGeometry.IsFinite(attempt.EntrySpeedMs)) Exclude(attempt, AttemptExclusion.NonFinite, "no entry speed");
                else if (cue != AttemptExclusion.None) Exclude(attempt, cue, cueReason);
                else attempt.Valid = true;
            }
            return attempts;
        }

        private static AttemptExclusion LapExclusion(LapContext ctx, out string detail)
        {
            var lap = ctx.Lap;
            detail = "";
            // The checks run in this order and the first hit wins. NoReset must be set, so its
            // absence means a reset or a jump.
            if ((lap.Flags & LapFlags.Replay) != 0) { detail = "replay, demo or menu"; return AttemptExclusion.Replay; }
            if ((lap.Flags & LapFlags.NoReset) == 0) { detail = "session reset or position jump"; return AttemptExclusion.ResetOrJump; }
            // Both driving on track and the absence of a pause have to be flagged.
            if ((lap.Flags & LapFlags.DrivenOnTrack) == 0 || (lap.Flags & LapFlags.NoPause) == 0)
            {
                detail = "paused or not driving";
                return AttemptExclusion.NotDriven;
            }
            if (lap.Trace.Count < 2 || lap.Trace.TimeS == null) { detail = "no samples"; return AttemptExclusion.TimingUnusable; }
            if (lap.TimeSource == LapTimeSource.Unknown) { detail = "no lap clock confirmed the lap"; return AttemptExclusion.TimingUnusable; }
            if (!ctx.DerivativesAllowed) { detail = "telemetry rate too low"; return AttemptExclusion.SparseTelemetry; }
            return AttemptExclusion.None;
        }

        private static string Incidents(AlignedLap aligned, LapEvent[] events, CornerUnit unit, out bool incident)
        {
            incident = false;
            // No events, or no aligned samples, means no incidents.
            if (events == null || aligned.RefS.Length == 0) return "";
            var parts = new System.Collections.Generic.List<string>();
            int last = aligned.RefS.Length - 1;
            foreach (var evt in events)
            {
                if (evt == null) continue;
                bool isIncident = evt.Kind == LapEventKind.OffTrack || evt.Kind == LapEventKind.Countersteer;
                if (!isIncident && evt.Kind != LapEventKind.RevLimiter) continue;
                // Event indices are clamped to the last aligned sample before they are mapped to
                // reference distance.
                double s = aligned.RefS[Math.Min(evt.StartIndex, last)];
                double e = aligned.RefS[Math.Min(evt.EndIndex, last)];
                // An event is skipped only when both its start and its end lie at or beyond the
                // unit's length forward of its start; either end inside the unit counts.
                if (CornerGeometry.Forward(unit.StartS, s, aligned.LapLength) >= unit.LengthM
                    && CornerGeometry.Forward(unit.StartS, e, aligned.LapLength) >= unit.LengthM) continue;
                incident |= isIncident;
                string name = evt.Kind.ToString();
                // Each kind name appears once, in first-seen order.
                if (!parts.Contains(name)) parts.Add(name);
            }
            return string.Join(",", parts);
        }

        // The cue this lap heard for the unit, or the reason there is none. The last
        // target heard before the approach stands; a different target heard during the
        // approach means the cue moved. A learned offset must show in the heard target,
        // measured from the unit's anchor.
        private static AttemptExclusion Cue(UnitAttempt attempt, CornerUnit unit, System.Collections.Generic.IList<CueMark> marks, double lapLength, out string detail)
        {
            detail = "";
            if (marks == null || marks.Count == 0)
            {
                detail = "no cue was recorded for this lap";
                return AttemptExclusion.CueTargetUnknown;
            }

            // The approach: from ApproachGuardM before the unit's start to its end.
            double approachStart = Math.Max(0.0, unit.StartS - ApproachGuardM);
            double approachEnd = unit.StartS + unit.LengthM;
            // The approach wraps when the unit's end passes the lap length.
            bool wraps = approachEnd > lapLength;

            // The first mark is taken as heard, with its target and carried offset, before later
            // marks are weighed.
            CueMark heard = marks[0];
            double target = TargetOf(heard.Cue, unit, attempt.AnchorS);
            double carried = heard.Learned == null ? 0.0 : heard.Learned.OffsetFor(unit.Id);
            bool changed = false;
            for (int i = 1; i < marks.Count; i++)
            {
                CueMark mark = marks[i];
                double candidate = TargetOf(mark.Cue, unit, attempt.AnchorS);
                double offset = mark.Learned == null ? 0.0 : mark.Learned.OffsetFor(unit.Id);
                // A mark differs when its learned offset or its target moves by more than
                // TargetMatchM, or when only one of the two targets is NaN.
                bool differs = Math.Abs(offset - carried) > TargetMatchM
                               || double.IsNaN(candidate) != double.IsNaN(target)
                               || (!double.IsNaN(candidate)
                                   && Math.Abs(LapGeometry.Signed(candidate, target, lapLength)) > TargetMatchM);
                bool placed = CornerGeometry.IsFinite(mark.S);
                // Heard in time means placed before the approach. On a wrapping approach the mark
                // must also lie past its wrapped end; e.g. with a 5000 m lap and an approach from
                // 4800 to 5100 m, a mark at 300 m is in time and one at 50 m is not.
                bool isHeardInTime = placed && (wraps
                                              ? mark.S > approachEnd - lapLength && mark.S < approachStart
                                              : mark.S < approachStart);
                // A placed mark past the approach end counts as after it only when the approach
                // does not wrap.
                bool isAfter = placed && !wraps && mark.S > approachEnd;
                // Matching marks, and differing marks heard before the approach, replace the heard
                // target. A differing mark that is inside the approach or unplaced flags a change.
                // Example: with an approach from 1200 to 1600 m, a new target at 900 m is taken,
                // one at 1400 m flags a change, and one at 1700 m is ignored.
                if (!differs || isHeardInTime) { heard = mark; target = candidate; carried = offset; }
                else if (!isAfter) { changed = true; }
            }

            // Target and offset are recorded whatever the outcome below.
            attempt.CueTargetS = target;
            attempt.LearnedOffsetM = carried;

            // Muting outranks a moved target, which outranks a missing learned offset.
            if (MutedIn(marks, approachStart, approachEnd, wraps, lapLength))
            {
                detail = "the brake cues were muted, so the target was not heard";
                return AttemptExclusion.CueMuted;
            }
            if (changed)
            {
                detail = "the cue target moved during the approach";
                return AttemptExclusion.CueTargetChanged;
            }
            // A zero carried offset needs no check. Example: a carried offset of −8 m with the
            // anchor at 1520 m needs a heard target within 0.05 m of 1512 m.
            if (Math.Abs(carried) > 0.0)
            {
                // The learned offset must appear between the heard target and the anchor.
                if (!CornerGeometry.IsFinite(target) || !CornerGeometry.IsFinite(attempt.AnchorS)
                    || Math.Abs(LapGeometry.Signed(target, attempt.AnchorS, lapLength) - carried) > TargetMatchM)
                {
                    detail = "the learned offset was not in the cue";
                    return AttemptExclusion.CueTargetUnknown;
                }
            }
            return AttemptExclusion.None;
        }

        // Whether a muted stretch, from a muted mark to the next mark, overlaps the
        // approach. A muted stretch without placed distances counts as overlapping.
        private static bool MutedIn(System.Collections.Generic.IList<CueMark> marks, double from, double to, bool wraps, double lapLength)
        {
            for (int i = 0; i < marks.Count; i++)
            {
                if (!marks[i].Muted) continue;
                double start = marks[i].S;
                // The last mark's stretch runs to the lap end.
                double end = i + 1 < marks.Count ? marks[i + 1].S : lapLength;
                // A muted mark, or its next mark, without a finite distance counts as overlapping.
                if (!CornerGeometry.IsFinite(start) || !CornerGeometry.IsFinite(end)) return true;
                if (end < start) end = lapLength; // the next mark lies before this one: run to the lap end
                // On a wrapping approach, a stretch overlaps if it starts in the wrapped part or
                // reaches the approach start; otherwise the usual interval test applies. Example:
                // with an approach from 1200 to 1600 m, a mark muted at 1000 m with the next mark
                // at 1300 m overlaps, since 1000 ≤ 1600 and 1300 ≥ 1200.
                if (wraps ? start <= to - lapLength || end >= from : start <= to && end >= from) return true;
            }
            return false;
        }

        private static double TargetOf(ReferenceLap cue, CornerUnit unit, double anchorS)
        {
            // Returns NaN when there is no cue, no onsets, or no onset within the limit.
            if (cue == null || cue.OnsetDistances == null) return double.NaN;
            double best = double.NaN;
            double bestAlong = double.PositiveInfinity;
            foreach (double s in cue.OnsetDistances)
            {
                // With an anchor, the nearest onset on either side within AnchorSearchM wins.
                // Without one, the nearest onset forward of 5 m before the start wins, within the
                // unit length capped at AnchorSearchM.
                double along = CornerGeometry.IsFinite(anchorS)
                    ? Math.Abs(LapGeometry.Signed(s, anchorS, cue.LapLength))
                    : CornerGeometry.Forward(unit.StartS - AnchorBackM, s, cue.LapLength);
                double limit = CornerGeometry.IsFinite(anchorS) ? AnchorSearchM : Math.Min(AnchorSearchM, unit.LengthM);
                if (along < limit && along < bestAlong) { bestAlong = along; best = s; }
            }
            return best;
        }

        private static void Exclude(UnitAttempt a, AttemptExclusion why, string detail)
        {
            a.Valid = false;
            a.Exclusion = why;
            // A null detail is stored as an empty string.
            a.ExclusionDetail = detail ?? "";
        }
    }
}
