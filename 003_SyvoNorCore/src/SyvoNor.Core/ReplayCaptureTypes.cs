/*
 * Declares replay capture sources and states, and a CaptureRecord that pairs a byte-backed record
 * type with a frame, a UTC time and two text fields.
 */
using System;

namespace SyvoNor.Core
{
    public enum ReplayCaptureSource{SimHub,UdpForward}
    public enum ReplayCaptureState{Idle,Armed,WaitingForReplay,WaitingForLine,Recording,Validating,Completed,Rejected,Unavailable}
    public struct CaptureRecord{public CaptureRecordType Type;public TelemetryFrame Frame;public DateTime Utc;public string Text,Value;}
    public enum CaptureRecordType : byte{Frame=1,Marker=2,Info=3}
}
