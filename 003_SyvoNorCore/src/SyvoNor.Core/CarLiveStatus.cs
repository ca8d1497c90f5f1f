namespace SyvoNor.Core
{
    /// <summary>
    /// Live diagnostics for the car in use — a per-read snapshot, not the authoritative value.
    /// It is written by the presentation-thread refresh (which also owns repainting the dock) and read,
    /// under a lock, from the UDP thread that assembles each record's identity comment.
    /// </summary>
    public sealed class CarLiveStatus
    {
        public string CarName { get; set; } = "Unknown car";
        public int CarCode { get; set; } = -1;
        public string CarKey { get; set; } = CarIdentity.Unknown.Key;
        public string Maker { get; set; } = "";
        public bool InCatalog { get; set; }
    }
}
