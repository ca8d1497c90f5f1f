namespace SyvoNor.Core
{
    /// <summary>
    /// One lap's time through one corner unit. Invalid passes keep their reason.
    /// </summary>
    public sealed class CornerPass
    {
        /// <summary>
        /// Stays false unless every check in CornerPassEvaluator.Evaluate passes.
        /// </summary>
        public bool Valid;
        public int UnitIndex = -1;
        public double TimeS = double.NaN;
        public double EntrySpeedMs = double.NaN;
        public string Reason = "";
    }
}
