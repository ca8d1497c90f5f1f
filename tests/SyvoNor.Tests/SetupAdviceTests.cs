/*
 * Tests the setup-advice core directly, without the plug-in: SetupRuleTable loaded from the rule
 * files copied to the output's SyvoNor/datapack folder, SetupAdvisor with SetupAdvisorAnalyzer fed
 * synthetic laps, and PowerCurve learning the rev limiter. Each lap carries a SymptomSet in its
 * AnalysisBag and goes to OnLapCompleted in a LapContext, and the analyzer's results are read back
 * from SetupStatus on a StatusBoard. Lap times are a base UTC time plus one minute per lap number,
 * so MarkApplied dated at the current lap counts only later laps as after the change.
 */
using System;
using System.IO;
using System.Linq;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>The setup advice core as SetupModule wires it: the shipped rule table, the advisor and its lap loop.</summary>
    public class SetupAdviceTests
    {
        static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "SyvoNor", "datapack");

        static SetupRuleTable ShippedRules(out string report) =>
            SetupRuleTable.Load(new DirectoryFileStore(Shipped), null, out report);

        [Fact]
        public void ShippedRulesLoadAndABadDownloadedFileIsReportedWithoutAnyOfItsRows()
        {
            using var tmp = new TempFolder();
            // A valid downloaded row with the shipped RuleId H-EU1, told apart by its Caveat
            // "downloaded".
            File.WriteAllText(tmp.Combine("setup_rules.csv"),
                "RuleId,Symptom,DrivenAxle,Setting,Direction,StepText,Need,Rank,Disputed,Caveat\n" +
                "H-EU1,EntryUndersteer,,AntiRollBarFront,Decrease,2,Free,1,0,downloaded\n");
            // Row 2 has a non-numeric Rank, so the whole file is rejected, X-1 included even
            // though it is well formed.
            File.WriteAllText(tmp.Combine("setup_rules_bad.csv"),
                "RuleId,Symptom,DrivenAxle,Setting,Direction,StepText,Need,Rank,Disputed,Caveat\n" +
                "X-1,MidUndersteer,,AntiRollBarRear,Increase,1,Free,0,0,\n" +
                "X-2,MidUndersteer,,AntiRollBarRear,Increase,1,Free,first,0,\n");

            var table = SetupRuleTable.Load(new DirectoryFileStore(Shipped), new DirectoryFileStore(tmp.Path), out string report);

            Assert.Equal(30, table.Rules.Count);   // 24 handling/aero + 6 gearing rows
            // The report names the file, the row and the bad value, and says the file was ignored.
            Assert.Contains("problem: downloaded setup_rules_bad.csv: row 2: bad Rank 'first' (file ignored)", report);
            Assert.DoesNotContain(table.Rules, r => r.RuleId.StartsWith("X-"));
            // Index 0 is the downloaded row, so the downloaded H-EU1 is in force.
            Assert.Equal("downloaded", table.For(SetupSymptom.EntryUndersteer, DrivenAxle.Unknown, SetupRegulation.Free)[0].Caveat);
            Assert.Equal("H-MU1", table.For(SetupSymptom.MidUndersteer, DrivenAxle.Unknown, SetupRegulation.Free).Single().RuleId);
            // Under Fixed regulation no rule answers entry understeer.
            Assert.Empty(table.For(SetupSymptom.EntryUndersteer, DrivenAxle.Unknown, SetupRegulation.Fixed));
            // The gearing rule is picked for a rear-driven car on the Free list.
            Assert.Equal("G-RL1", table.For(SetupSymptom.RevLimiterOnStraight, DrivenAxle.Rear, SetupRegulation.Free).Single().RuleId);
        }

        [Fact]
        public void PersistentSymptomGivesAdviceAndAChangeThatMakesItWorseAwaitsItsRevert()
        {
            var settings = new CoachSettings();
            var advisor = new SetupAdvisor(ShippedRules(out _), settings);
            var analyzer = new SetupAdvisorAnalyzer(advisor, settings);
            var board = new StatusBoard();
            var store = new MemoryFileStore();
            var car = new CarIdentity("car1234", 1234, "Test car", "Maker", CarCategory.Gr3, false);
            var utc = DateTime.UtcNow;
            int lapNumber = 0;
            // One clean 60 s lap with entry understeer of the given size at corner 1, and
            // optionally mid oversteer at corner 2. The trace and the lap's points are empty
            // because the analyzer reads the symptoms from the bag.
            void Lap(double entryUndersteerDeg, bool midOversteer = false)
            {
                var set = new SymptomSet();
                set.Add(new SymptomObservation(SetupSymptom.EntryUndersteer, 1, SetupPhase.Entry, SpeedBand.Low, 1, 1,
                    entryUndersteerDeg, double.NaN, AdviceConfidence.High, "T1 entry", TelemetryTier.C));
                if (midOversteer)
                    set.Add(new SymptomObservation(SetupSymptom.MidOversteer, 2, SetupPhase.Mid, SpeedBand.High, 1, 1,
                        3, double.NaN, AdviceConfidence.High, "T2 mid", TelemetryTier.C));
                var results = new AnalysisBag();
                results.Set(set);
                var trace = new LapTraceBuilder(settings).Finish();
                // The lap's time is utc plus lapNumber minutes, after the pre-increment.
                var lap = new LapRecord(++lapNumber, new CompletedLap(new TracePoint[0], new double[0], 1000, true), trace,
                    new LapObservations(), utc.AddMinutes(lapNumber), "1.71")
                { Flags = LapFlags.CleanMask, Track = TrackKey.FromCourse(1, "Oval"), Car = car, LapTimeMs = 60000 };
                analyzer.OnLapCompleted(new LapContext { Lap = lap, Results = results, Board = board, Store = store, Settings = settings });
            }

            Lap(2); Lap(2, midOversteer: true); Lap(2);   // mid oversteer on one lap only: not persistent
            var status = board.Get<SetupStatus>();
            // Only entry understeer, seen on all three laps, gives advice.
            var advice = Assert.Single(status.Advice);
            Assert.Equal("H-EU1", advice.Rule.RuleId);
            Assert.Equal(status.TopAdviceId, advice.Id);
            Assert.DoesNotContain("oversteer", status.HandlingSummary);

            // Dated at the last lap's time, so only the laps that follow are compared with the
            // ones before.
            analyzer.MarkApplied(advice.Id, utc.AddMinutes(lapNumber), "front bar -1");
            Assert.Equal("front bar -1", board.Get<SetupStatus>().PendingChange);
            // The symptom doubles from 2 to 4 degrees on three laps after the change, which gives
            // a Worse verdict.
            Lap(4); Lap(4); Lap(4);

            status = board.Get<SetupStatus>();
            Assert.StartsWith("front bar -1: Worse", status.VerifyText);
            // The pending change is cleared once judged; the advice waits for its revert and is
            // marked Reverted.
            Assert.Equal("", status.PendingChange);
            Assert.Equal("H-EU1", status.AwaitingRevertId);
            Assert.Equal(AdviceStatus.Reverted, Assert.Single(status.Advice).Status);
        }

        [Fact]
        public void NewDisputedAdviceIsProposedAndItsVerifiedFirstStepAwaitsTheSecond()
        {
            var settings = new CoachSettings();
            var analyzer = new SetupAdvisorAnalyzer(new SetupAdvisor(ShippedRules(out _), settings), settings);
            var board = new StatusBoard();
            var store = new MemoryFileStore();
            var utc = DateTime.UtcNow;
            int n = 0;
            // Each call adds three clean laps with the same braking instability at corner 1.
            void Laps(double brakingInstability)
            {
                for (int i = 0; i < 3; i++)
                {
                    var set = new SymptomSet();
                    set.Add(new SymptomObservation(SetupSymptom.BrakingInstability, 1, SetupPhase.Braking, SpeedBand.Low, 1, 1,
                        brakingInstability, double.NaN, AdviceConfidence.High, "T1 braking", TelemetryTier.C));
                    var results = new AnalysisBag();
                    results.Set(set);
                    var lap = new LapRecord(++n, new CompletedLap(new TracePoint[0], new double[0], 1000, true), new LapTraceBuilder(settings).Finish(),
                        new LapObservations(), utc.AddMinutes(n), "1.71") { Flags = LapFlags.CleanMask, LapTimeMs = 60000 };
                    analyzer.OnLapCompleted(new LapContext { Lap = lap, Results = results, Board = board, Store = store, Settings = settings });
                }
            }
            // Also asserts there is exactly one advice item.
            SetupAdvice Advice() => Assert.Single(board.Get<SetupStatus>().Advice);

            Laps(2);
            Assert.Equal("H-BI1", Advice().Rule.RuleId);   // disputed: one step each way
            Assert.Equal(AdviceStatus.Proposed, Advice().Status);   // the panel offers Applied/Skip
            analyzer.MarkApplied(Advice().Id, utc.AddMinutes(n), "step 1");
            // Instability falls from 2 to 0.5 after step 1.
            Laps(0.5);
            Assert.StartsWith("step 1: Improved", board.Get<SetupStatus>().VerifyText);
            Assert.Equal(AdviceStatus.Pending, Advice().Status);   // Applied (step 2)/Stop experiment
            analyzer.MarkApplied(Advice().Id, utc.AddMinutes(n), "step 2");
            // A further fall from 0.5 to 0.1 after step 2 is also Improved, and nothing stays
            // Pending.
            Laps(0.1);
            Assert.StartsWith("step 2: Improved", board.Get<SetupStatus>().VerifyText);
            Assert.DoesNotContain(board.Get<SetupStatus>().Advice, a => a.Status == AdviceStatus.Pending);
        }

        /// <summary>
        /// 120 samples at 60 Hz, 2 s in all. Samples 60 onward, flaggedSamples of them, sit at
        /// limiterRpm with bit 32 added to the flags; the others climb from 5000 rpm by 15 per
        /// sample.
        /// </summary>
        static LapTrace LimiterLap(CoachSettings settings, double limiterRpm, int flaggedSamples)
        {
            var b = new LapTraceBuilder(settings);
            for (int i = 0; i < 120; i++)
            {
                bool flagged = i >= 60 && i < 60 + flaggedSamples;
                var f = new TelemetryFrame
                {
                    SimTimeMs = i * 1000.0 / 60, PosX = i * 0.6, ThrottlePct = 100, ThrottleInputPct = 100, Gear = 6,
                    Rpm = flagged ? limiterRpm : 5000 + i * 15, RawFlags = flagged ? 9 | 32 : 9,
                    Channels = TelemetryChannels.Throttle | TelemetryChannels.ThrottleInput | TelemetryChannels.Rpm
                               | TelemetryChannels.Gear | TelemetryChannels.RawFlags,
                };
                // A steady 36 m/s for every sample.
                var d = new DerivedChannels { HorizontalSpeedMs = 36 };
                b.Append(in f, in d);
            }
            return b.Finish();
        }

        [Fact]
        public void PowerCurveLearnsTheLimiterFromTheFlagAndStartsOverWhenItMoves()
        {
            var settings = new CoachSettings();
            var curve = new PowerCurve();
            // Three flagged samples are too few to learn anything, so LimiterRpm stays NaN.
            Assert.False(curve.LearnLimiter(LimiterLap(settings, 7600, 3), settings));   // too few flagged samples
            Assert.True(double.IsNaN(curve.LimiterRpm));
            // Twenty samples are enough to learn 7600, yet the call returns false: here true is
            // returned only when a learnt limiter moves.
            Assert.False(curve.LearnLimiter(LimiterLap(settings, 7600, 20), settings));
            Assert.Equal(7600, curve.LimiterRpm);
            Assert.Equal(100, curve.LimiterFlagSharePct);
            // 8000 against 7600 is a 5.3 % change, above the 2 % in the comment, so the curve
            // starts over: 8000 rpm counted from these 20 samples alone.
            Assert.True(curve.LearnLimiter(LimiterLap(settings, 8000, 20), settings));   // ECU change: more than 2 %
            Assert.Equal(8000, curve.LimiterRpm);
            Assert.Equal(20, curve.LimiterSamples);
        }
    }
}
