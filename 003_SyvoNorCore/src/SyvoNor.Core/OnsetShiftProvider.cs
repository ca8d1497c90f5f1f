namespace SyvoNor.Core
{
    /// Supplies a per-onset metre shift for the hint-cue line.
    public abstract class OnsetShiftProvider
    {
        /// `onsetIndex` is the position in the onset array; `onsetS` and `carS`
        /// are lap positions. Returning 0 leaves the caller's static offset.
        public abstract double GetShiftMetres(int onsetIndex, double onsetS, double carS, double speedMs);
    }
}
