/*
 * Mutable live state. CornerId defaults to -1, Phase to "Unknown".
 */
namespace SyvoNor.Core {
    // Текущее состояние прохождения угла.
    public sealed class CornerLiveStatus {
        public int CornerId { get; set; } = -1;
        public bool ApexPassed { get; set; }
        public string Phase { get; set; } = "Unknown";
    }
}
