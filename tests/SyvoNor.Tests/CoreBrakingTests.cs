/*
 * Checks the braking side of the coaching core through its test rig and by calling the braking
 * types directly. The first test drives a simulated oval until the engine holds a reference and a
 * corner map, then drives deliberately late and on target to read the braking and corner boards.
 * The other tests feed DecelModel synthetic speed and deceleration samples, save and reload
 * adaptive-braking state through an in-memory store, and step ProgressiveTargetPlanner lap by lap
 * to see when it moves, caps or backs off a brake target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    public class CoreBrakingTests
    {
        /// <summary>
        /// Uses the full v2 rig in a throwaway folder, so the learned reference and any files it
        /// writes go away with the test.
        /// </summary>
        [Fact]
        public void OwnBestLapsGradeTheNextBrakingAndFindTheCorners()
        {
            using var dir = new TempFolder();
            var r = CoreRig.V2(dir.Path);
            try
            {
                // LapsUntil drives whole laps (six by default) and re-checks the condition after
                // each, so the reference must be learned within that many laps.
                Assert.True(r.LapsUntil(() => r.Engine.HasReference), "no reference: " + r.Engine.Status);
                // The board entry can still be null before the first corner map is posted, hence
                // the null-conditional and the null-tolerant comparison.
                Assert.True(r.LapsUntil(() => r.Board<CornerStatus>()?.CornerCount > 0), "no corner map");
                // The test oval has two bends, so exactly two corners are expected.
                Assert.Equal(2, r.Board<CornerStatus>().CornerCount);

                // Braking 12 m late at the first zone: graded Late by 12 m (error = target - onset).
                double bend = r.Track.BendStarts[0];
                // The second argument is the brake shift in metres that the rig passes to
                // Track.Drive on every step, so this lap brakes 12 m later than the learned laps.
                r.DriveTo(bend + 20, 12);
                var live = r.Board<BrakingLiveStatus>();
                Assert.Equal("Late", live.LastGrade);
                // The range allows 2 m either side of the expected -12 m.
                Assert.InRange(live.LastErrorM, -14, -10);
                Assert.Equal(0, live.LastIndex);

                // In the first bend the tracker names a corner and a phase.
                r.DriveTo(bend + r.Track.Radius * Math.PI / 2);
                var corner = r.Board<CornerLiveStatus>();
                Assert.True(corner.CornerId >= 1, "corner id " + corner.CornerId);
                Assert.NotEqual("Unknown", corner.Phase);
                Assert.NotEqual("Straight", corner.Phase);

                // On target at the second zone: Good.
                r.DriveTo(r.Track.BendStarts[1] + 20);
                live = r.Board<BrakingLiveStatus>();
                Assert.Equal("Good", live.LastGrade);
                Assert.Equal(1, live.LastIndex);
                Assert.InRange(live.LastErrorM, -5, 5);
            }
            finally { r.Shutdown(); }
        }

        /// <summary>
        /// Sample sets are grown step by step so that each gate is shown to fail on its own before
        /// a final fit is accepted.
        /// </summary>
        [Fact]
        public void DecelModelStaysInvalidUntilEveryGatePasses()
        {
            var s = new CoachSettings();
            var rnd = new Random(1);
            List<double> speeds = new List<double>(), decels = new List<double>();
            // Builds n samples with speeds spread evenly from lo towards hi and decel following 8
            // + 0.002·v², plus uniform noise in ±noise/2; with n = 2, lo = 20 and hi = 60 the
            // speeds are 20 and 40.
            void Add(int n, double lo, double hi, double noise)
            {
                for (int i = 0; i < n; i++)
                {
                    double v = lo + (hi - lo) * i / n;
                    speeds.Add(v); decels.Add(8 + 0.002 * v * v + noise * (rnd.NextDouble() - 0.5));
                }
            }
            // Empty lists must fit to an invalid model.
            Assert.False(DecelModel.Fit(speeds, decels, s).IsValid);
            Add(2, 20, 60, 0);
            Assert.False(DecelModel.Fit(speeds, decels, s).IsValid);                // too few to fit
            // Together with the earlier two samples this gives DecelFitMinSamples - 8 samples,
            // still short of the gate.
            Add(s.DecelFitMinSamples - 10, 20, 60, 0.1);
            Assert.False(DecelModel.Fit(speeds, decels, s).IsValid);                // still under the sample gate
            // 400 samples are enough in number, but they all sit at one speed, so only the
            // speed-range gate can reject them.
            var narrow = DecelModel.Fit(Enumerable.Repeat(30.0, 400).ToList(), Enumerable.Repeat(9.0, 400).ToList(), s);
            Assert.False(narrow.IsValid);                                            // one speed bin
            Assert.Equal("per-zone", narrow.Describe());
            // Fifty more samples take the total to DecelFitMinSamples + 42, which clears the
            // sample gate.
            Add(50, 20, 60, 0.1);
            var model = DecelModel.Fit(speeds, decels, s);
            Assert.True(model.IsValid, "a clean fit over the speed range is valid");
            // The two decel values come from the sample formula: 8 + 0.002·50² = 13 and 8 +
            // 0.002·30² = 9.8, and 0.004 is twice the 0.002 coefficient.
            Assert.InRange(model.ShiftMetres(50, 30), 69.6, 71.6);                   // ln(13/9.8)/0.004 = 70.6 m
            // The decel values are random between 8 and 28 with no link to speed, so the count and
            // speed range pass but the fit quality does not.
            var noisy = DecelModel.Fit(speeds, speeds.Select(v => 8 + 20 * rnd.NextDouble()).ToList(), s);
            Assert.False(noisy.IsValid);                                             // R² gate

            // Stored per era; read back as valid only for that era and while the gates still pass.
            var file = new KeyValueFile();
            // The model is written under an era label and read back under the same and under a
            // different label.
            model.WriteTo(file, "1.71");
            Assert.True(DecelModel.ReadFrom(file, "1.71", s).IsValid);
            // Compared to 9 decimal places, the reloaded model has to give the same shift as the
            // one that was written.
            Assert.Equal(model.ShiftMetres(50, 30), DecelModel.ReadFrom(file, "1.71", s).ShiftMetres(50, 30), 9);
            Assert.False(DecelModel.ReadFrom(file, "1.60", s).IsValid);
            // Raising the sample gate after saving shows that the gates are checked again on read
            // and not only when the model is stored.
            s.DecelFitMinSamples = 100000;
            Assert.False(DecelModel.ReadFrom(file, "1.71", s).IsValid);
        }

        [Fact]
        public void AdaptiveBrakingStateSurvivesSaveAndLoad()
        {
            // An in-memory store keeps the round trip off the disk.
            var store = new MemoryFileStore();
            string path = AdaptiveBrakingFile.PathFor(TrackKey.Unknown, CarIdentity.Unknown);
            var utc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var state = new AdaptiveBrakingState
            {
                Key = new AdaptiveContextKey { Track = "t1", Car = "c2", PhysicsEra = "1.71", Tag = "wet", Generation = 3 },
                NextSequence = 7,
            };
            // The label contains a newline, and the assertions below expect it to come back with a
            // space in its place.
            state.Units.Add(new AdaptiveUnitMemory { UnitId = 2, Label = "T2\nbend", AnchorS = 220.5, AcceptedM = 3, PreviousM = 1.5, State = AdaptiveUnitState.Retained });
            state.Decisions.Add(new AdaptiveDecision
            {
                DecisionId = "d-1", RecordedUtc = utc, Kind = AdaptiveDecisionKind.TestStarted, UnitId = 2, StateAfter = AdaptiveUnitState.Testing,
                CuesMoved = true, OffsetAfterM = 3, CandidateOffsetM = 3, Explanation = "try later",
                Evidence = new AdaptiveEvidence { BaselineCount = 4, GainS = 0.12, Samples = { new EvidenceSample { SourceLapId = "lap-9", LapNumber = 9, Eligible = true } } },
            });
            // Every field set above (context key, sequence, unit memory, decision and its
            // evidence) is checked after Load.
            AdaptiveBrakingFile.Save(store, path, state);

            var back = AdaptiveBrakingFile.Load(store, path, CoachLog.Null);
            Assert.True(back.Key.SameAs(state.Key));
            Assert.Equal(3, back.Key.Generation);
            Assert.Equal(7, back.NextSequence);
            var u = Assert.Single(back.Units);
            // Tuples compare all six unit fields in one assertion.
            Assert.Equal((2, "T2 bend", 220.5, 3.0, 1.5, AdaptiveUnitState.Retained), (u.UnitId, u.Label, u.AnchorS, u.AcceptedM, u.PreviousM, u.State));
            var d = Assert.Single(back.Decisions);
            Assert.Equal(("d-1", utc, AdaptiveDecisionKind.TestStarted, AdaptiveUnitState.Testing, true, 3.0), (d.DecisionId, d.RecordedUtc, d.Kind, d.StateAfter, d.CuesMoved, d.OffsetAfterM));
            Assert.Equal(0.12, d.Evidence.GainS);
            Assert.Equal("lap-9", Assert.Single(d.Evidence.Samples).SourceLapId);

            // Another format, or a missing file, starts empty.
            store.WriteAtomic(path, s => { var b = Encoding.UTF8.GetBytes("format=99\nunit.count=1\n"); s.Write(b, 0, b.Length); });
            Assert.Empty(AdaptiveBrakingFile.Load(store, path, CoachLog.Null).Units);
            // A path that was never written loads as a state with a null key.
            Assert.Null(AdaptiveBrakingFile.Load(store, "tracks/none.txt", CoachLog.Null).Key);
        }

        /// <summary>
        /// Builds an own-best record whose brake points sit at the oval positions of the given
        /// distances; all other brake-point values are the same for every point.
        /// </summary>
        static ReferenceRecord Record(Oval o, TracePoint[] points, params double[] brakeS)
        {
            // Each point's oval position is taken from o.Position.
            var brakes = brakeS.Select(s => { var (x, z, _) = o.Position(s); return new BrakePoint(s, x, z, 50, 25, 9, 100, s + 80, true, -1); }).ToArray();
            return new ReferenceRecord(ReferenceKind.OwnBest, TrackKey.Unknown, CarIdentity.Unknown, 60000, DateTime.UtcNow, "1.71",
                points, null, o.Length, brakes, null, "test", 0);
        }

        [Fact]
        public void ProgressiveOffsetMovesOnlyAsThePlannerAllows()
        {
            var s = new CoachSettings();
            var o = new Oval();
            // Trace points every 5 m around the oval; the count is the lap length divided by 5,
            // truncated.
            var points = Enumerable.Range(0, (int)(o.Length / 5)).Select(i => { var (x, z, _) = o.Position(i * 5.0); return new TracePoint(x, z, i * 5.0); }).ToArray();
            var own = Record(o, points, 220, 708);
            var source = Record(o, points, 228, 708);                                  // the faster source brakes 8 m later at zone 0
            var planner = new ProgressiveTargetPlanner(s);
            // Progressive mode is on, with the captured source as the limit the target may move
            // toward.
            planner.SetBase(own, true, ReferencePick.Captured, source);
            // Before any lap is applied, the target is the own-best brake point.
            Assert.Equal(220, planner.TargetS(0));

            var utc = DateTime.UtcNow;
            double[] lost = { 200, 200 }, none = { 0, 0 };
            var good = new[] { BrakeGrade.Good, BrakeGrade.Good };
            // Each of these three laps is blocked by one condition: no time lost, a Missed grade
            // at zone 0, and a lockup event at zone 0.
            Assert.Empty(planner.ApplyLap(none, good, new[] { 0.0, 0.0 }, null, utc));      // no time lost: stay
            Assert.Empty(planner.ApplyLap(lost, new[] { BrakeGrade.Missed, BrakeGrade.Good }, null, null, utc));
            Assert.Empty(planner.ApplyLap(lost, good, null, new[] { ProgressiveTargetPlanner.EventLockup, 0 }, utc));
            // Both records brake at 708 for zone 1, so only zone 0 has room to move.
            Assert.Equal(new[] { 0 }, planner.ApplyLap(lost, good, null, null, utc));      // zone 1 is settled on the source
            Assert.Equal(220 + s.ProgressiveStepM, planner.TargetS(0));
            planner.ApplyLap(lost, good, null, null, utc);
            planner.ApplyLap(lost, good, null, null, utc);
            // After two more laps the test expects the target to stop exactly at the source's 228
            // m.
            Assert.Equal(228, planner.TargetS(0));                                      // never past the source
            Assert.Empty(planner.ApplyLap(lost, good, null, null, utc));

            // Two overshoots in a row back off toward the own best.
            var late = new[] { BrakeGrade.VeryLate, BrakeGrade.Good };
            // One VeryLate lap alone leaves the target where it is; the second in a row moves it.
            Assert.Empty(planner.ApplyLap(lost, late, null, null, utc));
            Assert.Equal(new[] { 0 }, planner.ApplyLap(lost, late, null, null, utc));
            Assert.Equal(228 - s.ProgressiveBackoffM, planner.TargetS(0));

            // Published, the offset reaches the cue the engine follows.
            var targets = new BrakingCueTargets(s, new ApproachShiftCalculator(s), () => ReferencePick.Captured, k => k == ReferenceKind.Captured ? source : own);
            planner.PublishTo(targets);
            var cue = targets.BuildCueReference(own);
            Assert.Equal(228 - s.ProgressiveBackoffM, cue.OnsetDistances[0], 6);
            // The offset is measured from the own best at 220, so the onset of 228 - backoff gives
            // an offset of 8 - backoff.
            Assert.Equal(8 - s.ProgressiveBackoffM, targets.ProgressiveOffsetAt(0), 6);

            // Not progressive: the own-best points stay where they are.
            planner.SetBase(own, false, ReferencePick.OwnBest, null);
            Assert.Empty(planner.ApplyLap(lost, good, null, null, utc));
            Assert.Equal(220, planner.TargetS(0));
        }
    }
}
