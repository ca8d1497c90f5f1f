/*
 * Per-lap counters and boundary facts that LapValidityRules.Evaluate turns into validity flags.
 */
namespace SyvoNor.Core
{
    public sealed class LapObservations
    {
        public bool StartedAtLine;
        public bool EndedAtIncrement;
        public int NonDrivingFrames;
        public int PausedFrames;
        public int ResetsOrJumps;
        public int FreshFrames;
    }
}
