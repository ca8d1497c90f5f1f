/*
 * Copies a SimHub GameData snapshot into an F1NormalizedSample. Game-level flags and the caller's
 * arrival times are always filled; telemetry is filled only when NewData is present. Spectating
 * and replay combine both levels, so either one marking them is enough. The layout id is prefixed
 * by its source field and length-encoded, so ids from different fields or splits cannot match. The
 * class is stateless; each call builds a new sample.
 */
using System;
using System.Globalization;
using GameReaderCommon;
using SyvoNor.Core.Games.F1;

namespace SyvoNor.Plugin.Games.F1
{
    /// <summary>
    /// Maps SimHub's game data onto the normalised F1 sample. Without new data the
    /// sample carries only the game flags, with NaN speed and rpm.
    /// </summary>
    public static class F1SdkAdapter
    {
        /// <summary>
        /// arrivalMs and arrivalUtc are stored as given; nothing here derives them.
        /// </summary>
        public static F1NormalizedSample Map(GameData data, double arrivalMs, DateTime arrivalUtc)
        {
            F1NormalizedSample sample = new F1NormalizedSample
            {
                GameName = data.GameName,
                ReaderVariant = data.GameReaderVariant,
                SessionId = data.SessionId,
                LapId = data.LapId,
                Running = data.GameRunning,
                Paused = data.GamePaused,
                InMenu = data.GameInMenu,
                Replay = data.GameReplay,
                Spectating = data.Spectating,
                ArrivalMs = arrivalMs,
                ArrivalUtc = arrivalUtc
            };

            StatusDataBase normalized = data.NewData;
            // Without NewData, speed and rpm are set to NaN so they read as "no reading" rather
            // than zero; the other telemetry fields keep their defaults.
            if (normalized == null)
            {
                sample.SpeedKmh = double.NaN;
                sample.Rpm = double.NaN;
                return sample;
            }

            // ORed with the game-level flags so a true from either source survives.
            sample.Spectating = sample.Spectating || normalized.Spectating;
            sample.Replay = sample.Replay || normalized.IsGameReplay;
            sample.SourceUtc = normalized.PacketTime;
            // Cloned so later changes to the source array do not alter a stored sample; null stays
            // null.
            sample.Coordinates = normalized.CarCoordinates == null ? null : (double[])normalized.CarCoordinates.Clone();
            sample.SpeedKmh = normalized.SpeedKmh;
            sample.Rpm = normalized.Rpms;
            sample.Gear = normalized.Gear;
            sample.BrakePct = normalized.Brake;
            sample.ThrottlePct = normalized.Throttle;
            sample.LapNumber = normalized.CurrentLap;
            sample.CurrentLapMs = normalized.CurrentLapTime.TotalMilliseconds;
            sample.LastLapMs = normalized.LastLapTime.TotalMilliseconds;
            sample.IsLapValid = normalized.IsLapValid;
            sample.LapInvalidated = normalized.LapInvalidated;
            sample.Restart = normalized.IsSessionRestart;
            sample.InPit = normalized.IsInPit;
            sample.InPitLane = normalized.IsInPitLane;
            // Never collapse a missing Layout id into the GameName, or every F1 layout collides.
            sample.LayoutId = !string.IsNullOrWhiteSpace(normalized.TrackIdWithConfig)
                ? "TrackIdWithConfig:" + normalized.TrackIdWithConfig
                : !string.IsNullOrWhiteSpace(normalized.TrackId) ? "TrackId:" + Part(normalized.TrackId) + Part(normalized.TrackConfig) : "";
            // The display name is copied raw; only LayoutId carries the source prefix and length
            // encoding.
            sample.LayoutName = normalized.TrackNameWithConfig;
            sample.CarId = normalized.CarId;
            sample.CarName = normalized.CarModel;
            sample.ProgressM = normalized.TrackPositionMeters;
            // A positive ReportedTrackLength wins; zero or negative falls back to TrackLength.
            sample.TrackLengthM = normalized.ReportedTrackLength > 0.0 ? normalized.ReportedTrackLength : normalized.TrackLength;
            sample.SessionType = normalized.SessionTypeName;
            return sample;
        }

        /// <summary>
        /// The length prefix keeps concatenated parts unambiguous: TrackId "ab" with config "c"
        /// gives "2:ab1:c", while "a" with "bc" gives "1:a2:bc"; null encodes as "0:".
        /// </summary>
        private static string Part(string s) { s = s ?? ""; return s.Length.ToString(CultureInfo.InvariantCulture) + ":" + s; }
    }
}
