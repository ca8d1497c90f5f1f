/*
 * Holds the latest figures and advice text for the gearing and aero view. Numbers start as NaN,
 * strings as empty or a waiting message, and arrays as empty so readers never see null. Copy hands
 * out a snapshot, and TopAdvice picks the single advice line shown for gearing or for aero, using
 * IsGearing and IsAero to sort rules.
 */
using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Snapshot of the figures and advice published to the Gearing &amp; Aero tab.
    /// </summary>
    public sealed class GearingAeroStatus
    {
        /// <summary>
        /// NaN means the figure has not been measured yet, so consumers must test for it rather
        /// than treat zero as a value.
        /// </summary>
        public double TopSpeedKmh { get; set; } = double.NaN;
        public double FinalDrive { get; set; } = double.NaN;
        public double LimiterRpm { get; set; } = double.NaN;
        public string GearingAdvice { get; set; } = "";
        public string AeroAdvice { get; set; } = "";
        public int LapNumber { get; set; } = -1;
        public string StatusText { get; set; } = "Waiting for a clean lap";
        public string GearNote { get; set; } = "";
        public double[] OverallRatios { get; set; } = new double[0];
        public bool[] RatioMeasured { get; set; } = new bool[0];
        public double[] TelemetryRatios { get; set; } = new double[0];
        public double[] LimiterSpeedKmh { get; set; } = new double[0];
        public double[] OptimalUpshiftKmh { get; set; } = new double[0];
        public double PowerPeakRpm { get; set; } = double.NaN;
        public double LimiterFlagSharePct { get; set; } = double.NaN;
        public double LongestStraightM { get; set; } = double.NaN;
        public string LongestStraightText { get; set; } = "";
        public string AeroText { get; set; } = "";
        public string AeroAbText { get; set; } = "";
        public string AeroCalibrationText { get; set; } = "";
        public int RevLimiterHits { get; set; }
        public int TopGear { get; set; }
        public bool RatiosConsistent { get; set; }
        public bool PowerCurveLowConfidence { get; set; }
        public bool LimiterSeenThisSession { get; set; }
        public int MaxAlertRpm { get; set; }
        public int CalculatedMaxSpeedKmh { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow, so the array properties are shared between the copy and the
        /// original; replace an array rather than editing it in place.
        /// </summary>
        internal GearingAeroStatus Copy() => (GearingAeroStatus)MemberwiseClone();

        /// <summary>
        /// Returns the first advice, in array order, that is not null, has a rule, is neither
        /// Skipped nor Reverted, and belongs to the requested group; returns an empty string if
        /// none qualifies.
        /// </summary>
        internal static string TopAdvice(SetupAdvice[] current, bool aero)
        {
            if (current == null) return "";
            for (int i = 0; i < current.Length; i++)
            {
                SetupAdvice a = current[i];
                if (a == null || a.Rule == null || a.Status == AdviceStatus.Skipped ||
                    a.Status == AdviceStatus.Reverted) continue;
                if (aero ? !IsAero(a.Rule) : !IsGearing(a.Rule)) continue;
                string text = a.Text ?? "";
                // Text that already mentions PP is returned unchanged; otherwise a note is
                // appended, e.g. aero "Add rear wing." becomes "Add rear wing. Downforce changes
                // PP."
                if (text.IndexOf("PP", StringComparison.Ordinal) >= 0) return text;
                return text + (aero
                    ? " Downforce changes PP."
                    : " Gear ratios are reported not to change PP.");
            }
            return "";
        }
        /// <summary>
        /// Matches on either the "G-" id prefix or the setting, so a rule needs only one of them;
        /// RuleId must not be null.
        /// </summary>
        internal static bool IsGearing(SetupRule rule) =>
            rule.RuleId.StartsWith("G-", StringComparison.Ordinal) ||
            rule.Setting == SetupSetting.TopSpeedAuto ||
            rule.Setting == SetupSetting.FinalGear ||
            rule.Setting == SetupSetting.IndividualGear;
        internal static bool IsAero(SetupRule rule) =>
            rule.RuleId.StartsWith("A-", StringComparison.Ordinal) ||
            rule.Setting == SetupSetting.DownforceFront ||
            rule.Setting == SetupSetting.DownforceRear;
    }
}
