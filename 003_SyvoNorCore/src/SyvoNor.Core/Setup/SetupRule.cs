/*
 * Turns the text of one setup rule CSV into SetupRule objects, all or nothing. CsvTable splits the
 * text, Parse checks the required columns and each row's RuleId, Rank and Disputed cells, and Enum
 * turns named cells into enum values. Every check raises InvalidDataException, which Parse catches
 * once and turns into a single line in the caller's problems list plus an empty result. Blank
 * DrivenAxle and Need cells default to Unknown and Free; the other enum cells must hold a defined
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SyvoNor.Core
{
    /// <summary>One row of a setup rule file: the step to take for one symptom.</summary>
    public sealed class SetupRule
    {
        public string RuleId { get; set; } = "";
        public SetupSymptom Symptom { get; set; }
        /// <summary>Unknown means the rule holds for any driven axle.</summary>
        public DrivenAxle DrivenAxle { get; set; }
        public SetupSetting Setting { get; set; }
        public SetupDirection Direction { get; set; }
        public string StepText { get; set; } = "";
        public RegulationNeed Need { get; set; }
        /// <summary>Lower ranks are tried first.</summary>
        public int Rank { get; set; }
        public bool Disputed { get; set; }
        public string Caveat { get; set; } = "";
    }

    /// <summary>
    /// Reads one setup rule CSV file (columns by name: RuleId, Symptom, DrivenAxle,
    /// Setting, Direction, StepText, Need, Rank, Disputed, Caveat). A file with any bad
    /// row yields no rules and one problem line.
    /// </summary>
    public static class SetupRuleCsv
    {
        /// <summary>
        /// Checked against the header once, before any row is read; DrivenAxle, Need, Disputed and
        /// Caveat are not in this list.
        /// </summary>
        private static readonly string[] Required = { "RuleId", "Symptom", "Setting", "Direction", "StepText", "Rank" };

        public static List<SetupRule> Parse(string text, string label, List<string> problems)
        {
            var rules = new List<SetupRule>();
            try
            {
                var t = CsvTable.Parse(new StringReader(text ?? ""));
                foreach (var c in Required)
                {
                    if (t.ColumnIndex(c) < 0)
                        throw new InvalidDataException("missing column " + c);
                }
                for (int i = 0; i < t.RowCount; i++)
                {
                    // Rows are numbered from 1 in messages (index 0 is "row 1"), formatted with
                    // the invariant culture so the text does not vary with the machine's locale.
                    string row = "row " + (i + 1).ToString(CultureInfo.InvariantCulture) + ": ";
                    var id = t.Get(i, "RuleId").Trim();
                    if (id.Length == 0)
                        throw new InvalidDataException(row + "empty RuleId");
                    int rank;
                    var rawRank = t.Get(i, "Rank");
                    // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "
                    // -2 " gives -2, while "2.0" or "1,000" reject the file.
                    if (!int.TryParse(rawRank, NumberStyles.Integer, CultureInfo.InvariantCulture, out rank))
                        throw new InvalidDataException(row + "bad Rank '" + rawRank + "'");
                    var disputed = t.Get(i, "Disputed");
                    // Disputed is compared untrimmed: only an empty cell, "0" or "1" pass, so " 1"
                    // or "true" reject the whole file.
                    if (disputed != "" && disputed != "0" && disputed != "1")
                        throw new InvalidDataException(row + "bad Disputed '" + disputed + "'");
                    rules.Add(new SetupRule
                    {
                        RuleId = id,
                        Symptom = Enum<SetupSymptom>(t, i, "Symptom", row, null),
                        DrivenAxle = Enum(t, i, "DrivenAxle", row, (DrivenAxle?)DrivenAxle.Unknown),
                        Setting = Enum<SetupSetting>(t, i, "Setting", row, null),
                        Direction = Enum<SetupDirection>(t, i, "Direction", row, null),
                        StepText = t.Get(i, "StepText").Trim(),
                        Need = Enum(t, i, "Need", row, (RegulationNeed?)RegulationNeed.Free),
                        Rank = rank,
                        Disputed = disputed == "1",
                        Caveat = t.Get(i, "Caveat").Trim()
                    });
                }
            }
            catch (InvalidDataException ex)
            {
                // The partial list is dropped, so a bad row 7 also discards rows 1 to 6; only
                // InvalidDataException is caught here.
                problems.Add("  problem: " + label + ": " + ex.Message + " (file ignored)");
                return new List<SetupRule>();
            }
            return rules;
        }

        /// <summary>An enum value by its name; an empty cell takes the default where
        /// there is one.</summary>
        private static T Enum<T>(CsvTable t, int row, string column, string where, T? empty) where T : struct
        {
            var raw = t.Get(row, column).Trim();
            if (raw.Length == 0 && empty.HasValue)
                return empty.Value;
            T value;
            // Only names are accepted: text starting with a digit or '-' is refused before
            // Enum.TryParse, matching is case-sensitive, and IsDefined rejects comma-joined names
            // whose combined value is not itself defined. A blank cell with no default, as for
            // Symptom, is an error.
            if (raw.Length == 0 || char.IsDigit(raw[0]) || raw[0] == '-'
                || !System.Enum.TryParse(raw, false, out value) || !System.Enum.IsDefined(typeof(T), value))
                throw new InvalidDataException(where + "bad " + column + " '" + raw + "'");
            return value;
        }
    }
}
