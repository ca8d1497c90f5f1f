using System;

namespace SyvoNor.Core;

/// <summary>Accessors that prefer the measured control signals over pedal positions.</summary>
internal static class GaSignals
{
    /// <summary>Control throttle, falling back to the pedal position only where the measurement is absent.</summary>
    public static float[] Throttle(LapTrace t) => t.ThrottleInputPct ?? t.ThrottlePct;

    /// <summary>Positive drive torque that the clutch is actually carrying.</summary>
    public static bool Engaged(LapTrace t, int i, double minEngagement)
    {
        // The negated comparison also treats a NaN engagement as not engaged. A missing channel is
        // tolerated.
        if (t.ClutchEngagement != null && !(t.ClutchEngagement[i] > minEngagement)) return false;
        // Flag bit 3 is engine positive torque.
        if (t.Flags != null && (t.Flags[i] & 8) == 0) return false;
        // When neither channel exists, every sample counts as engaged.
        return true;
    }

    /// <summary>Mean wheel slip ratio of an axle, or NaN when the sensor is not received.</summary>
    public static double AxleSlip(LapTrace t, int i, bool front)
    {
        var a = front ? t.SlipFL : t.SlipRL;
        var b = front ? t.SlipFR : t.SlipRR;
        if (a == null || b == null) return double.NaN;
        return 0.5 * (a[i] + b[i]);
    }

    /// <summary>Slip of the driven axle, or NaN without sensors.</summary>
    public static double DrivenSlip(LapTrace t, int i, DrivenAxle axle)
    {
        // The direct channel is used sample by sample, and a NaN sample falls back to the axle
        // means.
        if (t.DrivenSlip != null && !float.IsNaN(t.DrivenSlip[i])) return t.DrivenSlip[i];
        if (axle == DrivenAxle.Front) return AxleSlip(t, i, true);
        if (axle == DrivenAxle.Rear) return AxleSlip(t, i, false);
        double f = AxleSlip(t, i, true);
        double r = AxleSlip(t, i, false);
        if (double.IsNaN(f)) return r;
        if (double.IsNaN(r)) return f;
        // For any other axle setting, the axle with the larger magnitude wins and keeps its sign.
        // Ties go to the rear.
        return Math.Abs(f) > Math.Abs(r) ? f : r;
    }
}
