/*
 * Keeps the current lap's elapsed seconds. It uses the game's lap clock when that channel is
 * present and non-negative, and otherwise the frame's calculated lap time. It holds the last value
 * on paused, loading or duplicate frames.
 */
namespace SyvoNor.Core
{
    public sealed class DashboardLapClock
    {
        private double _last = double.NaN;
        public string Source { get; private set; } = "Unavailable";
        public void Reset() { _last = double.NaN; Source = "Unavailable"; }

        public double Read(FrameContext ctx)
        {
            if (ctx.Verdict == FrameVerdict.Reset) { Reset(); return double.NaN; }
            if (ctx.Frame.Paused || ctx.Frame.Loading || ctx.IsDuplicate) return _last;
            bool gameTime = (ctx.Frame.Channels & TelemetryChannels.CurrentLapTime) != 0 && ctx.Frame.CurrentLapMs >= 0;
            double value = gameTime ? ctx.Frame.CurrentLapMs / 1000.0 : ctx.LapTimeS;
            // A value that is not finite, is negative, or falls more than 0.01 s below the last
            // accepted value is treated as a clock reset. It yields NaN and leaves _last
            // unchanged.
            if (!DashboardTiming.Finite(value) || value < 0 || (DashboardTiming.Finite(_last) && value < _last - .01))
            { Source = "Unavailable: clock reset"; return double.NaN; }
            Source = gameTime ? "Game lap clock" : "Calculated frame clock"; return _last = value;
        }
    }
}
