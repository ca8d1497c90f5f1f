/*
 * Holds shared helpers for the symptom detectors: grouping symptoms into understeer and oversteer
 * kinds, capping advice confidence by telemetry tier, picking the smaller of two confidences, and
 * mapping speed classes or raw speeds onto speed bands. TierCap leans on IsUndersteer for tiers
 * other than B, Tilde and C, and the speed thresholds in BandOfSpeed match the band edges
 * SteeringBalance uses to pick its steering gain.
 */
using System.Globalization;


namespace SyvoNor.Core
{
    /// <summary>
    /// Shared vocabulary for the detectors: which symptoms count as
    /// "understeer" for the attached-symptom check, and the tier ceiling of
    /// 11.1.4 - Tier B caps at Medium, Tier C at High, and otherwise
    /// understeer-kind symptoms cap at Low and the rest at High.
    /// </summary>
    internal static class SymptomKinds
    {
        internal static bool IsUndersteer(SetupSymptom symptom)
        {
            return symptom == SetupSymptom.Understeer || symptom == SetupSymptom.MidUndersteer
                || symptom == SetupSymptom.ExitUndersteerInsideSpin
                || symptom == SetupSymptom.ExitUndersteerPush
                || symptom == SetupSymptom.HighSpeedUndersteer;
        }

        internal static bool IsOversteer(SetupSymptom symptom)
        {
            return symptom == SetupSymptom.EntryOversteer || symptom == SetupSymptom.MidOversteer
                || symptom == SetupSymptom.PowerOversteer || symptom == SetupSymptom.LiftOffOversteer
                || symptom == SetupSymptom.SnapOversteer || symptom == SetupSymptom.HighSpeedOversteer;
        }

        internal static AdviceConfidence TierCap(TelemetryTier tier, SetupSymptom symptom)
        {
            // Tilde shares Tier B's Medium cap; Unknown and any other tier fall to the default
            // branch.
            switch (tier)
            {
                case TelemetryTier.B:
                case TelemetryTier.Tilde:
                    return AdviceConfidence.Medium;

                case TelemetryTier.C:
                    return AdviceConfidence.High;

                default:
                    return IsUndersteer(symptom) ? AdviceConfidence.Low : AdviceConfidence.High;
            }
        }

        internal static AdviceConfidence Min(AdviceConfidence a, AdviceConfidence b)
        {
            // Returns whichever value has the smaller underlying integer, and on a tie returns a.
            return (int)a <= (int)b ? a : b;
        }

        internal static SpeedBand BandOf(SpeedClass speedClass)
        {
            // Any class other than Low or High, including values not listed here, maps to Medium.
            switch (speedClass)
            {
                case SpeedClass.Low: return SpeedBand.Low;
                case SpeedClass.High: return SpeedBand.High;
                default: return SpeedBand.Medium;
            }
        }

        internal static SpeedBand BandOfSpeed(double speedMs)
        {
            double kmh = speedMs * 3.6;
            // Example: 27 m/s is 97.2 km/h, so Low; 44.44 m/s is 159.98 km/h, so Medium; 45 m/s is
            // 162 km/h, so High.
            return kmh < 100.0 ? SpeedBand.Low : kmh <= 160.0 ? SpeedBand.Medium : SpeedBand.High;
        }

        internal static string CornerLabel(int cornerId)
        {
            // Zero, which marks a global observation, and negative ids give an empty label; 5
            // gives "T5", formatted with the invariant culture so the digits do not change with
            // locale.
            return cornerId >= 1 ? "T" + cornerId.ToString(CultureInfo.InvariantCulture) : "";
        }
    }
}
