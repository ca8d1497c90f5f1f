/*
 * Immutable display values for coaching status, each carrying a connection line, a state label, a
 * detail line, a colour string and a connected flag. They are built only through the static
 * factories, which map adapter status, experimental-game flags or CoachStatus plus a paused flag
 * to fixed texts. Each instance stamps its creation time, and IsStale turns true once a connected
 * state is more than three seconds old, so callers must keep building fresh states to avoid going
 * stale.
 */
using System;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// The single immutable value for user-visible coaching state: a connection line,
    /// a short state label, a detail line and a colour.
    /// </summary>
    public sealed class CoachDisplayState
    {
        private readonly DateTime _updatedAt;

        /// <summary>
        /// Created once at type initialisation with Connected false, so it never reports stale.
        /// </summary>
        public static readonly CoachDisplayState Waiting = new CoachDisplayState(
            "○  Waiting for GT7 telemetry", "○  Waiting for GT7",
            "Start GT7 and check the telemetry connection in SimHub.", "#B2B8BF", false);

        /// <summary>Adapter unavailable; a non-GT7 status reads as waiting.</summary>
        public static CoachDisplayState Unavailable(string adapterStatus)
        {
            // "NotGt7" returns the shared Waiting instance instead of an unavailable state.
            if (adapterStatus == "NotGt7") return Waiting;
            return new CoachDisplayState(
                "○  GT7 telemetry unavailable", "○  Check GT7 telemetry",
                "Check the GT7 connection and the SimHub system log. Coaching is waiting for usable data.",
                "#B2B8BF", false);
        }

        public static CoachDisplayState FromExperimentalGame(string game, string detail,
            bool connected, bool reference)
        {
            // Only connected experimental states use "#F1C879"; disconnected ones share the
            // waiting colour.
            return new CoachDisplayState(
                (connected ? "●  " : "○  ") + game + " normalized telemetry",
                "Experimental " + game + (reference ? " — own reference available" : " — waiting to learn"),
                detail, connected ? "#F1C879" : "#B2B8BF", connected);
        }

        public static CoachDisplayState FromStatus(CoachStatus status, bool paused)
        {
            // The paused flag overrides any status and gives the same state as CoachStatus.Paused.
            if (paused || status == CoachStatus.Paused)
                return new CoachDisplayState("●  GT7 telemetry connected", "○  Cues paused",
                    "Return to the track and resume driving to continue.", "#B2B8BF", true);
            switch (status)
            {
                case CoachStatus.Armed: return new CoachDisplayState("●  GT7 telemetry connected", "●  Ready to coach",
                    "Your best lap is the reference. A new best updates it automatically.", "#83D6AD", true);
                case CoachStatus.NoReference: return new CoachDisplayState("●  GT7 telemetry connected", "●  Learning your lap",
                    "Cross the start line and complete a full lap to build your reference.", "#F1C879", true);
                case CoachStatus.Lost: return new CoachDisplayState("●  GT7 telemetry connected", "○  Off reference — cues paused",
                    "Return to your reference line. Cues resume when your position is reliable.", "#B2B8BF", true);
                // Any status not listed above reads as waiting to learn.
                default: return new CoachDisplayState("●  GT7 telemetry connected", "○  Waiting to learn",
                    "Drive a complete lap from the start line to begin.", "#B2B8BF", true);
            }
        }

        private CoachDisplayState(string connection, string label, string detail,
            string colour, bool connected)
        {
            Connection = connection;
            Label = label;
            Detail = detail;
            Colour = colour;
            Connected = connected;
            // Stamped at construction. States are never modified, only replaced.
            _updatedAt = DateTime.UtcNow;
        }

        public string Connection { get; }
        public string Label { get; }
        public string Detail { get; }
        public string Colour { get; }
        public bool Connected { get; }
        /// <summary>
        /// For example, a connected state built 3.5 s ago is stale and one built 2 s ago is not;
        /// disconnected states never are.
        /// </summary>
        public bool IsStale { get { return Connected && DateTime.UtcNow - _updatedAt > TimeSpan.FromSeconds(3.0); } }
    }
}
