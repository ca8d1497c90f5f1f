/*
 * Recomputes the validity flags that a lap's observations and events decide, while keeping any
 * other flags already on the lap. The Owned set is cleared first, so a flag from an earlier
 * evaluation cannot survive once the new observations stop supporting it. Observations default to
 * the lap's own when none are passed, and a salvaged lap counts as complete. CompleteTrace needs
 * both no pauses and no resets, and a null or empty event list means no off-track.
 */
namespace SyvoNor.Core
{
    public static class LapValidityRules
    {
        const LapFlags Owned = LapFlags.StartedAtLine | LapFlags.Complete | LapFlags.DrivenOnTrack
            | LapFlags.NoPause | LapFlags.NoReset | LapFlags.NoOffTrack
            | LapFlags.CompleteTrace | LapFlags.SignificantTrace | LapFlags.Timed | LapFlags.Driven;

        public static LapFlags Evaluate(LapRecord lap, LapObservations observed, LapEvent[] events,
            CoachSettings settings)
        {
            if (lap == null) throw new System.ArgumentNullException("lap");
            var obs = observed ?? lap.Observations;
            LapFlags flags = lap.Flags & ~Owned;
            if (obs.StartedAtLine) flags |= LapFlags.StartedAtLine;
            if (obs.EndedAtIncrement || (lap.Flags & LapFlags.Salvaged) != 0) flags |= LapFlags.Complete;
            if (obs.NonDrivingFrames == 0) flags |= LapFlags.DrivenOnTrack | LapFlags.Driven;
            if (obs.PausedFrames == 0) flags |= LapFlags.NoPause;
            if (obs.ResetsOrJumps == 0) flags |= LapFlags.NoReset;
            if (obs.ResetsOrJumps == 0 && obs.PausedFrames == 0) flags |= LapFlags.CompleteTrace;
            if (lap.Trace != null && lap.Trace.Count > 0) flags |= LapFlags.SignificantTrace;
            if (lap.TimeSource != LapTimeSource.Unknown) flags |= LapFlags.Timed;
            bool offTrack = false;
            if (events != null)
                foreach (var e in events)
                    if (e != null && e.Kind == LapEventKind.OffTrack) { offTrack = true; break; }
            if (!offTrack) flags |= LapFlags.NoOffTrack;
            return flags;
        }
    }
}
