/*
 * Holds one immutable braking location with its position, speeds, deceleration, brake level,
 * release distance and corner link, and defines the abstract step that extracts an array of these
 * from a completed lap, its trace and the coach settings. WithS and WithCorner change a point by
 * returning a new copy.
 */
namespace SyvoNor.Core
{
    public sealed class BrakePoint
    {
        public BrakePoint(
            double s, double x, double z, double speedMs, double minSpeedMs,
            double zoneDecelMs2, double peakBrakePct, double releaseS,
            bool significant, int cornerId)
        {
            S = s; X = x; Z = z; SpeedMs = speedMs;
            MinSpeedMs = minSpeedMs; ZoneDecelMs2 = zoneDecelMs2;
            PeakBrakePct = peakBrakePct; ReleaseS = releaseS;
            Significant = significant; CornerId = cornerId;
        }

        public double S { get; }
        public double X { get; }
        public double Z { get; }
        public double SpeedMs { get; }
        public double MinSpeedMs { get; }
        public double ZoneDecelMs2 { get; }
        public double PeakBrakePct { get; }
        public double ReleaseS { get; }
        public bool Significant { get; }
        public int CornerId { get; }
        /// <summary>
        /// Speed lost across the braking zone, computed on each read; for example 50 m/s at the
        /// brake point and a 30 m/s minimum give 20 m/s.
        /// </summary>
        public double SpeedDropMs { get { return SpeedMs - MinSpeedMs; } }

        /// <summary>
        /// Copies every other field unchanged, so the original point stays as it was.
        /// </summary>
        public BrakePoint WithS(double s)
        {
            return new BrakePoint(
                s, X, Z, SpeedMs, MinSpeedMs, ZoneDecelMs2,
                PeakBrakePct, ReleaseS, Significant, CornerId);
        }

        public BrakePoint WithCorner(int cornerId)
        {
            return new BrakePoint(
                S, X, Z, SpeedMs, MinSpeedMs, ZoneDecelMs2,
                PeakBrakePct, ReleaseS, Significant, cornerId);
        }
    }

    public abstract class BrakePointSource
    {
        public abstract BrakePoint[] Extract(
            CompletedLap geometry, LapTrace trace, CoachSettings settings);
    }
}
