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
            double early = h.Prop<double>("NextBrakeIn");
            h.DriveTo(h.Track.Straight - h.Track.BrakeZoneM - 60);
            double later = h.Prop<double>("NextBrakeIn");
            Assert.True(early > later && later > 0, $"NextBrakeIn {early} then {later}");
        }
    }
}
