/*
 * Checks braking feedback against a reference built from earlier clean laps: the countdown to the
 * next brake zone, and the grade of each braking. Both tests drive until HasReference, then move
 * with DriveTo to chosen distances, which can shift the brake point.
 */
using System.Linq;
using System.Threading;
using SyvoNor.Plugin;
using Xunit;

namespace SyvoNor.Tests
{
    [Collection("Plugin")]
    public class BrakingJobTests
    {
        [Fact]
        public void AfterACleanLapTheNextBrakeCountsDownBeforeTheFirstZone()
        {
            using var h = new PluginHarness();
            h.DriveLaps(2);
            Assert.True(h.DriveUntil(() => h.Prop<bool>("HasReference")), "no reference after a clean lap: " + h.Prop("Status"));
            h.DriveLaps(1);
            h.DriveTo(h.Track.Straight - h.Track.BrakeZoneM - 150);
            // NextBrakeIn is read 150 m and 60 m before the first zone starts; it must fall
            // between the two readings and still be positive.
            double early = h.Prop<double>("NextBrakeIn");
            h.DriveTo(h.Track.Straight - h.Track.BrakeZoneM - 60);
            double later = h.Prop<double>("NextBrakeIn");
            Assert.True(early > later && later > 0, $"NextBrakeIn {early} then {later}");
        }

        [Fact]
        public void EachBrakeZoneIsGradedAgainstTheReferenceBrakePoint()
        {
            using var h = new PluginHarness();
            var braking = h.Plugin.Modules.OfType<BrakingModule>().Single();
            h.DriveLaps(2);
            Assert.True(h.DriveUntil(() => h.Prop<bool>("HasReference")), "no reference: " + h.Prop("Status"));
            // Frames come faster than in the game: let the worker finish each lap before the next is graded.
            void LapDone()
            {
                h.DriveLaps(1); h.DriveTo(100);
                int lap = h.Lap - 1;
                // Waits up to 20 s for the worker to publish the summary of the lap just finished,
                // the one before h.Lap.
                Assert.True(SpinWait.SpinUntil(() => braking.LapStatus?.LapNumber == lap, 20000), "lap " + lap + " not summarised");
            }
            void Zone(int zone, double shiftM, string grade, double errorM)
            {
                h.DriveTo(h.Track.BendStarts[zone] + 40, shiftM);
                Assert.Equal(grade, h.Prop("LastBrakeGrade"));
                // A shift of +10 m brakes later and gives error −10, and −25 gives +25. The error
                // has the opposite sign to the shift, checked within 1.5 m.
                Assert.InRange(h.Prop<double>("LastBrakeErrorM"), errorM - 1.5, errorM + 1.5);
                Assert.Equal(zone, h.Prop<int>("LastBrakeIndex"));
            }
            LapDone();
            Zone(0, 10, "Late", -10);
            Zone(1, -25, "VeryEarly", 25);
            LapDone();
            Assert.Equal(0, h.Prop<double>("LapBrakeGoodPct"));
            Zone(0, 0, "Good", 0);
            Zone(1, -8, "Early", 8);
            LapDone();
            // Good at 0 m and Early at 8 m give one good zone of two, which is 50 %.
            Assert.Equal(50, h.Prop<double>("LapBrakeGoodPct"));
        }
    }
}
