/*
 * Holds one feedback message whose fields are set once in the constructor. Null strings become
 * empty ones, and the expiry is the creation time plus the maximum age. Each instance takes its Id
 * from a counter shared by all instances.
 */
using System.Threading;

namespace SyvoNor.Core
{
    /// <summary>
    /// One immutable feedback message with a hard expiry.
    /// </summary>
    public sealed class FeedbackMessage
    {
        /// <summary>
        /// Shared by every instance, so the first message built gets Id 1 and later ones count up
        /// from there.
        /// </summary>
        private static long _nextId;

        public FeedbackMessage(
            string key,
            FeedbackTopic topic,
            FeedbackPriority priority,
            bool isKeyCorrection,
            int cornerId,
            int lapNumber,
            string spokenText,
            string displayText,
            double createdWallMs,
            double maxAgeMs,
            FeedbackWindow window,
            Earcon earcon,
            bool coaching = true,
            // The source lineage is diagnostic context only.
            int sourceSessionGeneration = 0,
            string sourceLapId = "")
        {
            // Interlocked keeps Ids distinct even when messages are built on several threads at
            // once.
            Id = Interlocked.Increment(ref _nextId);
            Key = key ?? "";
            Topic = topic;
            Priority = priority;
            IsKeyCorrection = isKeyCorrection;
            CornerId = cornerId;
            // CoachingSelectionPolicy compares this with the current lap to exclude stale actions
            // and recent repeats.
            LapNumber = lapNumber;
            SpokenText = spokenText ?? "";
            DisplayText = displayText ?? "";
            CreatedWallMs = createdWallMs;
            // For example, a message created at 1000 ms with a maximum age of 2500 ms expires at
            // 3500 ms.
            ExpiresWallMs = createdWallMs + maxAgeMs; // hard expiry; nothing plays stale
            Window = window;
            Earcon = earcon;
            // Defaults to true, so a message counts as coaching unless the caller passes false.
            Coaching = coaching;
            SourceSessionGeneration = sourceSessionGeneration;
            SourceLapId = sourceLapId ?? "";
        }

        public int SourceSessionGeneration { get; }
        public string SourceLapId { get; }
        /// <summary>Unique per constructed message; correlates lifecycle outcomes across channels.</summary>
        public long Id { get; }
        public string Key { get; }
        public FeedbackTopic Topic { get; }
        public FeedbackPriority Priority { get; }
        public bool IsKeyCorrection { get; }
        public int CornerId { get; }
        public int LapNumber { get; }
        public string SpokenText { get; }
        public string DisplayText { get; }
        public double CreatedWallMs { get; }
        public double ExpiresWallMs { get; }
        public FeedbackWindow Window { get; }
        public Earcon Earcon { get; }
        public bool Coaching { get; }
    }
}
