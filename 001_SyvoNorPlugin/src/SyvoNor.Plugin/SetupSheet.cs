/*
 * Stores the Car Settings values a user typed in, one CSV file per car and era, and turns a setup
 * rule plus those values into a line of advice. SetupSheet.Load and Save go through a FileStore;
 * Save reads every row, drops the one for the setting, appends the new one and rewrites the file
 * atomically. SetupAdjustment.Describe checks in order for a missing rule, driving advice, the
 * regulation, missing values and a missing part, then works out a one-step target clamped to the
 * entered limits or says why it gives none. Menu, Unit and Prerequisite map each setting to its
 * game menu path, display unit and required part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>One setting's values as the user entered them from the game's Car Settings screen.</summary>
    public sealed class SetupSheetValue
    {
        public double Current { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public bool PartInstalled { get; set; }
        /// <summary>
        /// Never null once built here; Save still writes an empty string if a caller sets it to
        /// null.
        /// </summary>
        public string GameVersion { get; set; } = "";
    }

    /// <summary>
    /// The entered setup values of one car and physics era, kept as
    /// setup-sheets/&lt;car&gt;/&lt;era&gt;.csv, one row per setting. Nothing is read from the game.
    /// </summary>
    public static class SetupSheet
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Header and column order of every sheet; Read returns each row's cells in this order, so
        /// row[0] to row[5] line up with these names.
        /// </summary>
        private static readonly string[] Columns = { "Setting", "Current", "Min", "Max", "PartInstalled", "GameVersion" };

        /// <summary>The entered values, or null when none were entered for the setting.</summary>
        public static SetupSheetValue Load(FileStore store, string carKey, string era, SetupSetting setting)
        {
            // The first matching row wins; Save keeps at most one row per setting, so there should
            // be only one.
            foreach (var row in Read(store, PathFor(carKey, era)))
            {
                // Settings are matched by their enum name, the same text Save writes.
                if (row[0] != setting.ToString())
                    continue;
                return new SetupSheetValue
                {
                    Current = Number(row[1]),
                    Min = Number(row[2]),
                    Max = Number(row[3]),
                    PartInstalled = row[4] == "1",
                    GameVersion = row[5]
                };
            }
            // Null when the file is missing or holds no row for this setting.
            return null;
        }

        /// <summary>Stores the values of one setting, keeping the other settings' rows.</summary>
        public static void Save(FileStore store, string carKey, string era, SetupSetting setting, SetupSheetValue value)
        {
            string path = PathFor(carKey, era);
            var rows = new List<string[]>();
            foreach (var row in Read(store, path))
            {
                // Every existing row for this setting is dropped and the other rows are kept
                // exactly as read, so after saving the setting has one row, at the end of the
                // file.
                if (row[0] != setting.ToString())
                    rows.Add(row);
            }
            // "R" writes each double so that reading it back gives the same value.
            rows.Add(new[]
            {
                setting.ToString(), value.Current.ToString("R", Inv), value.Min.ToString("R", Inv),
                value.Max.ToString("R", Inv), value.PartInstalled ? "1" : "0", value.GameVersion ?? ""
            });
            // The StreamWriter is built with leaveOpen true, so disposing it flushes the text
            // without closing the stream the store handed in.
            store.WriteAtomic(path, s =>
            {
                using (var w = new StreamWriter(s, new UTF8Encoding(false), 4096, true))
                    CsvTable.Write(w, Columns, rows);
            });
        }

        /// <summary>
        /// Empty parts get fixed names: car "" and era "sport" give
        /// "setup-sheets/car-unknown/sport.csv".
        /// </summary>
        private static string PathFor(string carKey, string era)
        {
            return "setup-sheets/" + (string.IsNullOrEmpty(carKey) ? "car-unknown" : carKey) + "/"
                   + (string.IsNullOrEmpty(era) ? "unknown" : era) + ".csv";
        }

        private static List<string[]> Read(FileStore store, string path)
        {
            var rows = new List<string[]>();
            // A null store or a missing file reads as no rows, so Load returns null and Save
            // starts a new sheet.
            if (store == null || !store.Exists(path))
                return rows;
            CsvTable t;
            using (var s = store.OpenRead(path))
            using (var r = new StreamReader(s, Encoding.UTF8))
                t = CsvTable.Parse(r);
            // Cells are taken by column name, so the column order in the file does not matter.
            for (int i = 0; i < t.RowCount; i++)
            {
                var row = new string[Columns.Length];
                for (int c = 0; c < Columns.Length; c++)
                    row[c] = t.Get(i, Columns[c]);
                rows.Add(row);
            }
            return rows;
        }

        private static double Number(string text)
        {
            double v;
            // Empty or unreadable cells become NaN instead of throwing.
            return double.TryParse(text, NumberStyles.Float, Inv, out v) ? v : double.NaN;
        }
    }

    /// <summary>
    /// What applying a rule means on this car: the one-step target from the entered values,
    /// or why it can't be applied (regulation, missing part, already at a limit).
    /// </summary>
    public sealed class SetupAdjustment
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Private: instances are made only by Describe.
        /// </summary>
        private SetupAdjustment(bool applicable, string text, string restriction, bool experimental)
        {
            Applicable = applicable;
            Text = text;
            Restriction = restriction;
            Experimental = experimental;
        }

        public bool Applicable { get; }
        public string Text { get; }
        /// <summary>Why it can't be applied; empty when it can.</summary>
        public string Restriction { get; }
        /// <summary>The direction is not settled: one step each way.</summary>
        public bool Experimental { get; }

        /// <summary>
        /// Checks run in a fixed order and the first one that decides returns: no rule, driving
        /// advice, regulation, missing values, missing part, then the numeric step.
        /// </summary>
        public static SetupAdjustment Describe(SetupRule rule, SetupSheetValue value, SetupRegulation regulation,
                                               string gameVersion)
        {
            // Without a rule there is nothing to apply, so the result is not applicable.
            if (rule == null)
                return new SetupAdjustment(false, "No setup setting to change.", "This advice names no setup setting.", false);
            // Disputed or experimental rules get no target: their sign is forced to 0 further
            // down.
            bool experimental = rule.Disputed || rule.Direction == SetupDirection.Experiment;
            string name = Menu(rule.Setting);
            // Driving advice names no car setting, so it skips the regulation, value and part
            // checks.
            if (rule.Setting == SetupSetting.Driving)
                return new SetupAdjustment(true, "Driving: " + rule.StepText, "", false);
            // The regulation is checked before the entered values, so a held setting is reported
            // even when no values were entered.
            string held = Held(rule, regulation);
            if (held.Length > 0)
                return new SetupAdjustment(false, name + ": " + held, held, experimental);
            // Added to the range text so the user sees which game version the limits came from.
            string version = string.IsNullOrEmpty(gameVersion) ? "" : " Values entered for game version " + gameVersion + ".";
            // With no entered values the advice names the direction but gives no numbers.
            if (value == null)
            {
                return new SetupAdjustment(true, name + ": " + Action(rule, experimental)
                    + ". No current value or limits entered for this car, so no target is given.", "", experimental);
            }
            // Only settings that need a part are blocked; Ballast needs "none" and passes even
            // when entered as not installed.
            if (!value.PartInstalled && Prerequisite(rule.Setting) != "none")
            {
                string missing = "Requires " + Prerequisite(rule.Setting) + ", entered as not installed.";
                return new SetupAdjustment(false, name + ": " + missing, missing, experimental);
            }
            // Shows the entered limits in the setting's unit, then the game version note.
            string range = " (range " + Num(value.Min) + " to " + Num(value.Max) + " " + Unit(rule.Setting) + ")." + version;
            // Takes the step from the start of StepText: "2 clicks" gives 2, "one click" gives
            // NaN.
            double step = LeadingNumber(rule.StepText);
            int sign = experimental ? 0 : Sign(rule);
            // With no number or no direction that maps to a number, the advice repeats the action
            // and the current value without a target.
            if (sign == 0 || double.IsNaN(step))
            {
                return new SetupAdjustment(true, name + ": " + Action(rule, experimental) + ", from "
                    + Num(value.Current) + range, "", experimental);
            }
            // One step in the mapped direction, clamped to the entered limits: current 5, step 2,
            // sign +1, min 0, max 6 gives 7, clamped to 6.
            double target = Math.Max(value.Min, Math.Min(value.Max, value.Current + sign * step));
            // If clamping leaves the value unchanged, it is already at that limit: current 6, max
            // 6 and sign +1 reports the maximum.
            if (target == value.Current)
            {
                string limit = "Already at the " + (sign > 0 ? "maximum" : "minimum") + " (" + Num(value.Current) + ").";
                return new SetupAdjustment(false, name + ": " + limit + version, limit, false);
            }
            // An applicable change gives both numbers in the game's unit plus the range.
            return new SetupAdjustment(true, name + ": " + Num(value.Current) + " to " + Num(target) + " "
                + Unit(rule.Setting) + range, "", false);
        }

        /// <summary>Where the setting is in GT7: Car Settings section and item.</summary>
        public static string Menu(SetupSetting setting)
        {
            // The text before " > " is what Section uses to pick a prerequisite; Driving and any
            // setting not listed fall to "Driving".
            switch (setting)
            {
                case SetupSetting.TyreCompoundFront: return "Tyres > Front Tyres";
                case SetupSetting.TyreCompoundRear: return "Tyres > Rear Tyres";
                case SetupSetting.RideHeightFront: return "Suspension > Body Height Adjustment (Front)";
                case SetupSetting.RideHeightRear: return "Suspension > Body Height Adjustment (Rear)";
                case SetupSetting.AntiRollBarFront: return "Suspension > Anti-Roll Bar (Front)";
                case SetupSetting.AntiRollBarRear: return "Suspension > Anti-Roll Bar (Rear)";
                case SetupSetting.CompressionFront: return "Suspension > Damping Ratio (Compression) (Front)";
                case SetupSetting.CompressionRear: return "Suspension > Damping Ratio (Compression) (Rear)";
                case SetupSetting.ExpansionFront: return "Suspension > Damping Ratio (Expansion) (Front)";
                case SetupSetting.ExpansionRear: return "Suspension > Damping Ratio (Expansion) (Rear)";
                case SetupSetting.NaturalFrequencyFront: return "Suspension > Natural Frequency (Front)";
                case SetupSetting.NaturalFrequencyRear: return "Suspension > Natural Frequency (Rear)";
                case SetupSetting.CamberFront: return "Suspension > Negative Camber Angle (Front)";
                case SetupSetting.CamberRear: return "Suspension > Negative Camber Angle (Rear)";
                case SetupSetting.ToeFront: return "Suspension > Toe Angle (Front)";
                case SetupSetting.ToeRear: return "Suspension > Toe Angle (Rear)";
                case SetupSetting.LsdInitialFront: return "Differential Gear > Initial Torque (Front)";
                case SetupSetting.LsdInitialRear: return "Differential Gear > Initial Torque (Rear)";
                case SetupSetting.LsdAccelFront: return "Differential Gear > Acceleration Sensitivity (Front)";
                case SetupSetting.LsdAccelRear: return "Differential Gear > Acceleration Sensitivity (Rear)";
                case SetupSetting.LsdBrakeFront: return "Differential Gear > Braking Sensitivity (Front)";
                case SetupSetting.LsdBrakeRear: return "Differential Gear > Braking Sensitivity (Rear)";
                case SetupSetting.TorqueDistribution: return "Differential Gear > Front/Rear Torque Distribution";
                case SetupSetting.DownforceFront: return "Aerodynamics > Downforce (Front)";
                case SetupSetting.DownforceRear: return "Aerodynamics > Downforce (Rear)";
                case SetupSetting.EcuOutput: return "ECU > Output Adjustment";
                case SetupSetting.PowerRestrictor: return "Performance Adjustment > Power Restrictor";
                case SetupSetting.Ballast: return "Performance Adjustment > Ballast";
                case SetupSetting.BallastPosition: return "Performance Adjustment > Ballast Positioning";
                case SetupSetting.TopSpeedAuto: return "Transmission > Top Speed (Automatically Adjusts Gear Ratio)";
                case SetupSetting.FinalGear: return "Transmission > Final Gear";
                case SetupSetting.IndividualGear: return "Transmission > Gear Ratios";
                case SetupSetting.BrakeBalance: return "Brakes > Brake Balance (also in the in-race menu)";
                case SetupSetting.HandbrakeTorque: return "Brakes > Handbrake Torque";
                case SetupSetting.NitrousOutput: return "Nitrous/Overtake > Output Adjustment";
                case SetupSetting.Turbocharger: return "Engine parts > Turbocharger";
                case SetupSetting.AntiLag: return "Engine parts > Anti-Lag System";
                case SetupSetting.TcsLevel: return "Driving assists > Traction Control (also in the in-race menu)";
                case SetupSetting.AbsMode: return "Driving assists > ABS";
                case SetupSetting.AsmMode: return "Driving assists > Active Stability Management";
                case SetupSetting.CountersteerAssist: return "Driving assists > Countersteering Assistance";
                case SetupSetting.FuelMap: return "In-race menu > Fuel Map";
                case SetupSetting.SteeringAngleAdapter: return "Steering > Steering Angle Adapter";
                case SetupSetting.RearSteering: return "Steering > 4WS";
                default: return "Driving";
            }
        }

        /// <summary>The unit the game shows the setting in.</summary>
        public static string Unit(SetupSetting setting)
        {
            // Every setting not listed, including compounds, assists and the LSD and anti-roll bar
            // values, is shown as a level.
            switch (setting)
            {
                case SetupSetting.RideHeightFront:
                case SetupSetting.RideHeightRear: return "mm";
                case SetupSetting.CompressionFront:
                case SetupSetting.CompressionRear:
                case SetupSetting.ExpansionFront:
                case SetupSetting.ExpansionRear:
                case SetupSetting.EcuOutput:
                case SetupSetting.PowerRestrictor:
                case SetupSetting.NitrousOutput:
                case SetupSetting.TorqueDistribution: return "%";
                case SetupSetting.NaturalFrequencyFront:
                case SetupSetting.NaturalFrequencyRear: return "Hz";
                case SetupSetting.CamberFront:
                case SetupSetting.CamberRear:
                case SetupSetting.ToeFront:
                case SetupSetting.ToeRear:
                case SetupSetting.RearSteering: return "deg";
                case SetupSetting.Ballast: return "kg";
                case SetupSetting.TopSpeedAuto: return "km/h";
                case SetupSetting.FinalGear:
                case SetupSetting.IndividualGear: return "ratio";
                default: return "level";
            }
        }

        /// <summary>The part the setting needs on the car; "none" for standard settings.</summary>
        public static string Prerequisite(SetupSetting setting)
        {
            // Chosen by menu section: CamberFront is in "Suspension" and needs fully customisable
            // suspension; Tyres, Driving assists, In-race menu and Driving fall to "none".
            switch (Section(setting))
            {
                case "Suspension": return setting == SetupSetting.RideHeightFront || setting == SetupSetting.RideHeightRear
                    ? "height-adjustable or fully customisable suspension" : "fully customisable suspension";
                case "Differential Gear": return setting == SetupSetting.TorqueDistribution
                    ? "torque-vectoring centre differential" : "fully customisable LSD";
                case "Aerodynamics": return "an adjustable wing (or a racing car's aero)";
                case "ECU": return "fully customisable computer";
                case "Transmission": return "fully customisable transmission";
                case "Nitrous/Overtake": return "nitrous system";
                case "Engine parts": return setting == SetupSetting.AntiLag ? "anti-lag system" : "turbo kit";
                case "Brakes": return setting == SetupSetting.BrakeBalance ? "brake balance controller" : "none";
                case "Steering": return setting == SetupSetting.RearSteering ? "4WS" : "steering angle adapter";
                case "Performance Adjustment": return setting == SetupSetting.PowerRestrictor ? "power restrictor" : "none";
                default: return "none";
            }
        }

        /// <summary>
        /// "Tyres &gt; Front Tyres" gives "Tyres"; "Driving" has no separator and is returned
        /// whole.
        /// </summary>
        private static string Section(SetupSetting setting)
        {
            string menu = Menu(setting);
            int at = menu.IndexOf(" > ", StringComparison.Ordinal);
            return at < 0 ? menu : menu.Substring(0, at);
        }

        /// <summary>The session's regulation narrowing (as the rule table applies it):
        /// empty when the change is allowed.</summary>
        private static string Held(SetupRule rule, SetupRegulation regulation)
        {
            // Any change the rule table allows gives an empty string; otherwise the message
            // depends on the regulation, and every regulation other than the two named gets the
            // third text.
            if (SetupRuleTable.Allows(regulation, rule)) return "";
            switch (regulation)
            {
                case SetupRegulation.Fixed: return "The regulation allows no setup changes.";
                case SetupRegulation.BrakeBalanceOnly: return "The regulation allows brake balance changes only.";
                default: return "The regulation allows suspension, differential and brake balance changes only.";
            }
        }

        /// <summary>+1 when the step raises the number the game shows, -1 when it lowers
        /// it, 0 when the direction does not map to a number.</summary>
        private static int Sign(SetupRule rule)
        {
            // Forward and Rearward map to numbers only for ballast position, where forward lowers
            // the shown value; Longer raises TopSpeedAuto but lowers other settings, such as
            // FinalGear, and Shorter is the reverse.
            switch (rule.Direction)
            {
                case SetupDirection.Increase:
                case SetupDirection.MoreToeIn: return 1;
                case SetupDirection.Decrease:
                case SetupDirection.MoreToeOut: return -1;
                case SetupDirection.Forward: return rule.Setting == SetupSetting.BallastPosition ? -1 : 0;
                case SetupDirection.Rearward: return rule.Setting == SetupSetting.BallastPosition ? 1 : 0;
                case SetupDirection.Longer: return rule.Setting == SetupSetting.TopSpeedAuto ? 1 : -1;
                case SetupDirection.Shorter: return rule.Setting == SetupSetting.TopSpeedAuto ? -1 : 1;
                default: return 0;
            }
        }

        /// <summary>The step in words: a worded step as it is, a number with its way.</summary>
        private static string Action(SetupRule rule, bool experimental)
        {
            // Experimental advice always asks for a trial both ways, whatever the step text says.
            if (experimental)
                return "try one step each way, 3 laps each";
            // A step without a leading number is worded advice and is returned as written.
            if (double.IsNaN(LeadingNumber(rule.StepText)))
                return rule.StepText;
            switch (rule.Direction)
            {
                case SetupDirection.Increase: return "up";
                case SetupDirection.Decrease: return "down";
                case SetupDirection.Forward: return "towards the front";
                case SetupDirection.Rearward: return "towards the rear";
                case SetupDirection.MoreToeIn: return "more toe-in";
                case SetupDirection.MoreToeOut: return "more toe-out";
                case SetupDirection.Longer: return "longer";
                // Covers Shorter and any direction not listed above.
                default: return "shorter";
            }
        }

        /// <summary>
        /// Scans only digits and dots from the start: "1.5 clicks" gives 1.5, "-2" gives NaN
        /// because '-' stops the scan at once, and "1.2.3" gives NaN because it does not parse.
        /// </summary>
        private static double LeadingNumber(string text)
        {
            int n = 0;
            while (n < text.Length && (char.IsDigit(text[n]) || text[n] == '.'))
                n++;
            double v;
            return n > 0 && double.TryParse(text.Substring(0, n), NumberStyles.Float, Inv, out v) ? v : double.NaN;
        }

        private static string Num(double v)
        {
            // Up to three decimals with trailing zeros dropped: 2.5 gives "2.5", 1.23456 gives
            // "1.235", 3.0 gives "3".
            return v.ToString("0.###", Inv);
        }
    }
}
