// Stands in for SimHub's GameReaderCommon: the normalized game data SimHub hands to DataUpdate.
using System;

namespace GameReaderCommon
{
    /// <summary>
    /// This stub has no OldData; SimHub's GameData also carries the previous update's status as
    /// OldData beside NewData.
    /// </summary>
    public class GameData
    {
        public bool GameRunning { get; set; }
        public bool GamePaused { get; set; }
        public bool GameInMenu { get; set; }
        public bool GameReplay { get; set; }
        public bool Spectating { get; set; }
        public string GameName { get; set; }
        public string GameReaderVariant { get; set; }
        public Guid SessionId { get; set; }
        public Guid LapId { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public object RawData { get; set; }
        /// <summary>
        /// Returns only what the caller put in RawData; in SimHub, the game reader supplies this
        /// raw object.
        /// </summary>
        public object GetRawDataObject() { return RawData; }

        public double[] CarCoordinates { get; set; }
        public double SpeedKmh { get; set; }
        public double Brake { get; set; }
        public double Throttle { get; set; }
        public double Rpms { get; set; }
        public double TrackPositionMeters { get; set; }
        public double ReportedTrackLength { get; set; }
        public double TrackLength { get; set; }
        public string Gear { get; set; }
        public string TrackId { get; set; }
        public string TrackConfig { get; set; }
        public string TrackIdWithConfig { get; set; }
        public string TrackNameWithConfig { get; set; }
        public string CarId { get; set; }
        public string CarModel { get; set; }
        public string SessionTypeName { get; set; }
        public int CurrentLap { get; set; }
        public int IsInPit { get; set; }
        public int IsInPitLane { get; set; }
        public int ABSActive { get; set; }
        public TimeSpan BestLapTime { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public TimeSpan CurrentLapTime { get; set; }
        public bool Spectating { get; set; }
        public bool IsGameReplay { get; set; }
        public bool IsLapValid { get; set; }
        public bool LapInvalidated { get; set; }
        public bool IsSessionRestart { get; set; }
        public DateTime PacketTime { get; set; }
    }
}
