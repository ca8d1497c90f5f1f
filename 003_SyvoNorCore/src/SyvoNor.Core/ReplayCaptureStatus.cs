using SyvoNor.Core;

namespace SyvoNor.Core
{
    /// <summary>
    /// Snapshot of the replay capture, shared from the plugin to the acquisition pages. Pure data
    /// so the pages stay free of SimHub types.
    /// </summary>
    public sealed class ReplayCaptureStatus
    {
        /// <summary>The current capture state.</summary>
        public string State { get; set; } = "Idle";

        /// <summary>The reason sentence behind the current state.</summary>
        public string Message { get; set; } = "";

        /// <summary>The telemetry source.</summary>
        public string Source { get; set; } = "SimHub";

        /// <summary>The capture status line shown on the pages.</summary>
        public string CaptureText { get; set; } = "";

        /// <summary>The track the captured lap belongs to.</summary>
        public TrackKey CapturedTrack { get; set; }

        /// <summary>The identified car.</summary>
        public CarIdentity CapturedCar { get; set; }

        /// <summary>True once replay frames have been seen since arming.</summary>
        public bool ReplayFramesSeen { get; set; }

        /// <summary>True for an own-lap calibration capture.</summary>
        public bool OwnLapCalibration { get; set; }

        /// <summary>Frames recorded for the open attempt.</summary>
        public int FramesRecorded { get; set; }

        /// <summary>The description of the calibration offset.</summary>
        public string OffsetText { get; set; } = "";

        /// <summary>Bumped on every change; the pages re-render when it moves ahead of what they
        /// last rendered.</summary>
        public long Version { get; set; }
    }
}
