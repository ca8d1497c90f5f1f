namespace SyvoNor.Core
{
    /// <summary>
    /// Bits of the GT7 packet's simulator flags (LapTrace.Flags keeps the low 16): 3 InGear, 10 ASM active,
    /// 11 TCS active. GT7 sends no separate clutch bit: InGear drops while the clutch is open during a shift.
    /// </summary>
    public static class GtFlags
    {
        public const ushort InGear = 1 << 3;
        public const ushort Clutch = InGear;
        public const ushort Asm = 1 << 10;
        public const ushort TC = 1 << 11;
        public const ushort Tc = TC;

        public static bool Has(ushort flags, ushort flag) { return (flags & flag) != 0; }
    }
}
