/*
 * Describes a track's gate positions as fractions of a lap and checks them: they are valid only
 * for the matching track, version 1 or higher, and 1 to 12 strictly increasing fractions ending
 * exactly at 1, such as 0.3, 0.7, 1.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core;

public sealed class DashboardGateConfiguration
{
    public string TrackKey { get; set; } = "";
    public int Version { get; set; } = 1;
    public double[] Fractions { get; set; } = Array.Empty<double>();
    public bool ValidFor(string track)
    {
        if (string.IsNullOrEmpty(track) || TrackKey != track || Version < 1 || Fractions == null || Fractions.Length < 1 || Fractions.Length > 12) return false;
        double previous = 0;
        foreach (var f in Fractions) { if (!DashboardTiming.Finite(f) || f <= previous || f > 1) return false; previous = f; }
        return previous == 1;
    }
    /// <summary>
    /// Round-trip formatting keeps fractions that differ only slightly distinct, as in
    /// "T/v2/0.5,1".
    /// </summary>
    public string Identity => TrackKey + "/v" + Version + "/" + string.Join(",", (Fractions ?? Array.Empty<double>()).Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
}
