namespace SyvoNor.Core
{
    /// <summary>
    /// Live diagnostics for the reference the player selected and how it was matched — the same kind as
    /// <see cref="CarLiveStatus"/>, and like it a per-read snapshot refreshed on the dock's timer and read,
    /// under a lock, from the UDP thread that assembles each record's comment.
    /// </summary>
    public sealed class IdentityStatus
    {
        public string TrackName { get; set; } = "";
        public string TrackKey { get; set; } = "unknown";
        public int CourseCode { get; set; } = -1;

        /// <summary>True when the key came from the fingerprint library.</summary>
        public bool IsFingerprint { get; set; }

        public string MatchQuality { get; set; } = "None";
        public double Coverage { get; set; } = double.NaN;
        public double Margin { get; set; } = double.NaN;
        public string Reason { get; set; } = "";
    }
}
