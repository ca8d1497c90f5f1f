namespace SyvoNor.Core;

/// <summary>Per-lap summary.</summary>
internal sealed class GaLapSummary
{
    public int TopGear;

    // Optional: a lap recorded before these existed stays NaN/null and cannot drive anything.
    public double LongestStraightM = double.NaN;
    public double TopSpeedKmh = double.NaN;
    public double HighSpeedShare = double.NaN;
    public bool? TerminalSpeedReached;
}

/// <summary>Result of evaluating the gearing on a straight.</summary>
internal sealed class GaStraightResult
{
    public double EndRpm;
    public double EndSpeedKmh;
    public int GearAtEnd;
    public double SecondsFlat;
    public bool Terminal;
    public bool TopGearTooLong;
    public double Headroom;
    public bool BoundFromAlert;
}

/// <summary>A straight where the driver is flat out, possibly continuing across the lap seam.</summary>
internal sealed class GaStraightRun
{
    public int StartIndex;
    /// <summary>
    /// Both indices are inclusive, and LengthM is the distance between them plus any wrapped tail.
    /// </summary>
    public int EndIndex;
    public double LengthM;

    /// <summary>Start of the part that continues from the end of the lap, or -1 when the run does not wrap.</summary>
    public int TailStartIndex = -1;

    /// <summary>
    /// A wrapped run covers its own span plus every index from the tail start to the last sample of
    /// the lap.
    /// </summary>
    public bool Contains(int i)
        => (i >= StartIndex && i <= EndIndex) || (TailStartIndex >= 0 && i >= TailStartIndex);
}
