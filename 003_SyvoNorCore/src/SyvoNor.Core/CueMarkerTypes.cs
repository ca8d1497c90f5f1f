/*
 * Data types shared by the cue marker store, recorder and texts. CueMarkerEvent holds a marker's
 * fixed fields plus an ordered key/value list that the measurements fill. CueRecord is one cue
 * from the history, and CueAssociation says which of them a press was matched to.
 * CueMarkerContract turns the settings into clamped window lengths and frame buffer sizes. Unknown
 * values default to NaN, -1 or empty strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SyvoNor.Core
{
    /// <summary>One cue marker: what the store keeps in "&lt;id&gt;.marker", plus the free key/value list.</summary>
    public sealed class CueMarkerEvent
    {
        public int SchemaVersion { get; set; } = 1;
        public string MarkerId { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        public string Track { get; set; } = "";
        public string TrackName { get; set; } = "";
        public string Car { get; set; } = "";
        public string CarName { get; set; } = "";
        public int LapNumber { get; set; } = -1;
        public int CornerId { get; set; } = -1;
        public double LapDistanceM { get; set; } = double.NaN;
        public CueAssociationKind Association { get; set; }
        public string AssociationReason { get; set; } = "";
        public string CueLabel { get; set; } = "";
        public string MessageKey { get; set; } = "";
        public CueMarkerCapture Capture { get; set; }
        public string CaptureProblem { get; set; } = "";
        public int Frames { get; set; }
        public bool Truncated { get; set; }
        public string TruncatedReason { get; set; } = "";
        public CueMarkerCategory Category { get; set; }
        public string Note { get; set; } = "";
        public bool Pinned { get; set; }
        public string JournalSessionId { get; set; } = "";
        public string JournalAnnotationId { get; set; } = "";
        /// <summary>
        /// A marker counts as readable unless set otherwise. When it is not, Problem holds the
        /// reason that ListLine and Review show.
        /// </summary>
        public bool Readable { get; set; } = true;
        public string Problem { get; set; } = "";
        public long Bytes { get; set; }
        /// <summary>
        /// The getter has no setter, so the list object stays the same. Keys stay unique only when
        /// written through Set.
        /// </summary>
        public List<KeyValuePair<string, string>> Values { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>Sets <paramref name="key"/>, replacing an earlier value of the same key.</summary>
        public void Set(string key, string value)
        {
            var pair = new KeyValuePair<string, string>(key, value ?? "");
            // Linear search with ordinal string equality. A replaced pair keeps its position, and
            // a null value is stored as an empty string.
            int i = Values.FindIndex(kv => kv.Key == key);
            if (i >= 0) Values[i] = pair; else Values.Add(pair);
        }
    }

    /// <summary>The cue marker's state on the status board.</summary>
    public sealed class CueMarkerStatus
    {
        public bool Enabled { get; set; }
        public bool Buffering { get; set; }
        public string State { get; set; } = "";
        public int Count { get; set; }
        public int Unreadable { get; set; }
        public int Pending { get; set; }
        public long TotalBytes { get; set; }
        public string LastMarkerId { get; set; } = "";
        public string LastError { get; set; } = "";
        public int Bounces { get; set; }
        public int Overflows { get; set; }
        public int Pruned { get; set; }
        public bool BudgetFull { get; set; }
    }

    /// <summary>What <see cref="CueMarkerStore.Validate"/> found inside a marker's capture.</summary>
    public sealed class CueMarkerBundleCheck
    {
        public int CaptureFormatVersion { get; set; }
        public int SchemaVersion { get; set; }
        public string MarkerId { get; set; } = "";
        public int DeclaredFrames { get; set; }
        public int Frames { get; set; }
        public int Markers { get; set; }
        public string Problem { get; set; } = "";
        public bool Ok { get; set; }
        public List<KeyValuePair<string, string>> Values { get; } = new List<KeyValuePair<string, string>>();
    }

    /// <summary>Window lengths and buffer sizes of the cue marker (60 Hz telemetry).</summary>
    public static class CueMarkerContract
    {
        /// <summary>
        /// The window arithmetic below assumes 60 frames per second.
        /// </summary>
        private const int FramesPerSecond = 60;
        private const long MaxSegmentBytes = 10L * 1024 * 1024;

        /// <summary>Bytes of one buffered frame.</summary>
        public static readonly int FrameBytes = Marshal.SizeOf(typeof(TelemetryFrame));

        /// <summary>
        /// Pre-press seconds are clamped to 1..60 and post-press to 0..60, so a bad setting cannot
        /// empty or blow up the buffers.
        /// </summary>
        public static int PreSeconds(CoachSettings settings) { return Math.Max(1, Math.Min(60, settings.CueMarkerPreSeconds)); }
        public static int PostSeconds(CoachSettings settings) { return Math.Max(0, Math.Min(60, settings.CueMarkerPostSeconds)); }

        // One spare second: a press is served up to a second after it happened.
        public static int RingCapacity(int pre) { return (pre + 1) * FramesPerSecond; }

        public static int SegmentCapacity(int pre, int post)
        {
            // Frames for pre + post plus one spare second, in long arithmetic, capped so one
            // segment stays within 10 MiB. For example, pre 10 and post 5 give 960 frames while a
            // frame is below about 10.9 KB.
            return (int)Math.Min((pre + post + 1L) * FramesPerSecond, MaxSegmentBytes / FrameBytes);
        }
    }

    /// <summary>One cue that reached the cue history: a brake countdown or a delivered message.</summary>
    public sealed class CueRecord
    {
        /// <summary>
        /// The kind BrakeOutcome accepts; any other kind is not measured there.
        /// </summary>
        public const CueKind KindBeep = CueKind.BrakeCountdown;

        public CueKind Kind { get; set; }
        public string Label { get; set; } = "";
        public string MessageKey { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Topic { get; set; } = "";
        public string Text { get; set; } = "";
        public CueAudioState Audio { get; set; }
        public string AudioDetail { get; set; } = "";
        public int LapNumber { get; set; }
        public int CornerId { get; set; } = -1;
        public double TargetS { get; set; } = double.NaN;
        public double AnchorS { get; set; } = double.NaN;
        public double LapLengthM { get; set; } = double.NaN;
        public double AudioLeadMs { get; set; } = double.NaN;
        /// <summary>
        /// Wall times stay NaN until the matching beep sounds. BrakeOutcome tests LongWallMs for
        /// NaN to tell a countdown cut short at the press.
        /// </summary>
        public double FirstWallMs { get; set; } = double.NaN;
        public double LastWallMs { get; set; } = double.NaN;
        public double Short1WallMs { get; set; } = double.NaN;
        public double Short2WallMs { get; set; } = double.NaN;
        public double LongWallMs { get; set; } = double.NaN;
        public double LongSimMs { get; set; } = double.NaN;
        public double LongLapS { get; set; } = double.NaN;
        public double SpeedAtLongMs { get; set; } = double.NaN;

        /// <summary>
        /// A shallow copy. Every field is a value or a string, so the copy can be changed without
        /// touching the history entry.
        /// </summary>
        internal CueRecord Copy() { return (CueRecord)MemberwiseClone(); }
    }

    /// <summary>Which recent cue a press was about.</summary>
    public sealed class CueAssociation
    {
        public CueAssociationKind Kind { get; set; }
        public string Reason { get; set; } = "";
        public CueRecord Primary { get; set; }
        /// <summary>
        /// Defaults to an empty array, so callers can iterate it without a null check.
        /// </summary>
        public CueRecord[] Candidates { get; set; } = new CueRecord[0];
        /// <summary>Seconds from the end of the last played cue to the press when none was recent; NaN otherwise.</summary>
        public double StaleAgeS { get; set; } = double.NaN;
    }
}
