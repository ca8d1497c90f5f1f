/*
 * Holds the measured values for one corner of a lap, and groups a lap's per-corner array with a
 * reference array and the corner map, all as plain data with no behaviour.
 */
namespace SyvoNor.Core {
    // Метрики одного угла круга для §4.2/§4.3/§4.4: моменты (S) и скорости; NaN — значение не определено.
    public sealed class CornerMetrics {
        /// <summary>
        /// Starts at -1 until a corner is assigned.
        /// </summary>
        public int CornerId = -1;
        public bool Valid;
        public bool IsFlat;
        /// <summary>
        /// Every moment and speed starts as NaN, so any metric left unset reads as undefined rather
        /// than zero.
        /// </summary>
        public double BrakeOnS = double.NaN, BrakeOffS = double.NaN, TurnInS = double.NaN, MinSpeedS = double.NaN, ThrottlePickupS = double.NaN, FullThrottleS = double.NaN, EntrySpeedMs = double.NaN, MinSpeedMs = double.NaN, ExitSpeedMs = double.NaN, BrakeAtTurnInPct = double.NaN, TrailM = double.NaN, CoastS = double.NaN, SegmentTimeS = double.NaN, SegmentDeltaS = double.NaN;
        public int MinSpeedGear; // передача в точке минимальной скорости
    }
    public sealed class CornerMetricsSet {
        /// <summary>
        /// Stores the arrays by reference without copying them or checking their lengths.
        /// </summary>
        public CornerMetricsSet(int lapNumber, CornerMap map, CornerMetrics[] lap, CornerMetrics[] reference) { LapNumber = lapNumber; Map = map; Lap = lap; Reference = reference; }
        public int LapNumber { get; }
        public CornerMap Map { get; }
        public CornerMetrics[] Lap { get; }
        public CornerMetrics[] Reference { get; }
    }
}
