/*
 * Synthesises GT7 packets for the harness oval and pushes one 60 Hz frame at a time through
 * DataUpdate, advancing the harness distance, clock and lap counter itself. Speeds, lateral load,
 * yaw rate, steering, gear and rpm all derive from the distance around the oval, so a test chooses
 * only the extra understeer angle and whether top gear hits the limiter. The tests drive lap by
 * lap and poll after each one for setup properties the plug-in publishes from its worker.
 */
using System;
using GameReaderCommon;
using GTReader;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>
    /// Laps on the harness oval with the handling and engine channels GT7 sends: yaw rate, sway,
    /// road-wheel and steering-wheel angle, wheel speeds, rpm, gear, gear ratios and the limiter flag.
    /// Bend 1 is taken at 17-23 m/s, bend 2 at 27-33 m/s; each bend ramps its lateral load in and out.
    /// </summary>
    internal sealed class SetupLaps
    {
        /// <summary>
        /// RpmPerMs is rpm per m/s in gears 1 to 6; top gear's 190 puts the 7600 rpm limiter at 40
        /// m/s.
        /// </summary>
        const double Wheelbase = 2.6, HalfTrack = 0.8, TyreRadius = 0.33, LimiterRpm = 7600;
        static readonly double[] RpmPerMs = { 600, 450, 350, 280, 230, 190 };

        /// <summary>Drives whole laps. <paramref name="understeerDeg"/> is the extra road-wheel angle at the
        /// end of each bend's entry (steering rising while the yaw rate lags); <paramref name="limiter"/>
        /// holds top gear on the rev limiter at the end of both straights.</summary>
        public void Drive(int laps, double understeerDeg = 0, bool limiter = false)
        {
            // Step advances h.Lap when the car crosses the line, which ends the loop.
            for (int target = h.Lap + laps; h.Lap < target;) Step(understeerDeg, limiter);
        }

        private readonly PluginHarness h;
        /// <summary>
        /// Harness time at the last line crossing; it starts at 0.
        /// </summary>
        private double _lapStartMs;
        public SetupLaps(PluginHarness harness) { h = harness; }

        void Step(double understeerDeg, bool limiter)
        {
            var o = h.Track;
            // b1 and b2 are where the two bends start; lb is a half circle. With Straight 100 and
            // Radius 30, lb is about 94.2, b1 100 and b2 about 294.2.
            double s = h.S, lb = Math.PI * o.Radius, b1 = o.Straight, b2 = 2 * o.Straight + lb;
            double v, ay = 0, extra = 0, throttle = 60, brake = 0;
            if (s >= b1 && s < b1 + lb || s >= b2 && s < b2 + lb)
            {
                // p runs from 0 to 1 through the bend while the speed rises by 6 m/s, 17 to 23 in
                // bend 1 and 27 to 33 in bend 2.
                double p = (s - (s < b2 ? b1 : b2)) / lb;
                v = (s < b2 ? 17 : 27) + 6 * p;
                // g ramps the load in over the first 30 % and out over the last 30 %: p 0.15 gives
                // 0.5. At p 0.5 in bend 1, v is 20 and ay is 5 + 400/200 = 7 m/s².
                double g = Math.Min(1, Math.Min(p, 1 - p) / 0.3);
                ay = g * (5 + v * v / 200);
                double e = understeerDeg * Math.PI / 180;
                // The extra angle is zero while g is under 0.5, reaches the full value at p 0.3
                // and falls back to zero by p 0.4. At p 0.225, g is 0.75 and extra is half the
                // angle.
                extra = p < 0.3 ? e * Math.Max(0, (g - 0.5) / 0.5) : p < 0.4 ? e * (0.4 - p) / 0.1 : 0;
            }
            else
            {
                // first is the straight from bend 2's exit round the line to bend 1; d is the
                // distance since the bend exit and end the distance left to the next bend.
                bool first = s >= b2 + lb || s < b1;
                double d = first ? (s >= b2 ? s - b2 - lb : s + o.Length - b2 - lb) : s - b1 - lb;
                double end = first ? o.Straight - d : o.Straight - d;
                // Accelerating from the exit speed, 33 or 23 m/s, at 1 m/s², or 3 m/s² with the
                // limiter so that 40 m/s is reached before braking.
                double up = Math.Sqrt(Math.Pow(first ? 33 : 23, 2) + 2 * (limiter ? 3 : 1) * d);
                // Braking curve at 6 m/s² down to the next bend's entry speed; the car brakes
                // wherever this curve is below the acceleration curve.
                double down = Math.Sqrt(Math.Pow(first ? 17 : 27, 2) + 12 * end);
                v = Math.Min(Math.Min(up, down), LimiterRpm / RpmPerMs[5]);
                if (down < up) { brake = 100; throttle = 0; } else throttle = 100;
            }
            // The oval turns clockwise in GT7's heading sense: yaw rate and steering are negative.
            double r = -ay / v, steer = -(Wheelbase * ay / v / v + extra);
            int gear = 6;
            // The lowest gear under 7000 rpm, else gear 6. At 40 m/s no gear qualifies (gear 6
            // gives 7600), so gear 6 at 7600 rpm raises bit 32.
            for (int k = 1; k <= 6; k++) if (v * RpmPerMs[k - 1] <= 7000) { gear = k; break; }
            double rpm = Math.Min(v * RpmPerMs[gear - 1], LimiterRpm);
            ushort flags = (ushort)(rpm >= LimiterRpm ? 9 | 32 : 9);

            var (x, z, heading) = o.Position(s);
            // The wheels on the two sides run at v ∓ yaw rate × half track, each divided by the
            // tyre radius.
            double wl = (v - r * HalfTrack) / TyreRadius, wr = (v + r * HalfTrack) / TyreRadius;
            var packet = new GTPacket
            {
                PacketId = h.PacketId++, Flags = flags, CarCode = h.CarCode, EngineRPM = (float)rpm, CurrentGear = (byte)gear,
                SuggestedGear = 15, MaxAlertRPM = (short)LimiterRpm, MinAlertRPM = 6500,
                Position = new GTVector((float)x, 0, (float)z),
                Velocity = new GTVector((float)(Math.Cos(heading) * v), 0, (float)(Math.Sin(heading) * v)),
                AngularVelocity = new GTVector(0, (float)r, 0), Sway = (float)(-v * r),
                Throttle = (byte)(throttle * 2.55), ThrottleFiltered = (byte)(throttle * 2.55), BrakeFiltered = (byte)(brake * 2.55),
                WheelRotation = (float)(steer * 12), WheelSteeringAngle = new[] { (float)steer, (float)steer }, WheelBase = (float)Wheelbase,
                Wheel_RevPerSecond = new[] { (float)wl, (float)wr, (float)wl, (float)wr },
                Tire_Radius = new[] { (float)TyreRadius, (float)TyreRadius, (float)TyreRadius, (float)TyreRadius },
                Tire_SusHeight = new[] { 0.1f, 0.1f, 0.1f, 0.1f }, BodyHeight = 0.1f,
            };
            // Ratios relative to top gear: 1.0 in sixth, about 3.16 in first.
            for (int k = 0; k < 6; k++) packet.GearRatios[k] = (float)(RpmPerMs[k] / RpmPerMs[5] * 1.0);
            var status = new StatusDataBase
            {
                RawData = packet, SpeedKmh = v * 3.6, Brake = brake, Throttle = throttle, CurrentLap = h.Lap,
                LastLapTime = TimeSpan.FromMilliseconds(h.LastLapMs), Rpms = rpm, Gear = gear.ToString(),
            };
            var data = new GameData { GameName = h.GameName, GameRunning = true, NewData = status };
            h.Plugin.DataUpdate(h.Manager, ref data);
            h.TimeMs += 1000.0 / 60;
            h.S += v / 60;
            if (h.S < o.Length) return;
            // On crossing the line the leftover distance carries into the new lap, and the lap
            // time is the harness clock since the last crossing.
            h.S -= o.Length; h.LastLapMs = (int)(h.TimeMs - _lapStartMs); _lapStartMs = h.TimeMs; h.Lap++;
        }
    }

    [Collection("Plugin")]
    public class SetupJobTests
    {
        /// <summary>Drives laps until the condition holds (the plug-in finishes laps on its worker).</summary>
        static bool LapsUntil(SetupLaps laps, Func<bool> condition, int maxLaps, double understeerDeg = 0, bool limiter = false)
        {
            for (int i = 0; i < maxLaps; i++)
            {
                laps.Drive(1, understeerDeg, limiter);
                for (int k = 0; k < 20 && !condition(); k++) System.Threading.Thread.Sleep(25);
                if (condition()) return true;
            }
            return false;
        }

        [Fact]
        public void EntryUndersteerGivesShippedSetupAdviceAndTheAppliedChangeIsVerified()
        {
            using var h = new PluginHarness();
            h.Track.Straight = 100; h.Track.Radius = 30;   // short laps: verification counts laps started after the change
            var laps = new SetupLaps(h);
            // Up to 10 laps with 4 degrees of extra road-wheel angle at bend entry.
            Assert.True(LapsUntil(laps, () => h.Prop<int>("SetupAdviceCount") > 0, 10, understeerDeg: 4),
                "no setup advice: " + h.Prop("HandlingSummary"));
            string top = h.Prop<string>("TopSetupAdvice");
            Assert.StartsWith("Anti-roll bar, front: -1 (entry understeer", top);   // H-EU1 of setup_rules.csv
            Assert.Contains("entry understeer", h.Prop<string>("HandlingSummary"));

            // Marks the top advice as applied.
            h.Action("SetupAdviceApplied");
            Assert.True(LapsUntil(laps, () => h.Prop<string>("SetupPendingChange").Length > 0, 1), "the applied advice is not pending");
            System.Threading.Thread.Sleep(h.LastLapMs);   // the next lap starts, in wall time, after the change
            // These laps use the default of 0 degrees, so the laps after the change lose the
            // understeer and the verdict is Improved.
            Assert.True(LapsUntil(laps, () => h.Prop<string>("SetupVerifyState").Contains(": Improved"), 6),
                "no verdict: " + h.Prop("SetupVerifyState"));
            Assert.Equal("", h.Prop<string>("SetupPendingChange"));
        }

        [Fact]
        public void SteeringWithinTheLinearBalanceGivesNoAdvice()
        {
            using var h = new PluginHarness();
            new SetupLaps(h).Drive(8, understeerDeg: 0.5);   // below the 1 degree excess threshold
            // Gives the worker time to finish the last lap before the counts are read.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(0, h.Prop<int>("SetupAdviceCount"));
            Assert.Equal("", h.Prop<string>("HandlingSummary"));
        }

        [Fact]
        public void TopGearOnTheRevLimiterGivesGearingAdviceAndTheLimiterRpm()
        {
            using var h = new PluginHarness();
            var laps = new SetupLaps(h);
            // Up to 10 laps holding top gear on the limiter at the end of both straights.
            Assert.True(LapsUntil(laps, () => h.Prop<string>("GearingAdvice").Length > 0, 10, limiter: true),
                "no gearing advice: " + h.Prop("HandlingSummary") + "; hits " + h.Prop("LapRevLimiterHits") + ", limiter " + h.Prop("LimiterRpm"));
            Assert.StartsWith("Top speed (automatically adjusted): 10 km/h longer (rev limiter on the straight", h.Prop<string>("GearingAdvice"));
            Assert.True(h.Prop<int>("LapRevLimiterHits") > 0);
            // The learnt limiter equals the 7600 rpm at which the laps raise the flag.
            Assert.Equal(7600, h.Prop<double>("LimiterRpm"));
        }
    }
}
