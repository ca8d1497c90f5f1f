using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// All setup rule CSV files of one folder pair, read per folder
    /// (bundled then downloaded, later files win a RuleId clash).
    /// A missing folder or unreadable file costs only that file.
    /// </summary>
    public sealed class SetupRuleTable
    {
        /// <summary>The rule file names probed when a store cannot list its
        /// files.</summary>
        internal static readonly string[] KnownFiles = new[]
        {
            "setup_rules.csv", "setup_rules_gearing.csv",
        };

        private readonly List<SetupRule> _rules;

        /// <summary>The merged table. Null inputs and repeated RuleIds are
        /// tolerated (later wins), so the constructor never throws on data.</summary>
        public SetupRuleTable(IEnumerable<SetupRule> rules)
        {
            // Maps each RuleId to its slot in _rules, so a repeated RuleId replaces the earlier
            // rule in place and keeps the earlier position.
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            _rules = new List<SetupRule>();
            if (rules != null)
            {
                foreach (var r in rules)
                {
                    // Null entries are dropped silently and leave no gap.
                    if (r == null)
                        continue;
                    // A later rule with the same RuleId wins but takes the first one's slot; the
                    // first position stays fixed.
                    if (index.TryGetValue(r.RuleId, out var at))
                        _rules[at] = r;
                    else
                    {
                        index[r.RuleId] = _rules.Count;
                        _rules.Add(r);
                    }
                }
            }
            // Wraps _rules rather than copying it, so Rules and For read the same single list.
            Rules = new ReadOnlyCollection<SetupRule>(_rules);
        }

        /// <summary>The merged table across both folders plus the load report.
        /// Never throws.</summary>
        public static SetupRuleTable Load(FileStore bundled, FileStore downloaded,
                                          out string report)
        {
            var lines = new List<string>();
            // merged holds the latest rule per RuleId, while order records only the first
            // sighting. A downloaded rule that overrides a bundled one therefore sits where the
            // bundled one was.
            var merged = new Dictionary<string, SetupRule>(StringComparer.Ordinal);
            var order = new List<string>();
            // Bundled loads first so downloaded files, read second, win every RuleId clash.
            LoadFolder(bundled, "bundled", merged, order, lines);
            LoadFolder(downloaded, "downloaded", merged, order, lines);
            var rows = new List<SetupRule>();
            foreach (var id in order)
                rows.Add(merged[id]);
            // The total is known only after both folders are read, so it goes in at the top
            // afterwards.
            lines.Insert(0, "Setup rules: " + rows.Count + " loaded");
            report = string.Join("\n", lines);
            // The rows are already unique by RuleId, so the constructor's own dedupe changes
            // nothing here.
            return new SetupRuleTable(rows);
        }

        public IList<SetupRule> Rules { get; }

        /// <summary>
        /// The rules for one symptom, for a car's driven axle and the
        /// session's regulation situation, best rank first.
        /// </summary>
        public IList<SetupRule> For(SetupSymptom symptom, DrivenAxle axle,
                                    SetupRegulation regulation)
        {
            var list = new List<SetupRule>();
            foreach (var rule in _rules)
            {
                // All three filters must pass: same symptom, an axle match and the regulation's
                // narrowing.
                if (rule.Symptom == symptom && MatchesAxle(rule.DrivenAxle, axle)
                    && Allows(regulation, rule))
                {
                    list.Add(rule);
                }
            }
            // Sorting happens after filtering, and each call builds a new list, so callers never
            // see _rules reordered.
            list.Sort(CompareRank);
            return list.AsReadOnly();
        }

        /// <summary>Best rank first; RuleId breaks ties, so the order never
        /// depends on the platform's sort otherwise.</summary>
        internal static int CompareRank(SetupRule a, SetupRule b)
        {
            // Lower Rank sorts first. With Rank 1 and Rank 3, Rank 1 comes first.
            var c = a.Rank.CompareTo(b.Rank);
            // List.Sort is not stable, so the ordinal RuleId tiebreak keeps equal ranks in a fixed
            // order independent of culture. "R10" sorts before "R2".
            return c != 0 ? c : string.CompareOrdinal(a.RuleId, b.RuleId);
        }

        /// <summary>A car with an unknown driven axle only gets rules written
        /// for any axle or for rear-wheel drive.</summary>
        internal static bool MatchesAxle(DrivenAxle ruleAxle, DrivenAxle carAxle)
        {
            // Rule axle against car axle: an Unknown rule fits every car. A Rear rule fits rear,
            // all-wheel and unknown cars. Front and All rules fit only the same axle. A Front rule
            // never reaches an unknown car.
            switch (ruleAxle)
            {
                case DrivenAxle.Unknown:
                    return true;
                case DrivenAxle.Rear:
                    return carAxle == DrivenAxle.Rear || carAxle == DrivenAxle.All
                        || carAxle == DrivenAxle.Unknown;
                case DrivenAxle.Front:
                    return carAxle == DrivenAxle.Front;
                case DrivenAxle.All:
                    return carAxle == DrivenAxle.All;
                // Any rule axle value not listed here matches no car.
                default:
                    return false;
            }
        }

        /// <summary>Regulation narrowing: which rules the session's regulation
        /// situation still lets through.</summary>
        public static bool Allows(SetupRegulation regulation, SetupRule rule)
        {
            // A value not listed below, including a free setup, lets every rule through.
            switch (regulation)
            {
                // Only gearing-need rules are held, and only when their setting is not suspension
                // or differential. A gearing-need rule on LSD initial torque still passes.
                case SetupRegulation.SuspensionDiffBrakeBalance:
                    return rule.Need != RegulationNeed.Gearing
                           || IsSuspensionOrDifferential(rule.Setting);
                case SetupRegulation.BrakeBalanceOnly:
                    // Only rules needing brake balance, or applicable in the race, pass.
                    return rule.Need == RegulationNeed.BrakeBalance
                           || rule.Need == RegulationNeed.InRace;
                case SetupRegulation.Fixed:
                    // With a fixed setup only rules applicable in the race remain.
                    return rule.Need == RegulationNeed.InRace;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The suspension and differential settings that stay adjustable in the
        /// SuspensionDiffBrakeBalance situation. Settings left out count as not adjustable there.
        /// </summary>
        internal static bool IsSuspensionOrDifferential(SetupSetting setting)
        {
            switch (setting)
            {
                case SetupSetting.AntiRollBarFront:
                case SetupSetting.AntiRollBarRear:
                case SetupSetting.CompressionFront:
                case SetupSetting.CompressionRear:
                case SetupSetting.ExpansionFront:
                case SetupSetting.ExpansionRear:
                case SetupSetting.NaturalFrequencyFront:
                case SetupSetting.NaturalFrequencyRear:
                case SetupSetting.LsdInitialFront:
                case SetupSetting.LsdInitialRear:
                case SetupSetting.LsdAccelFront:
                case SetupSetting.LsdAccelRear:
                case SetupSetting.LsdBrakeFront:
                case SetupSetting.LsdBrakeRear:
                case SetupSetting.TorqueDistribution:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Adds one folder's rule files to the merged table; names the
        /// files in every problem line.</summary>
        private static void LoadFolder(FileStore store, string label,
                                       Dictionary<string, SetupRule> merged,
                                       List<string> order, List<string> lines)
        {
            if (store == null)
            {
                // A missing folder adds one report line and contributes nothing, without a problem
                // line.
                lines.Add(label + ": no folder");
                return;
            }
            string[] names;
            try
            {
                names = store.List("", "setup_rules*.csv");
            }
            catch (Exception ex)
            {
                lines.Add("  problem: " + label + ": cannot list files ("
                          + ex.Message + ")");
                // A listing failure is recorded, then falls through to probing like an empty
                // listing.
                names = new string[0];
            }
            if (names == null || names.Length == 0)
                // A store without directory listing still may hold the known
                // files: probe by name before declaring the folder empty.
                names = Probe(store);
            // Probe never returns null, so names is non-null from here on.
            if (names.Length == 0)
            {
                lines.Add(label + ": no setup_rules*.csv");
                return;
            }
            // Tracks RuleIds from earlier files of this folder only. Overrides across folders are
            // expected and are not reported.
            var seenHere = new HashSet<string>(StringComparer.Ordinal);
            foreach (var file in names)
            {
                string text;
                try
                {
                    using (var s = store.OpenRead(file))
                    using (var reader = new StreamReader(s, Encoding.UTF8))
                        text = reader.ReadToEnd();
                }
                catch (Exception ex)
                {
                    // An unreadable file is reported and skipped, and the folder's other files
                    // still load.
                    lines.Add("  problem: " + label + " " + file + ": unreadable ("
                              + ex.Message + ")");
                    continue;
                }
                var fileLines = new List<string>();
                // The label plus file name is passed so the parser's own problem lines name their
                // file.
                var rows = SetupRuleCsv.Parse(text, label + " " + file, fileLines);
                // Reported even for zero rows, so an empty file still shows up in the report.
                lines.Add(label + " " + file + ": " + rows.Count + " rows");
                lines.AddRange(fileLines);
                foreach (var rule in rows)
                {
                    if (seenHere.Contains(rule.RuleId))
                        lines.Add("  problem: " + label + ": RuleId " + rule.RuleId
                                  + " appears in two files (the later file wins)");
                    // Only a RuleId's first sighting fixes its position. Later sightings just
                    // replace the rule.
                    if (!merged.ContainsKey(rule.RuleId))
                        order.Add(rule.RuleId);
                    merged[rule.RuleId] = rule;
                }
                // seenHere is filled only after the whole file, so a RuleId repeated inside one
                // file never triggers the "two files" line, only one repeated across files.
                foreach (var rule in rows)
                    seenHere.Add(rule.RuleId);
            }
        }

        /// <summary>The known file names an enumeration-less store still may
        /// hold.</summary>
        private static string[] Probe(FileStore store)
        {
            var found = new List<string>();
            foreach (var name in KnownFiles)
            {
                try
                {
                    // Each name is probed on its own, and a failing Exists only drops that name.
                    // KnownFiles order decides which file wins a clash.
                    if (store.Exists(name))
                        found.Add(name);
                }
                catch (Exception)
                {
                }
            }
            // Empty when nothing was found; never null.
            return found.ToArray();
        }
    }

    /// <summary>Setup assistant status for the overlay and the diagnostics
    /// screen.</summary>
    public sealed class SetupStatus
    {
        public bool Enabled { get; set; }
        /// <summary>How many advice lines the current report holds.</summary>
        public int AdviceCount { get; set; }
        /// <summary>The advice of the current report.</summary>
        public SetupAdvice[] Advice { get; set; } = new SetupAdvice[0];
        /// <summary>What else fit and why it is still held, in report
        /// order.</summary>
        public string[] AlternativeText { get; set; } = new string[0];
        public string TopAdviceId { get; set; } = "";
        public string TopAdvice { get; set; } = "";
        /// <summary>strong, moderate or weak.</summary>
        public string TopConfidence { get; set; } = "";
        /// <summary>Empty when no change is pending.</summary>
        public string PendingChange { get; set; } = "";
        public string PendingAdviceId { get; set; } = "";
        public string VerifyText { get; set; } = "";
        /// <summary>Empty when none was verified.</summary>
        public string BrakeBalanceText { get; set; } = "";
        /// <summary>The RuleId of a change awaiting a revert; empty when there
        /// is none.</summary>
        public string AwaitingRevertId { get; set; } = "";
        /// <summary>The driven axle and LSD preset notes the TTS appends.</summary>
        public string TrackCarText { get; set; } = "";
        public string Regulation { get; set; } = "";
        /// <summary>What the regulation situation narrowed; empty when
        /// nothing was held back.</summary>
        public string HandlingSummary { get; set; } = "";
        /// <summary>The recent changes with their lap outcomes, newest last.</summary>
        public JournalEntry[] Journal { get; set; } = new JournalEntry[0];
    }

    /// <summary>
    /// Readable text for setup rules and symptoms - the overlay, the exports,
    /// the summary and the TTS all say the same words.
    /// </summary>
    internal static class SetupText
    {
        /// <summary>The phrasing for a step whose direction is not
        /// settled.</summary>
        internal const string ExperimentStep = "try one step each way for 3 laps"
                                               + " (GT7's manual and community tests disagree on the direction)";
        /// <summary>The note for a brake balance direction known on this
        /// car.</summary>
        internal const string CheckedOnThisCar = "direction checked on this car";

        public static string SettingName(SetupSetting s)
        {
            switch (s)
            {
                case SetupSetting.TyreCompoundFront: return "Tyres, front";
                case SetupSetting.TyreCompoundRear: return "Tyres, rear";
                case SetupSetting.RideHeightFront: return "Body height, front";
                case SetupSetting.RideHeightRear: return "Body height, rear";
                case SetupSetting.AntiRollBarFront: return "Anti-roll bar, front";
                case SetupSetting.AntiRollBarRear: return "Anti-roll bar, rear";
                case SetupSetting.CompressionFront: return "Damping ratio (compression), front";
                case SetupSetting.CompressionRear: return "Damping ratio (compression), rear";
                case SetupSetting.ExpansionFront: return "Damping ratio (expansion), front";
                case SetupSetting.ExpansionRear: return "Damping ratio (expansion), rear";
                case SetupSetting.NaturalFrequencyFront: return "Natural frequency, front";
                case SetupSetting.NaturalFrequencyRear: return "Natural frequency, rear";
                case SetupSetting.CamberFront: return "Negative camber angle, front";
                case SetupSetting.CamberRear: return "Negative camber angle, rear";
                case SetupSetting.ToeFront: return "Toe angle, front";
                case SetupSetting.ToeRear: return "Toe angle, rear";
                case SetupSetting.LsdInitialFront: return "LSD initial torque, front";
                case SetupSetting.LsdInitialRear: return "LSD initial torque, rear";
                case SetupSetting.LsdAccelFront: return "LSD acceleration sensitivity, front";
                case SetupSetting.LsdAccelRear: return "LSD acceleration sensitivity, rear";
                case SetupSetting.LsdBrakeFront: return "LSD braking sensitivity, front";
                case SetupSetting.LsdBrakeRear: return "LSD braking sensitivity, rear";
                case SetupSetting.TorqueDistribution: return "Front/rear torque distribution";
                case SetupSetting.DownforceFront: return "Downforce, front";
                case SetupSetting.DownforceRear: return "Downforce, rear";
                case SetupSetting.EcuOutput: return "ECU output adjustment";
                case SetupSetting.PowerRestrictor: return "Power restrictor";
                case SetupSetting.Ballast: return "Ballast";
                case SetupSetting.BallastPosition: return "Ballast position";
                case SetupSetting.TopSpeedAuto: return "Top speed (automatically adjusted)";
                case SetupSetting.FinalGear: return "Final gear";
                case SetupSetting.IndividualGear: return "Gear ratio";
                case SetupSetting.BrakeBalance: return "Brake balance";
                case SetupSetting.HandbrakeTorque: return "Handbrake torque";
                case SetupSetting.NitrousOutput: return "Nitrous/overtake output";
                case SetupSetting.Turbocharger: return "Turbocharger";
                case SetupSetting.AntiLag: return "Anti-lag system";
                case SetupSetting.TcsLevel: return "Traction control";
                case SetupSetting.AbsMode: return "ABS";
                case SetupSetting.AsmMode: return "Active stability management";
                case SetupSetting.CountersteerAssist: return "Countersteering assistance";
                case SetupSetting.FuelMap: return "Fuel map";
                case SetupSetting.SteeringAngleAdapter: return "Steering angle adapter";
                case SetupSetting.RearSteering: return "4WS";
                default: return "Driving";
            }
        }

        /// <summary>The short adjustment name the spoken sentence uses: the
        /// side first, no parentheses, and an initial capital dropped except
        /// where the adjustment opens with an abbreviation (LSD, ABS, ECU, 4WS)
        /// that must keep its capitals.</summary>
        public static string SpokenSettingName(SetupSetting s)
        {
            // Moves the side to the front: "Anti-roll bar, front" becomes "front anti-roll bar",
            // and "Damping ratio (compression), rear" becomes "rear damping ratio compression".
            var name = SettingName(s);
            var side = "";
            if (name.EndsWith(", front", StringComparison.Ordinal))
            {
                side = "front ";
                name = name.Substring(0, name.Length - ", front".Length);
            }
            else if (name.EndsWith(", rear", StringComparison.Ordinal))
            {
                side = "rear ";
                name = name.Substring(0, name.Length - ", rear".Length);
            }
            // "damping ratio (compression)" becomes "damping ratio compression".
            name = name.Replace(" (", " ").Replace(")", "");
            if (!name.StartsWith("LSD", StringComparison.Ordinal)
                && !name.StartsWith("ABS", StringComparison.Ordinal)
                && !name.StartsWith("ECU", StringComparison.Ordinal)
                && !name.StartsWith("4WS", StringComparison.Ordinal))
            {
                // SettingName never returns an empty string, so name[0] exists.
                name = char.ToLowerInvariant(name[0]) + name.Substring(1);
            }
            return side + name;
        }

        public static string SymptomName(SetupSymptom s)
        {
            switch (s)
            {
                case SetupSymptom.EntryUndersteer: return "entry understeer";
                case SetupSymptom.MidUndersteer: return "mid-corner understeer";
                case SetupSymptom.ExitUndersteerInsideSpin: return "exit understeer with the inside wheel spinning";
                case SetupSymptom.ExitUndersteerPush: return "exit understeer";
                case SetupSymptom.EntryOversteer: return "entry oversteer";
                case SetupSymptom.MidOversteer: return "mid-corner oversteer";
                case SetupSymptom.PowerOversteer: return "power oversteer";
                case SetupSymptom.BrakingInstability: return "instability under braking";
                case SetupSymptom.LiftOffOversteer: return "lift-off oversteer";
                case SetupSymptom.SnapOversteer: return "snap oversteer";
                case SetupSymptom.Bottoming: return "bottoming";
                case SetupSymptom.Wheelspin: return "wheelspin";
                case SetupSymptom.LockupFront: return "front lock-ups";
                case SetupSymptom.LockupRear: return "rear lock-ups";
                case SetupSymptom.RevLimiterOnStraight: return "rev limiter on the straight";
                case SetupSymptom.TopGearTooLong: return "top gear too long";
                case SetupSymptom.GearTooLongOnExit: return "gear too long on exit";
                case SetupSymptom.UpshiftBeforeBraking: return "upshift just before braking";
                case SetupSymptom.HighSpeedUndersteer: return "understeer at high speed";
                case SetupSymptom.HighSpeedOversteer: return "oversteer at high speed";
                case SetupSymptom.DownforceTrimCandidate: return "handling good, drag-limited on the straight";
                case SetupSymptom.DownforceAddCandidate: return "unstable at high speed";
                case SetupSymptom.RevDropTooLarge: return "large rev drop after upshifts";
                case SetupSymptom.CornerBetweenGears: return "corner between two gears";
            }
            // An unlisted symptom falls back to its enum member name.
            return s.ToString();
        }

        /// <summary>One concrete step for a rule: the unit text carries the
        /// value, the direction supplies the sign or the wording. Brake balance
        /// is only given a direction once the car's balance sign is known.</summary>
        public static string Step(SetupRule rule, int brakeBalanceSign)
        {
            var text = rule.StepText;
            // Driving rules carry their whole wording in StepText, with no sign or direction
            // added.
            if (rule.Setting == SetupSetting.Driving)
                return text;
            if (rule.Setting == SetupSetting.BrakeBalance)
            {
                // A zero sign means the car's balance direction has not been checked, so the
                // experiment wording is given even for a rule with a direction.
                if (brakeBalanceSign == 0 || rule.Direction == SetupDirection.Experiment)
                    return ExperimentStep;
                var towardsFront = rule.Direction == SetupDirection.Forward
                                   || rule.Direction == SetupDirection.Increase;
                var positiveIsFront = brakeBalanceSign > 0;
                // The target depends on which sign is front on this car. Forward with sign -1
                // gives "towards -5 (front)". Forward with sign +1 gives "towards +5 (front)".
                var target = towardsFront == positiveIsFront ? "towards +5" : "towards -5";
                return text + " " + target + (towardsFront ? " (front)" : " (rear)")
                       + ", " + CheckedOnThisCar;
            }
            // A sign is added only when the step text starts with a digit. "5%" with Increase
            // becomes "+5%", and "one click" stays as written.
            var numeric = text.Length > 0 && char.IsDigit(text[0]);
            switch (rule.Direction)
            {
                case SetupDirection.Increase:
                    return numeric ? "+" + text : text;
                case SetupDirection.Decrease:
                    return numeric ? "-" + text : text;
                case SetupDirection.Forward:
                    return text + " towards the front";
                case SetupDirection.Rearward:
                    return text + " towards the rear";
                case SetupDirection.MoreToeIn:
                    // The ordinal, case-sensitive check skips the cue when the text already
                    // mentions toe.
                    return text.IndexOf("toe", StringComparison.Ordinal) >= 0
                        ? text : text + " more toe-in";
                case SetupDirection.MoreToeOut:
                    return text.IndexOf("toe", StringComparison.Ordinal) >= 0
                        ? text : text + " more toe-out";
                case SetupDirection.Longer:
                    return Directional(text) ? text : "longer, " + text;
                case SetupDirection.Shorter:
                    return Directional(text) ? text : "shorter, " + text;
                default:
                    // Experiment and any unlisted direction fall back to the one-step-each-way
                    // wording.
                    return ExperimentStep;
            }
        }

        /// <summary>Texts that already name a direction - adding a cue for
        /// them would double it.</summary>
        private static bool Directional(string step)
        {
            // Ordinal, case-sensitive substrings: "closer" also matches "close", and "Longer" does
            // not match.
            foreach (var word in new[] { "longer", "shorter", "lower", "higher", "close" })
            {
                if (step.IndexOf(word, StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One advice line for the overlay, exports and summary:
        /// "LSD initial torque, rear: -5% (entry understeer; 3 of 8 laps)".
        /// </summary>
        public static string AdviceText(SetupRule rule, MergedSymptom symptom,
                                        DrivenAxle carAxle, int brakeBalanceSign)
        {
            var sb = new StringBuilder();
            sb.Append(SettingName(rule.Setting)).Append(": ")
              .Append(Step(rule, brakeBalanceSign));
            sb.Append(" (").Append(SymptomName(symptom.Symptom));
            var corners = CornerList(symptom.Corners);
            if (corners.Length > 0)
                sb.Append(" at ").Append(corners);
            sb.Append("; ").Append(symptom.LapsWithSymptom.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(" of ").Append(symptom.LapsObserved.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(" laps");
            // This rule reached an unknown-axle car only because MatchesAxle lets rear rules
            // through, so the line says so.
            if (rule.DrivenAxle == DrivenAxle.Rear && carAxle == DrivenAxle.Unknown)
                sb.Append("; assumes rear-wheel drive");
            // Brake balance already says "experiment" or "checked on this car" in its step, so the
            // disputed note would repeat it.
            if (rule.Disputed && rule.Setting != SetupSetting.BrakeBalance)
                sb.Append("; direction disputed, the verify loop checks it");
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// One compact setup suggestion sentence for the TTS: the adjustment
        /// and its step, then the measured symptom with its corners.
        /// </summary>
        public static string SpokenText(SetupRule rule, MergedSymptom symptom,
                                         int brakeBalanceSign)
        {
            var symptomLine = SymptomName(symptom.Symptom);
            // SymptomName is never empty, so the first character can be capitalised.
            var symptomPart = char.ToUpperInvariant(symptomLine[0])
                              + symptomLine.Substring(1) + SpokenCorners(symptom.Corners) + ".";
            // Driving rules skip SpokenStep, so their StepText is spoken as written.
            var action = rule.Setting == SetupSetting.Driving
                ? "driving, " + rule.StepText
                : SpokenSettingName(rule.Setting) + ", " + SpokenStep(Step(rule, brakeBalanceSign));
            return "Setup suggestion: " + action + ". " + symptomPart;
        }

        /// <summary>The step spelled for the synthesizer: a leading sign
        /// becomes "plus" or "minus", a hyphen between digits becomes "to",
        /// the unit symbols become words and parentheses are dropped.</summary>
        public static string SpokenStep(string step)
        {
            var text = step;
            // A leading "+" is always spoken. A leading "-" counts as a sign only before a digit,
            // so "-2 deg" reads "minus 2 degrees".
            if (text.StartsWith("+", StringComparison.Ordinal))
                text = "plus " + text.Substring(1);
            else if (text.StartsWith("-", StringComparison.Ordinal) && text.Length > 1 && char.IsDigit(text[1]))
                text = "minus " + text.Substring(1);
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                // A hyphen between digits is a range ("60-30%" reads "60 to
                // 30%").
                var range = text[i] == '-' && i > 0 && i + 1 < text.Length
                            && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]);
                // The sign is handled before this loop, so a leading "-" is never taken for a
                // range.
                sb.Append(range ? " to " : text[i].ToString());
            }
            // Units are replaced only after a space. "2 deg" becomes "2 degrees", and "5%" stays
            // as it is. Parentheses go last, after the units are replaced.
            return sb.ToString()
                .Replace(" %", " percent")
                .Replace(" deg", " degrees")
                .Replace(" Hz", " hertz")
                .Replace(" mm", " millimetres")
                .Replace(" km/h", " kilometres an hour")
                .Replace("(", "").Replace(")", "");
        }

        public static string CornerList(IList<int> corners)
        {
            var labels = new List<string>();
            foreach (var c in corners)
            {
                // Corner numbers below 1 are skipped, so an all-zero list yields "".
                if (c < 1)
                    continue;
                labels.Add(SymptomKinds.CornerLabel(c));
            }
            return string.Join(", ", labels.ToArray());
        }

        /// <summary>Corner numbers for the synthesizer: "" for none, " at turn
        /// 6" for one, " at turns 4 and 6" for two, " at turns 4, 6 and 9" for
        /// more (" " prefix so it appends straight after a sentence).</summary>
        public static string SpokenCorners(IList<int> corners)
        {
            var numbers = new List<string>();
            foreach (var c in corners)
            {
                if (c >= 1)
                    numbers.Add(c.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (numbers.Count == 0)
                return "";
            if (numbers.Count == 1)
                return " at turn " + numbers[0];
            return " at turns " + string.Join(", ", numbers.GetRange(0, numbers.Count - 1).ToArray())
                   + " and " + numbers[numbers.Count - 1];
        }
    }
}
