/*
 * Bundles one frame of dashboard state into a read-only object. It holds the timing and pitbox
 * snapshots, the cue list, the context, state, clock, gate and reference strings, the lap, speed
 * and lap-time figures, the track and car, and the hit, miss, played, skipped and failed counters.
 * The constructor sets every value once, and get-only properties expose them.
 */
using System.Collections.Generic;

namespace SyvoNor.Core;

public sealed class DashboardTelemetrySnapshot
{
    /// <summary>
    /// Arguments are assigned by position, with elapsed going to ElapsedS and speed going to
    /// SpeedKmh. Many neighbouring parameters share a type, so swapped arguments still compile.
    /// </summary>
    public DashboardTelemetrySnapshot(DashboardTimingSnapshot timing, DashboardPitboxSnapshot pitbox, IReadOnlyList<DashboardCueEvent> cues, string context, string state, string clock, string gates, string reference, double elapsed, int bestMs, int lastMs, int speed, int lap, string track, string car, int hits, int misses, int played, int skipped, int failed)
    { Timing = timing; Pitbox = pitbox; Cues = cues; Context = context; State = state; Clock = clock; Gates = gates; Reference = reference; ElapsedS = elapsed; BestMs = bestMs; LastMs = lastMs; SpeedKmh = speed; Lap = lap; Track = track; Car = car; Hits = hits; Misses = misses; Played = played; Skipped = skipped; Failed = failed; }
    public DashboardTimingSnapshot Timing { get; }
    public DashboardPitboxSnapshot Pitbox { get; }
    public IReadOnlyList<DashboardCueEvent> Cues { get; }
    public string Context { get; }
    public string State { get; }
    public string Clock { get; }
    public string Gates { get; }
    public string Reference { get; }
    public double ElapsedS { get; }
    public int BestMs { get; }
    public int LastMs { get; }
    public int SpeedKmh { get; }
    public int Lap { get; }
    public string Track { get; }
    public string Car { get; }
    public int Hits { get; }
    public int Misses { get; }
    public int Played { get; }
    public int Skipped { get; }
    public int Failed { get; }
}
