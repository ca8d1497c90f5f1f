using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// Turns a telemetry snapshot into a <see cref="CarIdentity"/>. Pure: no
    /// I/O, no clock.
    ///
    /// The car-code field can carry the bits of a gear ratio, not a car code.
    /// <see cref="LooksLikeGearRatio"/> detects this, and such a car is then
    /// keyed on its transmission.
    /// </summary>
    public static class CarIdentityResolver
    {
        public static CarIdentity Resolve(in TelemetryFrame f, CarCatalog catalog)
        {
            if ((f.Channels & TelemetryChannels.CarCode) == 0)
                return CarIdentity.Unknown;

            int code = f.CarCode;
            var category = (f.Channels & TelemetryChannels.Category) != 0
                ? (CarCategory)f.Category
                : CarCategory.Unknown;

            if (catalog != null && catalog.TryGet(code, out CarInfo info))
            {
                // The catalogue's group fills in when the frame carries no
                // category.
                var resolved = category != CarCategory.Unknown ? category : info.Group;

                return new CarIdentity(
                    "car" + code.ToString(CultureInfo.InvariantCulture),
                    code, info.Name, info.Maker, resolved, true);
            }

            // A code whose bits read as a gear ratio is not a car code, so the
            // car is keyed on its transmission.
            if (LooksLikeGearRatio(code))
            {
                return new CarIdentity(
                    "carg-" + GearHash(in f).ToString("x8", CultureInfo.InvariantCulture),
                    -1, "Unknown car", "", category, false);
            }

            if (code > 0)
            {
                string c = code.ToString(CultureInfo.InvariantCulture);
                return new CarIdentity("car" + c, code, "Car #" + c, "", category, false);
            }

            return CarIdentity.Unknown;
        }

        /// <summary>
        /// True when the value's bits read as a sane transmission ratio rather
        /// than a car code.
        /// </summary>
        internal static bool LooksLikeGearRatio(int code)
        {
            var c = new FloatBits { I = code };
            float v = c.F;
            return !float.IsNaN(v) && v >= 0.30f && v <= 10.0f;
        }

        /// <summary>
        /// Stable across laps of one car, distinct across different transmissions.
        /// </summary>
        internal static uint GearHash(in TelemetryFrame f)
        {
            uint h = 2166136261;
            h = Mix(h, (float)f.GearRatio1); h = Mix(h, (float)f.GearRatio2); h = Mix(h, (float)f.GearRatio3);
            h = Mix(h, (float)f.GearRatio4); h = Mix(h, (float)f.GearRatio5); h = Mix(h, (float)f.GearRatio6);
            h = Mix(h, (float)f.GearRatio7); h = Mix(h, (float)f.GearRatio8);
            h = Mix(h, f.MinAlertRpm); h = Mix(h, f.MaxAlertRpm);
            return h;
        }

        private static uint Mix(uint h, float v)
        {
            var c = new FloatBits { F = v };
            return Mix(h, c.I);
        }

        private static uint Mix(uint h, int v)
        {
            for (int i = 0; i < 4; i++)
            {
                h ^= (byte)(v >> (8 * i));
                h *= 16777619;
            }
            return h;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct FloatBits
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public float F;
            [System.Runtime.InteropServices.FieldOffset(0)]
            public int I;
        }
    }
}
