/*
 * Drives the harness oval with Lapper and checks what the coaching analyzers publish: spoken
 * messages, corner times and bests, throttle and brake technique, adaptive braking and the message
 * filter. Lapper sends full GT7 frames with trail braking, coasting, throttle ramps, steering and
 * wheel speeds. It keeps its own lap clock in simulated time and drains the plug-in's lap worker
 * after each batch of laps, so properties are read after the lap is processed. Most tests first
 * drive four laps, then change the line.
 */
using System;
using System.IO;
using System.Linq;
using GameReaderCommon;
using GTReader;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>
    /// Laps on the harness oval with the full GT7 pedal and wheel inputs the coaching analyzers read:
    /// clutch engaged, wheels rolling, throttle on both channels, the brake trailed into each bend and
    /// the throttle picked up after the apex.
    /// </summary>
    sealed class Lapper
    {
        /// <summary>
        /// TyreRadius turns speed into wheel rate, and TrailM is the distance over which the brake
        /// fades inside a bend. CoastThrottle is the part throttle held until pickup, and RampM is
        /// the distance from pickup to full throttle.
        /// </summary>
        const double TyreRadius = 0.33, TrailM = 20, CoastThrottle = 15, RampM = 40;
        readonly PluginHarness _h;
        /// <summary>
        /// Simulated time at which the current lap began; LastLapMs is taken from it at each line
        /// crossing.
        /// </summary>
        double _lapStartMs;

        public Lapper(PluginHarness h) { _h = h; _lapStartMs = h.TimeMs; }

        public void Frame(double v, double brake, double throttle, double steer, bool lockFront = false)
        {
            var (x, z, heading) = _h.Track.Position(_h.S);
            // The wheel rate is v / TyreRadius, so at 33 m/s every wheel reads 100 and no slip
            // shows. With lockFront, the fronts read 0 while braking above 50 %.
            float omega = (float)(v / TyreRadius), front = lockFront && brake > 50 ? 0f : omega;
            // Flags 9 and no GameReplay make these live frames. Both throttle channels carry the
            // same value, scaled from 0–100 to 0–255.
            var packet = new GTPacket
            {
                PacketId = _h.PacketId++, Flags = 9, CarCode = _h.CarCode, EngineRPM = 6000, CurrentGear = 4, SuggestedGear = 15,
                Position = new GTVector((float)x, 0, (float)z),
                Velocity = new GTVector((float)(Math.Cos(heading) * v), 0, (float)(Math.Sin(heading) * v)),
                Throttle = (byte)(throttle * 2.55), ThrottleFiltered = (byte)(throttle * 2.55), BrakeFiltered = (byte)(brake * 2.55),
                ClutchEngagement = 1, WheelRotation = (float)steer, WheelSteeringAngle = new[] { (float)steer / 4, (float)steer / 4 }, Wheel_RevPerSecond = new[] { front, front, omega, omega },
                Tire_Radius = Enumerable.Repeat((float)TyreRadius, 4).ToArray(),
            };
            var status = new StatusDataBase
            {
                RawData = packet, SpeedKmh = v * 3.6, Brake = brake, Throttle = throttle, CurrentLap = _h.Lap,
                LastLapTime = TimeSpan.FromMilliseconds(_h.LastLapMs), Rpms = 6000, Gear = "4",
            };
            var data = new GameData { GameName = _h.GameName, GameRunning = true, NewData = status };
            _h.Plugin.DataUpdate(_h.Manager, ref data);
            // Simulated time moves by one 60 Hz frame per call, whatever the wall clock does.
            _h.TimeMs += 1000.0 / 60;
            _h.S += v / 60;
        }

        /// <summary>One frame of the line; shifts move the brake point of bend 1 / bend 2 and the throttle pickup.</summary>
        public void Step(double shift1 = 0, double shift2 = 0, double pickupShiftM = 0, bool lockFront = false)
        {
            // shift1 applies until 200 m before bend 2 and shift2 from there on, so each bend's
            // braking can be moved on its own.
            double s = _h.S, shift = s < _h.Track.BendStarts[1] - 200 ? shift1 : shift2;
            var (v, brake) = _h.Track.Drive(s, shift);
            double throttle = brake > 0 ? 0 : 100, steer = 0;
            // Inside a bend, which spans πR metres (half a circle of the track radius), these
            // lines replace the Drive values.
            foreach (double bend in _h.Track.BendStarts)
            {
                double into = s - bend, pickup = Math.PI * _h.Track.Radius / 2 + pickupShiftM;
                if (into < 0 || into >= Math.PI * _h.Track.Radius) continue;
                // Steering ramps to 0.4 over the first 9 m, so 4 m in gives 0.5 × 0.4 = 0.2.
                steer = Math.Min(1, (into + 1) / 10) * 0.4;
                // The brake falls linearly from 100 to 0 over TrailM, so 5 m in gives 75 %.
                brake = into < TrailM ? 100 * (1 - into / TrailM) : 0;
                // Throttle is 0 through the trail and holds CoastThrottle until the pickup at a
                // quarter circle plus pickupShiftM. It then ramps over RampM, so 20 m after pickup
                // gives 15 + 85 × 20 / 40 = 57.5 %.
                throttle = into < TrailM ? 0 : into < pickup ? CoastThrottle
                    : Math.Min(100, CoastThrottle + (100 - CoastThrottle) * (into - pickup) / RampM);
            }
            Frame(v, brake, throttle, steer, lockFront);
            if (_h.S < _h.Track.Length) return;
            // The lap time is the simulated time since the last crossing. It is stored before Lap
            // rises, so the new lap's frames carry it.
            _h.S -= _h.Track.Length; _h.LastLapMs = (int)(_h.TimeMs - _lapStartMs); _lapStartMs = _h.TimeMs; _h.Lap++;
        }

        /// <summary>Drives whole laps, then lets the plug-in's lap worker finish them.</summary>
        public void Laps(int laps, double shift1 = 0, double shift2 = 0, double pickupShiftM = 0, bool lockFront = false)
        {
            int target = _h.Lap + laps;
            while (_h.Lap < target) Step(shift1, shift2, pickupShiftM, lockFront);
            // Settle runs after the laps, so properties read straight after Laps reflect the
            // finished lap.
            Settle();
        }

        public void Settle()
        {
            for (int i = 0; i < 120; i++) Step();   // the lap is closed a little after the line
            // Drain waits up to 30 s for the lap worker, and the test fails here if it does not
            // finish.
            Assert.True(_h.Plugin.Context.Engine.Services.Worker.Drain(30000), "lap worker did not finish");
        }

        /// <summary>Drives on until the condition holds (wall-clock rules such as the feedback gaps need real time).</summary>
        public bool Until(Func<bool> condition, int seconds = 20)
        {
            // The limit is wall-clock time; the 1 ms sleep every 30 packets lets real time pass
            // while frames stream.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Step();
                if (_h.PacketId % 30 == 0) System.Threading.Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>
        /// Stops at s, or when the lap number changes, so a target past the line cannot run on
        /// through the next lap.
        /// </summary>
        public void DriveTo(double s) { int lap = _h.Lap; while (_h.Lap == lap && _h.S < s) Step(); }
    }

    [Collection("Plugin")]
    public class CoachingJobTests
    {
        /// <summary>
        /// The line said when a faster own lap replaces the reference.
        /// </summary>
        const string NewBest = "New best lap, reference updated";

        [Fact]
        public void SpokenCoachingReachesTheQueueAndAnswersRepeatMuteAndVerbosity()
        {
            using var h = new PluginHarness();
            var car = new Lapper(h);
            car.Laps(3);
            Assert.Equal("Medium", h.Prop<string>("Verbosity"));
            Assert.Equal("", h.Prop<string>("LastMessage"));   // the new-best line is praise: held back at Medium
            h.Action("CycleVerbosity");
            car.Step();
            Assert.Equal("All", h.Prop<string>("Verbosity"));

            car.Laps(1, shift1: 10, shift2: 10);   // braking later: a new own best, now said at All
            Assert.True(car.Until(() => h.Prop<string>("LastMessage") == NewBest), "last message: " + h.Prop("LastMessage"));

            car.DriveTo(h.Track.Straight - 40);       // mid braking zone: radio silence
            Assert.True(h.Prop<bool>("FeedbackBlackout"));
            // The pending count during the blackout is the base for checking that a repeat joins
            // the queue.
            int waiting = h.Prop<int>("MessagesPending");
            h.Action("RepeatLastMessage");
            car.Step();
            // Repeat adds exactly one message while feedback is blacked out.
            Assert.Equal(waiting + 1, h.Prop<int>("MessagesPending"));

            h.Action("ToggleFeedbackMute");
            car.Step();
            Assert.True(h.Prop<bool>("FeedbackMuted"));
            // Even when muted, the queue drains back to its earlier count, and the repeated line
            // is then the last message.
            Assert.True(car.Until(() => h.Prop<int>("MessagesPending") == waiting), "the repeat was never delivered");
            Assert.Equal(NewBest, h.Prop<string>("LastMessage"));
        }

        [Fact]
        public void CornerCoachingMeasuresEachCornerAgainstTheReference()
        {
            using var h = new PluginHarness();
            var car = new Lapper(h);
            car.Laps(4);
            // The oval's two bends give two corners.
            Assert.Equal(2, h.Prop<int>("CornerCount"));

            car.Laps(1, shift1: -30, shift2: -30);
            // Braking 30 m early in both bends must cost more than 100 ms in the corner reported.
            Assert.True(h.Prop<double>("LastCornerTimeDeltaMs") > 100, "delta " + h.Prop("LastCornerTimeDeltaMs"));
            Assert.Contains("braked 30 m early", h.Prop<string>("LastCornerSummary"));
            Assert.True(h.Prop<double>("WorstCornerLossMs") > 0);
        }

        [Fact]
        public void CornerBestsComposeTheTheoreticalLapAndResetClearsThem()
        {
            using var h = new PluginHarness();
            var car = new Lapper(h);
            car.Laps(4);
            int theoretical = h.Prop<int>("CornerBestsLapMs");
            Assert.True(theoretical > 0, "no theoretical lap");

            car.Laps(1, shift1: 20, shift2: -40);   // later into bend 1, early into bend 2: slower lap, one better corner
            Assert.True(h.Prop<int>("CornerBestsCount") >= 1 && h.Prop<int>("LastLapCornerBests") >= 1,
                $"bests {h.Prop("CornerBestsCount")}, this lap {h.Prop("LastLapCornerBests")}");
            // The faster bend-1 time lowers the sum of corner bests, giving a positive gain.
            Assert.True(h.Prop<int>("CornerBestsLapMs") < theoretical && h.Prop<double>("CornerBestsGainMs") > 0);
            // The bests are kept in exactly one file.
            Assert.Single(Directory.GetFiles(PluginHarness.DataRoot, "cornerbests.gtbcb", SearchOption.AllDirectories));

            h.Action("ResetCornerBests");
            car.Laps(1);
            // After the reset and one lap, no bests are held and the file is gone.
            Assert.Equal(0, h.Prop<int>("CornerBestsCount"));
            Assert.Empty(Directory.GetFiles(PluginHarness.DataRoot, "cornerbests.gtbcb", SearchOption.AllDirectories));
        }

        [Fact]
        public void ThrottleCoachingComparesThePickupWithTheReference()
        {
            using var h = new PluginHarness();
            var car = new Lapper(h);
            car.Laps(4);
            car.Laps(1, shift1: -30, pickupShiftM: 20);   // turn 1 loses most, so it is the corner reported
            double pickup = h.Prop<double>("LastThrottlePickupDeltaM");
            // Picking up 20 m later than the reference reads as a delta between 10 and 30 m.
            Assert.InRange(pickup, 10, 30);
            Assert.InRange(h.Prop<double>("LastThrottleSmoothness"), 0, 1);
            Assert.InRange(h.Prop<double>("LapFullThrottlePct"), 30, 80);
            Assert.InRange(h.Prop<double>("LapCoastingPct"), 0, 50);
            // The rear wheels turn at exactly v / TyreRadius, so no wheelspin can be seen.
            Assert.Equal(0, h.Prop<int>("LapWheelspinEvents"));
        }

        [Fact]
        public void BrakeTechniqueMeasuresTrailPeakReleaseAndLockups()
        {
            using var h = new PluginHarness();
            var car = new Lapper(h);
            car.Laps(4);
            // With the brake trailed over TrailM = 20 m into each bend, the measured trail falls
            // between 10 and 30 m.
            Assert.InRange(h.Prop<double>("LastTrailDistanceM"), 10, 30);
            Assert.Equal(100, h.Prop<double>("LastBrakePeakPct"));
            // The linear release from 100 % gives a smoothness above 0.9.
            Assert.True(h.Prop<double>("LastReleaseSmoothness") > 0.9, "release " + h.Prop("LastReleaseSmoothness"));
            Assert.Equal(0, h.Prop<int>("LapLockupEvents"));

            // Front wheels at rest under heavy braking must register lockups.
            car.Laps(1, lockFront: true);
            Assert.True(h.Prop<int>("LapLockupEvents") > 0);
        }

        [Fact]
        public void AdaptiveBrakingObservesTheCornerUnitsAndResetIsRecorded()
        {
            using var h = new PluginHarness();
            var car = new Lapper(h);
            // Before any lap, the state is Waiting.
            Assert.Equal("Waiting", h.Prop<string>("AdaptiveBrakingState"));
            car.Laps(4);
            Assert.Equal("Observe", h.Prop<string>("AdaptiveBrakingMode"));
            Assert.Equal("Observing", h.Prop<string>("AdaptiveBrakingState"));
            // One unit per bend.
            Assert.Equal(2, h.Prop<int>("AdaptiveBrakingUnits"));
            int decisions = h.Prop<int>("AdaptiveBrakingDecisionCount");

            h.Action("AdaptiveBrakingReset");
            car.Settle();
            // The reset adds one decision of kind Reset and leaves no unit adjusted.
            Assert.Equal(decisions + 1, h.Prop<int>("AdaptiveBrakingDecisionCount"));
            Assert.Equal("Reset", h.Prop<string>("AdaptiveBrakingLastDecisionKind"));
            Assert.Equal(0, h.Prop<int>("AdaptiveBrakingAdjusted"));
        }
        [Fact]
        public void SavedCornerBestsAndAdaptiveDecisionsComeBackAfterARestart()
        {
            // Not in a using, because End must run before the second harness reopens the same data
            // with keepData.
            var h = new PluginHarness();
            var car = new Lapper(h);
            car.Laps(4);
            // The same lap as the corner-bests test, giving at least one best to save.
            car.Laps(1, shift1: 20, shift2: -40);
            h.Action("AdaptiveBrakingReset");
            car.Settle();
            int decisions = h.Prop<int>("AdaptiveBrakingDecisionCount");
            Assert.True(h.Prop<int>("CornerBestsSourceLaps") >= 1 && decisions >= 1);
            h.End();
            using var again = new PluginHarness(keepData: true);
            // The reopened plug-in is driven three laps before its loaded bests and decisions are
            // checked.
            new Lapper(again).Laps(3);
            Assert.True(again.Prop<int>("CornerBestsSourceLaps") >= 1, "corner bests not reloaded");
            Assert.True(again.Prop<int>("CornerBestsCount") >= 1);
            Assert.True(again.Prop<int>("AdaptiveBrakingDecisionCount") >= decisions, "adaptive decisions not reloaded");
        }

        [Fact]
        public void SwitchedOffCoachingPublishesNoMeasures()
        {
            using var h = new PluginHarness();
            var car = new Lapper(h);
            car.Laps(4);
            Assert.True(h.Prop<int>("CornerBestsLapMs") > 0 && h.Prop<double>("LastBrakePeakPct") > 0);
            var s = h.Plugin.Settings;   // what the panels' boxes set
            // The live settings object is changed while the plug-in runs. The next lap then
            // publishes −1 for these measures and Off for adaptive braking.
            s.CornerReferencesEnabled = s.ThrottleCoachingEnabled = s.BrakeTechniqueEnabled = false;
            s.AdaptiveBrakingMode = SyvoNor.Core.AdaptiveBrakingMode.Off;
            car.Laps(1);
            Assert.Equal(-1, h.Prop<int>("CornerBestsLapMs"));
            Assert.Equal(-1, h.Prop<double>("LapFullThrottlePct"));
            Assert.Equal(-1, h.Prop<double>("LastBrakePeakPct"));
            Assert.Equal("Off", h.Prop<string>("AdaptiveBrakingState"));
        }

        sealed class SilentPlayer : SyvoNor.Core.FeedbackPlayer
        {
            /// <summary>
            /// Every message is ready at once, lasts zero time and the player is never busy, so the
            /// queue count depends only on the verbosity filter.
            /// </summary>
            public override void Prepare(SyvoNor.Core.FeedbackMessage m) { }
            public override bool IsReady(SyvoNor.Core.FeedbackMessage m) => true;
            public override double DurationMs(SyvoNor.Core.FeedbackMessage m) => 0;
            public override void Play(SyvoNor.Core.FeedbackMessage m) { }
            public override void PlayEarcon(SyvoNor.Core.Earcon e) { }
            public override bool IsBusy => false;
            public override void Stop() { }
            public override string StatusText => "";
        }

        [Fact]
        public void CoachingAmountDecidesWhichMessagesAreQueued()
        {
            // Builds a message from a priority, a key flag and a coaching flag; the text made from
            // them differs for each of the four.
            SyvoNor.Core.FeedbackMessage Message(SyvoNor.Core.FeedbackPriority p, bool key, bool coaching = true) =>
                new SyvoNor.Core.FeedbackMessage(p + "/" + key + "/" + coaching, SyvoNor.Core.FeedbackTopic.CornerEntry, p, key, -1, 1,
                    "text", "text", 0, 20000, SyvoNor.Core.FeedbackWindow.Any, SyvoNor.Core.Earcon.None, coaching);
            // The same four messages are queued at each level from Off to All, expecting 0, 2, 3
            // and 4.
            foreach (var (amount, queued) in new[] { (SyvoNor.Core.FeedbackVerbosity.Off, 0), (SyvoNor.Core.FeedbackVerbosity.KeyCorrections, 2),
                (SyvoNor.Core.FeedbackVerbosity.Medium, 3), (SyvoNor.Core.FeedbackVerbosity.All, 4) })
            {
                // A new queue for each level, so counts do not carry over from one level to the
                // next.
                var queue = new SyvoNor.Core.FeedbackQueue(new SyvoNor.Core.CoachSettings { FeedbackVerbosity = amount }, new SilentPlayer(), null);
                queue.Enqueue(Message(SyvoNor.Core.FeedbackPriority.Correction, true));
                queue.Enqueue(Message(SyvoNor.Core.FeedbackPriority.Advice, false));
                queue.Enqueue(Message(SyvoNor.Core.FeedbackPriority.Praise, false));
                // The fourth message is info that is not coaching.
                queue.Enqueue(Message(SyvoNor.Core.FeedbackPriority.Info, false, coaching: false));
                Assert.True(queued == queue.PendingCount, amount + ": " + queue.PendingCount);
            }
        }
    }
}
