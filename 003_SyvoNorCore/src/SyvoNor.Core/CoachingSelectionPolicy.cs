/*
 * Picks one coaching message to deliver and remembers delivered actions per topic and corner, so
 * the same correction is not repeated on the next laps. Exclusion reads the history that Delivered
 * writes, so Delivered must follow a message that actually went out; Reset clears history and
 * Focus.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyvoNor.Core
{
    /// <summary>Applies explicit lap/family policy and preserves every non-selection explanation.</summary>
    public sealed class CoachingSelectionPolicy
    {
        private readonly Dictionary<string, int> _lastLap = new Dictionary<string, int>();
        public string Focus { get; private set; } = "Insufficient compatible driving evidence for an action";
        private static bool Action(FeedbackMessage m) { return m.Coaching && m.Window != FeedbackWindow.Stationary && m.Topic >= FeedbackTopic.BrakeTechnique && m.Topic <= FeedbackTopic.CornerExit; }
        private static string Family(FeedbackMessage m) { return m.Topic + ":" + m.CornerId; }
        public string Exclusion(FeedbackMessage m, int lap)
        {
            if (!Action(m)) return null;
            // A message is stale when it is older than the previous lap: at lap 5, a lap-3 message
            // is excluded and a lap-4 one is kept.
            if (m.LapNumber < lap - 1) return "stale advice retained for session review";
            // Prior is the LapNumber of this family's last delivered message. With prior 4, laps 5
            // and 6 are excluded and lap 7 is allowed.
            int prior; if (_lastLap.TryGetValue(Family(m), out prior) && lap - prior < 3) return "recent action for this corner and topic; review instead of repetition";
            return null;
        }
        public FeedbackMessage Choose(IEnumerable<FeedbackMessage> messages, int lap)
        {
            // Lower Priority goes first, then lower Rank, then the newest message; returns null
            // when every message is excluded.
            return messages.Where(m => Exclusion(m, lap) == null).OrderBy(m => m.Priority).ThenBy(Rank).ThenByDescending(m => m.CreatedWallMs).FirstOrDefault();
        }
        internal static int Rank(FeedbackMessage m)
        {
            if (m.Topic == FeedbackTopic.BrakeTechnique) return 0; if (m.Topic == FeedbackTopic.Throttle) return 1;
            if (m.Topic == FeedbackTopic.CornerEntry || m.Topic == FeedbackTopic.CornerExit) return 2;
            return m.Topic == FeedbackTopic.Guidance ? 4 : 3;
        }
        public void Delivered(FeedbackMessage m)
        {
            // At 128 families the whole history is cleared, which drops every repetition block;
            // Focus changes only for action messages.
            if (!Action(m)) return; if (_lastLap.Count >= 128) _lastLap.Clear(); _lastLap[Family(m)] = m.LapNumber; Focus = m.DisplayText;
        }
        public void Reset() { _lastLap.Clear(); Focus = "Insufficient compatible driving evidence for an action"; }
    }
}
