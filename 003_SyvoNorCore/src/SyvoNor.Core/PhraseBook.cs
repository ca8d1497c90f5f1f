using System;
using System.Globalization;
using System.Linq;

namespace SyvoNor.Core
{
    // Composes the coach's user-visible words from their parts. Formatting is invariant-culture so
    // numbers are always written the same way.
    public static class PhraseBook
    {
        // "Turn 5": corners are 1-based everywhere user-facing. 0 and below name nothing.
        public static String Corner(int cornerId)
        {
            return cornerId >= 1 ? "Turn " + cornerId.ToString(CultureInfo.InvariantCulture) : "";
        }

        // "Brake point 1" from a 0-based next-cue index.
        public static String BrakePoint(int cueIndex)
        {
            return cueIndex >= 0 ? "Brake point " + (cueIndex + 1).ToString(CultureInfo.InvariantCulture) : "";
        }

        // Whole count: "6", or "minus 6" for a negative value.
        public static String Number(int value)
        {
            // Widened to long first because Math.Abs(int.MinValue) throws OverflowException; the
            // long form can hold 2147483648.
            return value < 0 ? "minus " + Math.Abs((long)value).ToString(CultureInfo.InvariantCulture)
                             : value.ToString(CultureInfo.InvariantCulture);
        }

        // Whole metres, rounded away from zero, singular/plural: "12 metres", "1 metre".
        public static String Metres(double metres)
        {
            if (double.IsNaN(metres) || double.IsInfinity(metres))
            {
                return "";
            }
            // Rounds half away from zero: 11.5 gives "12 metres" and -0.5 gives "minus 1 metre".
            int value = (int)Math.Round(metres, MidpointRounding.AwayFromZero);
            return Number(value) + (Math.Abs(value) == 1 ? " metre" : " metres");
        }

        // Whole tenths of a second: "5 tenths", "3 seconds", "1 second 5".
        public static String Tenths(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return "";
            }
            // The sign is dropped and the value is rounded to whole tenths. For example, 1.25 s
            // becomes 12.5, which rounds to 13, giving "1 second 3". 0.96 s becomes 10, giving "1
            // second".
            int tenths = (int)Math.Round(Math.Abs(seconds) * 10.0, MidpointRounding.AwayFromZero);
            // Under one second the amount is spoken as tenths only, so 0 gives "0 tenths".
            if (tenths < 10)
            {
                return tenths.ToString(CultureInfo.InvariantCulture) + (tenths == 1 ? " tenth" : " tenths");
            }
            int whole = tenths / 10;
            int fraction = tenths % 10;
            String s = whole.ToString(CultureInfo.InvariantCulture) + (whole == 1 ? " second" : " seconds");
            return fraction == 0 ? s : s + " " + fraction.ToString(CultureInfo.InvariantCulture);
        }

        // Whole kilometres an hour: "58 kilometres an hour", "1 kilometre an hour".
        public static String Kmh(double kmh)
        {
            if (double.IsNaN(kmh) || double.IsInfinity(kmh))
            {
                return "";
            }
            int value = (int)Math.Round(kmh, MidpointRounding.AwayFromZero);
            return Number(value) + (Math.Abs(value) == 1 ? " kilometre an hour" : " kilometres an hour");
        }

        // Comma-joins the non-empty parts: "Turn 5, 12 metres early".
        public static String Join(params String[] parts)
        {
            // A null array gives "". Null and empty entries are skipped, so a missing target
            // leaves no leading comma.
            return parts == null ? "" : String.Join(", ", parts.Where(p => !String.IsNullOrEmpty(p)));
        }
    }
}
