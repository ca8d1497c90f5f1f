/*
 * Holds the dashboard's display state as string status codes with sentinel values: -1 for unknown
 * numbers and empty text for missing labels. DashboardInputs is a plain bag of per-frame inputs
 * whose unset values use the same sentinel style. Current falls back to the shared NoTelemetry
 * view, whose defaults describe a missing telemetry connection.
 */
namespace SyvoNor.Core
{
    /// <summary>Display-only GT7 dashboard state. Missing facts remain explicit sentinels.</summary>
    public sealed class DashboardView
    {
        public const string StatusNoTelemetry = "NoTelemetry";
        public const string StatusPaused = "Paused";
        public const string StatusReady = "Ready";
        public const string StatusLearning = "Learning";
        public const string StatusOffReference = "OffReference";
        public const string StatusWaiting = "Waiting";
        public const string ShiftUnavailable = "Unavailable";
        public const string ShiftNoAlertData = "NoAlertData";
        public const string ShiftBelow = "Below";
        public const string ShiftNear = "Near";
        public const string ShiftNow = "Shift";
        public const string ShiftLimit = "Limit";
        public const string RecentNone = "";
        public const string RecentBrakeZone = "BrakeZone";
        public const string RecentCoach = "Coach";
        public const string ToneNeutral = "Neutral";
        public const string ToneGood = "Good";
        public const string ToneWarn = "Warn";
        public const string ToneBad = "Bad";

        public static readonly DashboardView NoTelemetry = new DashboardView();
        public bool UpcomingAvailable { get; set; }
        /// <summary>
        /// A null view, or an age that is NaN, negative or above the limit, yields NoTelemetry;
        /// with a limit of 1000 ms, an age of 1500 ms does.
        /// </summary>
        public static DashboardView Current(DashboardView view, double ageMs, double maxAgeMs)
        { return view == null || double.IsNaN(ageMs) || ageMs < 0 || ageMs > maxAgeMs ? NoTelemetry : view; }
        public string Status { get; set; } = StatusNoTelemetry;
        public string StatusText { get; set; } = "No GT7 telemetry";
        public string UpcomingAction { get; set; } = "";
        public string UpcomingDetail { get; set; } = "";
        public string UpcomingHint { get; set; } = "Start GT7 and check the telemetry connection in SimHub";
        /// <summary>
        /// Numeric properties start at -1 so that an unknown value stays distinct from zero.
        /// </summary>
        public int UpcomingDistanceM { get; set; } = -1;
        public double UpcomingTimeS { get; set; } = -1;
        public int Rpm { get; set; } = -1;
        public int RpmPct { get; set; } = -1;
        public string ShiftState { get; set; } = ShiftUnavailable;
        public string Gear { get; set; } = "";
        public string RecentKind { get; set; } = RecentNone;
        public string RecentLabel { get; set; } = "";
        public string RecentText { get; set; } = "";
        public string RecentTone { get; set; } = ToneNeutral;
        public int RecentAgeS { get; set; } = -1;
    }

    public sealed class DashboardInputs
    {
        public double NowMs;
        public bool Paused, OnTrack = true;
        public CoachStatus Status;
        public bool HasReference;
        public BrakingLiveStatus Braking;
        public FeedbackStatus Feedback;
        public TelemetryChannels Channels;
        public double Rpm;
        public int Gear;
        public int MinAlertRpm, MaxAlertRpm;
        /// <summary>
        /// The next brake time starts as NaN and the cue index as -1 until they are set.
        /// </summary>
        public double NextBrakeInS = double.NaN;
        public int CueIndex = -1;
        public string ContextKey = "";
    }
}
