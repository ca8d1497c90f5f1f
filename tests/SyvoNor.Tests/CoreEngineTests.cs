/*
 * Builds the coaching core as the plug-in joins it and drives it with synthetic 60 Hz frames from
 * the test oval. CoreRig holds the engine, services and analyzers. Its Step produces one frame
 * from the oval's speed and brake profile, passes it to the engine and advances distance, time and
 * lap counters. DriveTo, DriveLaps and LapsUntil build on Step. The tests use the rig for the v1
 * countdown, and separately exercise KeyValueFile parsing, FrameClock's frame verdicts and
 * TrackIdentifier cataloguing with in-memory stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>The core as SyvoNorPlugin.Init joins it (Telemetry, References and Braking modules' services), fed
    /// TelemetryFrames of the harness's oval as RawDataAdapter would fill them.</summary>
    public sealed class CoreRig : IBeepPlayer
    {
        public readonly Oval Track = new Oval();
        public readonly CoachSettings Settings = new CoachSettings();
        /// <summary>
        /// Every cue the engine plays through IBeepPlayer is recorded here for assertions.
        /// </summary>
        public readonly List<Cue> Beeps = new List<Cue>();
        public CoachEngine Engine;
        public CoachServices Services;
        public ReferenceManager References;
        public BrakingCueTargets Targets;
        public BrakingAnalyzer Braking;
        public CornerTracker Corners;
        public CornerAnalyzer CornerLaps;
        /// <summary>
        /// Lap and PacketId start at 1. LastLapMs and BestLapMs stay 0 until the first line
        /// crossing.
        /// </summary>
        public int Lap = 1, PacketId = 1, LastLapMs, BestLapMs;
        /// <summary>
        /// S is the distance along the current lap in metres. TimeMs and LapStartMs are on the
        /// rig's own frame clock, not the wall clock.
        /// </summary>
        public double TimeMs, S, LapStartMs;

        /// <summary>
        /// Only records the cue, so the tests can check what was played.
        /// </summary>
        public void Play(Cue cue) { Beeps.Add(cue); }

        /// <summary>v1: the fallback engine of SyvoNorPlugin.Init when EnableV2Pipeline is off.</summary>
        public static CoreRig V1() { var r = new CoreRig(); r.Engine = new CoachEngine(r.Settings, r); return r; }

        /// <summary>v2: CoachServices filled as TelemetryModule, ReferencesModule and BrakingModule do, then the
        /// braking and corner analyzers of BrakingModule and CornerModule.</summary>
        public static CoreRig V2(string dataRoot)
        {
            // Services stays null for v1 but is set here; Step uses that to decide whether to
            // drain the worker.
            var r = new CoreRig();
            var store = new DirectoryFileStore(dataRoot);
            var s = r.Services = new CoachServices
            {
                Worker = new BackgroundWorkQueue(CoachLog.Null, 16), Store = store, Profiles = new ProfileStore(store),
                Log = CoachLog.Null, Board = new StatusBoard(),
            };
            // References and Services are set on each other, so the manager is built with s before
            // s.References is assigned.
            r.References = new ReferenceManager(r.Settings, DataPack.Empty, new ReferenceStore(store), s.Profiles,
                new FingerprintIndex(store), new RobustBrakePointSource(), CoachLog.Null, s);
            s.References = r.References;
            // The physics era is taken from the empty data pack at the current UTC time.
            s.PhysicsEra = DataPack.Empty.Eras.EraAt(DateTime.UtcNow);
            var refs = r.References;
            // Cue targets read the manager lazily: the pick and the record for each kind are
            // looked up at call time. Kinds other than Captured and Composite resolve to the own
            // best.
            r.Targets = new BrakingCueTargets(r.Settings, new ApproachShiftCalculator(r.Settings), () => refs.EffectivePick,
                kind => kind == ReferenceKind.Captured ? refs.Captured : kind == ReferenceKind.Composite ? refs.Composite : refs.OwnBest);
            r.Targets.ImportedRecord = () => refs.Imported;
            r.Braking = new BrakingAnalyzer(r.Settings, r.Targets);
            s.CueTargets = r.Targets;
            r.Engine = new CoachEngine(r.Settings, r, s);
            r.Corners = new CornerTracker(r.Settings);
            r.CornerLaps = new CornerAnalyzer(r.Settings, r.Corners, key => null);
            // All three analyzers are registered with the engine in this order.
            foreach (var a in new CoachAnalyzer[] { r.Braking, r.Corners, r.CornerLaps }) r.Engine.AddAnalyzer(a);
            var engine = r.Engine;
            // Captures the engine local so the braking analyzer can ask it for a cue rebuild.
            r.Braking.RequestCueRebuild = () => engine.RequestCueRebuild();
            return r;
        }

        /// <summary>
        /// Throttle is 0 whenever brake is above 0 and 100 otherwise. Velocity is split into X and
        /// Z from the heading. The PacketId channel flag makes FrameClock judge frames by id.
        /// </summary>
        public static TelemetryFrame Frame(double t, int pid, double x, double z, double heading, double speed, double brake, int lap, int lastLapMs)
        {
            return new TelemetryFrame
            {
                TimestampMs = t, PacketId = pid, PosX = x, PosZ = z, SpeedMs = speed, BrakePct = brake, LapCount = lap, LastLapMs = lastLapMs,
                OnTrack = true, RawFlags = 9, CarCode = 1234, Rpm = 6000, Gear = 4, ThrottlePct = brake > 0 ? 0 : 100,
                VelX = Math.Cos(heading) * speed, VelZ = Math.Sin(heading) * speed,
                Channels = TelemetryChannels.PacketId | TelemetryChannels.Velocity | TelemetryChannels.Throttle | TelemetryChannels.Rpm
                    | TelemetryChannels.Gear | TelemetryChannels.RawFlags | TelemetryChannels.CarCode | TelemetryChannels.HostReplayFlags,
            };
        }

        /// <summary>One 60 Hz frame of the oval's line; at the line the lap count goes up and the lap and best lap times are reported, as the game does.</summary>
        public void Step(double brakeShiftM = 0)
        {
            // The oval gives speed and brake for the current distance, with brakeShiftM moving the
            // braking point.
            var (v, b) = Track.Drive(S, brakeShiftM);
            var (x, z, h) = Track.Position(S);
            // The frame carries the lap count and last lap time from before this step; a line
            // crossing shows up from the next frame on.
            var f = Frame(TimeMs, PacketId++, x, z, h, v, b, Lap, LastLapMs); f.BestLapMs = BestLapMs; Engine.Update(f);
            // One frame is 1000/60 ms, and at v m/s the car covers v/60 metres in it.
            TimeMs += 1000.0 / 60; S += v / 60;
            if (S < Track.Length) return;
            // Subtracting the length keeps the overshoot past the line, and the first completed
            // lap also becomes the best lap.
            S -= Track.Length; LastLapMs = (int)(TimeMs - LapStartMs); BestLapMs = BestLapMs == 0 ? LastLapMs : Math.Min(BestLapMs, LastLapMs); LapStartMs = TimeMs; Lap++;
            // Queued background work is drained after each lap so that lap results are in place
            // before the next frame.
            Services?.Worker.Drain(10000);
        }

        /// <summary>
        /// Also stops at the line, so a target past the lap end ends the drive at the start of the
        /// next lap.
        /// </summary>
        public void DriveTo(double s, double shift = 0) { int lap = Lap; while (Lap == lap && S < s) Step(shift); }
        public void DriveLaps(int laps, double shift = 0) { int target = Lap + laps; while (Lap < target) Step(shift); }

        /// <summary>Drives laps until the condition holds (at most <paramref name="laps"/>).</summary>
        public bool LapsUntil(Func<bool> condition, int laps = 6, double shift = 0)
        {
            // The condition is checked before each lap, so nothing is driven if it already holds;
            // the result is the last check.
            for (int i = 0; i < laps && !condition(); i++) DriveLaps(1, shift);
            return condition();
        }

        /// <summary>
        /// Returns whatever the engine's board holds for T, which may be null.
        /// </summary>
        public T Board<T>() where T : class => Engine.Board.Get<T>();
        public void Shutdown() => Engine.Shutdown();
    }

    public class CoreEngineTests
    {
        /// <summary>
        /// Asserts that the countdown shrinks on the approach and that a Long cue is played near
        /// the first brake zone.
        /// </summary>
        static void CountsDownBeforeFirstZone(CoreRig r)
        {
            // The first zone starts BrakeZoneM before the end of the first straight.
            double zone = r.Track.Straight - r.Track.BrakeZoneM;
            r.DriveTo(zone - 150);
            double early = r.Engine.NextBrakeIn;
            // Clearing here means the Long cue has to be played between 60 m before the zone and 5
            // m into it.
            r.Beeps.Clear();
            r.DriveTo(zone - 60);
            double later = r.Engine.NextBrakeIn;
            Assert.True(early > later && later > 0, $"NextBrakeIn {early} then {later}, status {r.Engine.Status}");
            r.DriveTo(zone + 5);
            Assert.Contains(Cue.Long, r.Beeps);
        }

        [Fact]
        public void V1EngineLearnsOwnBestAndCountsDownToTheNextBrake()
        {
            // The v1 rig has no services, so Step skips the worker drain.
            var r = CoreRig.V1();
            Assert.True(r.LapsUntil(() => r.Engine.HasReference), "v1 learned no reference: " + r.Engine.Status);
            // One more lap once the reference exists, so the countdown is checked on a lap that
            // starts with it.
            r.DriveLaps(1);
            CountsDownBeforeFirstZone(r);
        }

        [Fact]
        public void KeyValueFileSkipsDamagedLinesAndRoundTripsValues()
        {
            var store = new MemoryFileStore();
            store.WriteAtomic("a.txt", s =>
            {
                // Header, key-less, empty-key and binary lines should be dropped. "  n = 42 " is
                // trimmed to key n, and the later n=43 replaces its value. bad=x is kept as a key
                // with a non-numeric value.
                var b = Encoding.UTF8.GetBytes("# header\nnoequals\n=novalue\n  n = 42 \nd=1.5\nbad=x\nflag=true\nn=43\n\u0000\u0001garbage\n");
                s.Write(b, 0, b.Length);
            });
            var f = KeyValueFile.Load(store, "a.txt");
            // Keys keep the order of their first appearance.
            Assert.Equal(new[] { "n", "d", "bad", "flag" }, f.Keys);
            Assert.Equal(43, f.GetInt("n", 0));
            // A value that does not parse falls back to the default.
            Assert.Equal(7, f.GetInt("bad", 7));
            Assert.Equal(-1.0, f.GetDouble("missing", -1.0));

            var utc = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            // 0.1 + 0.2 checks exact double round-tripping. "a=b" checks that a value may contain
            // '='. Removing bad checks deletion.
            f.Set("d", 0.1 + 0.2); f.Set("text", "a=b"); f.SetUtc("when", utc); f.Remove("bad");
            // The header spans two lines, and neither line may come back as a key.
            f.Save(store, "b.txt", "two\nlines");
            var g = KeyValueFile.Load(store, "b.txt");
            // New keys are added after the existing ones in the order they were set.
            Assert.Equal(new[] { "n", "d", "flag", "text", "when" }, g.Keys);
            Assert.Equal(0.1 + 0.2, g.GetDouble("d", 0));
            Assert.Equal("a=b", g.GetString("text", ""));
            Assert.True(g.GetBool("flag", false));
            Assert.Equal(utc, g.GetUtc("when", DateTime.MinValue));
            Assert.Empty(KeyValueFile.Load(store, "none.txt").Keys);
        }

        [Fact]
        public void FrameClockTellsDuplicateGapAndResetFrames()
        {
            var settings = new CoachSettings();
            var clock = new FrameClock(settings);
            TelemetryFrame F(double t, int pid, double x) { var f = CoreRig.Frame(t, pid, x, 0, 0, 50, 0, 1, 0); return f; }
            double dt = 1000.0 / 60;
            // Ids 10 and 11 arrive one frame apart; the repeat of 11 must not advance sim time.
            var a = F(0, 10, 0); Assert.Equal(FrameVerdict.First, clock.Process(ref a));
            var b = F(dt, 11, 1); Assert.Equal(FrameVerdict.Fresh, clock.Process(ref b));
            var dup = F(2 * dt, 11, 1); Assert.Equal(FrameVerdict.Duplicate, clock.Process(ref dup));
            Assert.Equal(0, dup.DtS); Assert.Equal(b.SimTimeMs, dup.SimTimeMs);
            // Id 13 skips 12, so sim time moves two frame periods past b and DtS is that span in
            // seconds.
            var gap = F(3 * dt, 13, 3); Assert.Equal(FrameVerdict.Gap, clock.Process(ref gap));
            Assert.Equal(b.SimTimeMs + 2 * dt, gap.SimTimeMs, 6); Assert.Equal(2 * dt / 1000, gap.DtS, 6);
            // An id that goes backwards, or one that jumps more than MaxPacketGapFrames ahead,
            // resets the clock.
            var back = F(4 * dt, 5, 4); Assert.Equal(FrameVerdict.Reset, clock.Process(ref back));
            var far = F(5 * dt, 5 + settings.MaxPacketGapFrames + 1, 5); Assert.Equal(FrameVerdict.Reset, clock.Process(ref far));

            // Without packet ids: the same payload again is a duplicate; a wall-clock jump is a reset.
            var c2 = new FrameClock(settings);
            // Without the PacketId flag the clock has only time and payload to go on.
            TelemetryFrame N(double t, double x) { var f = F(t, 0, x); f.Channels &= ~TelemetryChannels.PacketId; return f; }
            var n0 = N(0, 0); c2.Process(ref n0);
            // Time moved on, but the position is the same as n0, so this counts as a duplicate.
            var n1 = N(dt, 0); Assert.Equal(FrameVerdict.Duplicate, c2.Process(ref n1));
            // n1 was a duplicate, so two frame periods have passed since the last fresh frame and
            // this is a gap.
            var n2 = N(2 * dt, 1); Assert.Equal(FrameVerdict.Gap, c2.Process(ref n2));
            var n5 = N(3 * dt, 2); Assert.Equal(FrameVerdict.Fresh, c2.Process(ref n5));
            // A 5-second jump, and then time going backwards, are each expected to reset.
            var n3 = N(3 * dt + 5000, 2.5); Assert.Equal(FrameVerdict.Reset, c2.Process(ref n3));
            var n4 = N(dt, 3); Assert.Equal(FrameVerdict.Reset, c2.Process(ref n4));
        }

        /// <summary>A lap of the oval (scaled) as a lap trace at 60 Hz.</summary>
        static LapTrace OvalTrace(Oval o, out CompletedLap geometry)
        {
            var xs = new List<float>(); var zs = new List<float>(); var ts = new List<float>(); var ss = new List<float>(); var vs = new List<float>();
            var pts = new List<TracePoint>();
            double t = 0;
            for (double s = 0; s < o.Length; s += o.FastMs / 60, t += 1.0 / 60)
            {
                var (x, z, _) = o.Position(s);
                xs.Add((float)x); zs.Add((float)z); ts.Add((float)t); ss.Add((float)s); vs.Add((float)o.FastMs);
                pts.Add(new TracePoint(x, z, s));
            }
            // The lap geometry reuses the same points with an empty second array.
            geometry = new CompletedLap(pts.ToArray(), new double[0], o.Length, true);
            return new LapTrace(new LapTraceColumns
            {
                Count = xs.Count, SampleHz = 60, Channels = TelemetryChannels.Velocity,
                X = xs.ToArray(), Z = zs.ToArray(), TimeS = ts.ToArray(), OwnS = ss.ToArray(), SpeedMs = vs.ToArray(),
            });
        }

        static LapRecord CleanLap(Oval o)
        {
            var trace = OvalTrace(o, out var geometry);
            // CleanMask flags mark the lap as clean for the identifier.
            return new LapRecord(1, geometry, trace, new LapObservations(), DateTime.UtcNow, "1.71") { Flags = LapFlags.CleanMask };
        }

        [Fact]
        public void TrackIdentifierCataloguesAndTellsTwoTracksApart()
        {
            var settings = new CoachSettings();
            // A fresh in-memory fingerprint index means both ovals start uncatalogued.
            var ids = new TrackIdentifier(null, new FingerprintIndex(new MemoryFileStore()), settings);
            var small = new Oval();
            var big = new Oval { Straight = 500, Radius = 90 };

            // The first lap of a new layout is expected to come back only Provisional.
            var a = ids.OnLapCompleted(CleanLap(small), ids.Generation, out bool stale);
            Assert.False(stale);
            Assert.Equal(TrackMatchQuality.Provisional, a.Quality);
            Assert.False(a.Key.IsUnknown);
            var b = ids.OnLapCompleted(CleanLap(big), ids.Generation, out stale);
            Assert.False(b.Key.IsUnknown);
            Assert.NotEqual(a.Key, b.Key);

            Assert.Equal(a.Key, ids.Identify(OvalTrace(small, out _)).Key);
            // A trace of an already catalogued layout is expected to identify as Confirmed.
            Assert.Equal(TrackMatchQuality.Confirmed, ids.Identify(OvalTrace(small, out _)).Quality);
            Assert.Equal(b.Key, ids.Identify(OvalTrace(big, out _)).Key);
            // An oval with a different shape that was never catalogued must stay unknown.
            Assert.True(ids.Identify(OvalTrace(new Oval { Straight = 900, Radius = 40 }, out _)).Key.IsUnknown);

            // A stale generation changes nothing.
            int gen = ids.Generation;
            // Passing an older generation marks the result stale, and the generation must not
            // move.
            ids.OnLapCompleted(CleanLap(small), gen - 1, out stale);
            Assert.True(stale);
            Assert.Equal(gen, ids.Generation);
        }
    }
}
