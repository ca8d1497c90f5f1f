namespace SyvoNor.Core
{
    /// <summary>
    /// Event carrier: a finished lap's corrected trace and
    /// per-occurrence onset distances, pushed into the external guidance layers.
    /// Properties are read-only.
    /// </summary>
    public sealed class CompletedLap
    {
        /// <summary>The corrected per-sample trace.</summary>
        public TracePoint[] Points { get; }

        /// <summary>Per-occurrence onset distances, parallel to the corrected lap's brake zones.</summary>
        public double[] OnsetDistances { get; }

        /// <summary>Lap length (lap boundary) of the completed pass.</summary>
        public double LapLength { get; }

        /// <summary>Eligibility gate verdict for the lap.</summary>
        public bool Eligible { get; }

        /// <summary>
        /// Keeps the caller's arrays as given, without copying. The properties have no setters, but
        /// array contents stay mutable through any reference the caller keeps.
        /// </summary>
        public CompletedLap(TracePoint[] points, double[] onsetDistances, double lapLength,
                            bool eligible)
        {
            Points = points;
            OnsetDistances = onsetDistances;
            LapLength = lapLength;
            Eligible = eligible;
        }
    }
}
