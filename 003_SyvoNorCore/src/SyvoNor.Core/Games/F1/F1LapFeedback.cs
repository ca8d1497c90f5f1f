namespace SyvoNor.Core.Games.F1
{
/// <summary>One spoken or displayed result for a finished F1 lap.</summary>
public sealed class F1LapFeedback
{
    public string Text { get; }
    public int Lap { get; }
    public string SourceLapId { get; }
    public bool NewReference { get; }

    /// <summary>
    /// Stores the arguments as given; nothing is checked, so text or id may be null.
    /// </summary>
    public F1LapFeedback(string text, int lap, string id, bool best)
    {
        Text = text;
        Lap = lap;
        SourceLapId = id;
        NewReference = best;
    }
}
}
