/*
 * Reads and writes the JSON of share files. Parse runs a Reader over the text, refusing oversize
 * input up front and counting values and nesting depth as it descends. Callers then pull typed
 * fields out of the parsed dictionaries with AsObject, AsList, Text, Int, Number, Bool and Utc,
 * which report absent, mistyped or out-of-range fields. Write goes the other way, recursing
 * through WriteValue so output field order follows the order of the pair list it is given. Reader
 * and field failures surface as ShareFormatException with a readable message; WriteValue throws
 * ArgumentException for a type it cannot write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// A small strict JSON reader and writer for share files. Objects read as Dictionary&lt;string, object&gt;,
    /// arrays as List&lt;object&gt;, numbers as double. Anything malformed, duplicated or past the limits throws
    /// ShareFormatException; objects are written from ordered key/value lists, so the same input gives the same text.
    /// </summary>
    public static class ShareJson
    {
        /// <summary>
        /// MaxChars is checked before any parsing, MaxNodes against every value read (object keys
        /// are not counted), and MaxDepth against each nested object or array.
        /// </summary>
        public sealed class Limits
        {
            public int MaxChars = 65536;
            public int MaxNodes = 4096;
            /// <summary>
            /// The top-level object or array is depth 1, so the default allows eight levels of
            /// brackets and the ninth throws.
            /// </summary>
            public int MaxDepth = 8;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object Parse(string text, Limits limits)
        {
            // A null text is reported as empty; an actual empty string passes here and fails in
            // Value as ending too early.
            if (text == null) throw Bad("is empty");
            // Length is counted in UTF-16 chars, not bytes.
            if (text.Length > limits.MaxChars) throw Bad("is too large");
            Reader r = new Reader { Text = text, Limits = limits };
            r.Space();
            object value = r.Value(0);
            r.Space();
            // Only whitespace may follow the single top-level value, so "{}{}" or "1 2" is
            // refused.
            if (r.Pos != text.Length) throw Bad("has content after its end");
            return value;
        }

        /// <summary>
        /// Output has no whitespace and keys appear in list order; duplicate keys in the list are
        /// written as they are, since nothing here checks them.
        /// </summary>
        public static string Write(List<KeyValuePair<string, object>> o)
        {
            StringBuilder b = new StringBuilder();
            WriteValue(b, o);
            return b.ToString();
        }

        public static Dictionary<string, object> AsObject(object value, string what)
        {
            // Only a parsed JSON object passes; an absent field, JSON null or any other kind of
            // value is reported as damage.
            Dictionary<string, object> o = value as Dictionary<string, object>;
            if (o == null) throw new ShareFormatException("The description is damaged: its " + what + " is missing or not a group of fields.");
            return o;
        }

        public static List<object> AsList(object value, string what)
        {
            List<object> l = value as List<object>;
            if (l == null) throw new ShareFormatException("The description is damaged: its " + what + " is missing or not a list.");
            return l;
        }

        public static string Text(Dictionary<string, object> o, string key, int maxChars, bool required)
        {
            // An optional text that is absent or JSON null reads as "", indistinguishable from an
            // empty string; the cap counts UTF-16 chars.
            object v = Field(o, key, required);
            if (v == null) return "";
            string s = v as string;
            if (s == null) throw Invalid(key, "is not text");
            if (s.Length > maxChars) throw Invalid(key, "is too long");
            return s;
        }

        public static int Int(Dictionary<string, object> o, string key, int min, int max, bool required, int dflt = 0)
        {
            object v = Field(o, key, required);
            // The default is returned as given, without the min/max check.
            if (v == null) return dflt;
            if (!(v is double)) throw Invalid(key, "is not a number");
            double d = (double)v;
            // Fractions are refused rather than truncated: 2.5 fails while 2.0 or 2e0 give 2; the
            // range check after it keeps the cast to int within bounds.
            if (d != Math.Floor(d)) throw Invalid(key, "is not a whole number");
            if (d < min || d > max) throw Invalid(key, "is out of range");
            return (int)d;
        }

        public static double Number(Dictionary<string, object> o, string key, double min, double max, bool required, double dflt)
        {
            object v = Field(o, key, required);
            if (v == null) return dflt;
            if (!(v is double)) throw Invalid(key, "is not a number");
            double d = (double)v;
            if (d < min || d > max) throw Invalid(key, "is out of range");
            return d;
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool required, bool dflt)
        {
            object v = Field(o, key, required);
            if (v == null) return dflt;
            if (!(v is bool)) throw Invalid(key, "is not true or false");
            return (bool)v;
        }

        public static DateTime? Utc(Dictionary<string, object> o, string key, bool required)
        {
            // The text must match the exact pattern of four-digit year, month, day, 'T', hours,
            // minutes, seconds and a literal 'Z', with no fractions or offsets; the styles make
            // the result's Kind Utc.
            string s = Text(o, key, 32, required);
            // An optional field that is absent, null or empty gives null; a required but empty
            // text falls through and fails the exact parse.
            if (s.Length == 0 && !required) return null;
            DateTime t;
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
                throw Invalid(key, "is not a UTC time");
            return t;
        }

        /// <summary>The field's value; null when it is absent or null and not required.</summary>
        private static object Field(Dictionary<string, object> o, string key, bool required)
        {
            object v;
            // A null dictionary is treated as having no fields, so an optional lookup on it
            // returns null instead of throwing.
            if (o == null || !o.TryGetValue(key, out v)) v = null;
            // A field present with the JSON value null counts as missing when required.
            if (v == null && required) throw new ShareFormatException("The description is damaged: \"" + key + "\" is missing.");
            return v;
        }

        private static ShareFormatException Invalid(string key, string why) { return new ShareFormatException("The description is damaged: \"" + key + "\" " + why + "."); }

        private static ShareFormatException Bad(string why) { return new ShareFormatException("The description of this share file " + why + "."); }

        private static void WriteValue(StringBuilder b, object v)
        {
            if (v == null) b.Append("null");
            else if (v is string) WriteString(b, (string)v);
            else if (v is bool) b.Append((bool)v ? "true" : "false");
            else if (v is int || v is long) b.Append(Convert.ToInt64(v, Inv).ToString(Inv));
            else if (v is double)
            {
                double d = (double)v;
                if (double.IsNaN(d) || double.IsInfinity(d)) throw new ShareFormatException("A value that is not a number cannot be written to a share file.");
                // JSON has no literal for NaN or infinity, hence the check above; "R" gives
                // round-trip text, and exponent forms like 1E+20 are still accepted by the
                // Reader's Number.
                b.Append(d.ToString("R", Inv));
            }
            else if (v is List<KeyValuePair<string, object>>)
            {
                b.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> p in (List<KeyValuePair<string, object>>)v)
                {
                    if (!first) b.Append(',');
                    first = false;
                    WriteString(b, p.Key);
                    b.Append(':');
                    WriteValue(b, p.Value);
                }
                b.Append('}');
            }
            else if (v is IEnumerable)
            {
                b.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)v)
                {
                    if (!first) b.Append(',');
                    first = false;
                    WriteValue(b, item);
                }
                b.Append(']');
            }
            else throw new ArgumentException("ShareJson cannot write a " + v.GetType().Name);
        }

        private static void WriteString(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4", Inv));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
        }

        /// <summary>
        /// Cursor over Text: Pos always indexes the next unread char, each method consumes exactly
        /// what it recognises, and _nodes counts values across the whole parse, so MaxNodes bounds
        /// the total rather than each level.
        /// </summary>
        private sealed class Reader
        {
            public string Text;
            public Limits Limits;
            public int Pos;
            private int _nodes;

            /// <summary>
            /// Only the four JSON whitespace characters are skipped; other Unicode spaces stay and
            /// are then refused as invalid.
            /// </summary>
            public void Space()
            {
                while (Pos < Text.Length && (Text[Pos] == ' ' || Text[Pos] == '\t' || Text[Pos] == '\n' || Text[Pos] == '\r')) Pos++;
            }

            public object Value(int depth)
            {
                // Counted before the value is read, so the limit trips on the first value past
                // MaxNodes however deep it sits.
                if (++_nodes > Limits.MaxNodes) throw Bad("has too many values");
                if (Pos >= Text.Length) throw Bad("ends too early");
                char c = Text[Pos];
                if (c == '{') return Object(depth + 1);
                if (c == '[') return Array(depth + 1);
                if (c == '"') return String();
                // A number must start with '-' or a digit; a leading '+' or '.' falls through and
                // is refused.
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                // Word compares ordinally against the remaining text, so "True" or a "tru" cut off
                // at the end does not match.
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                throw Bad("is not valid JSON");
            }

            private Dictionary<string, object> Object(int depth)
            {
                if (depth > Limits.MaxDepth) throw Bad("is nested too deeply");
                Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
                Pos++;
                Space();
                if (Take('}')) return o;
                do
                {
                    Space();
                    // Keys must be quoted strings; this also refuses a trailing comma before '}',
                    // because a '}' is found where a key should start.
                    if (Pos >= Text.Length || Text[Pos] != '"') throw Bad("is not valid JSON");
                    string key = String();
                    Space();
                    if (!Take(':')) throw Bad("is not valid JSON");
                    Space();
                    object v = Value(depth);
                    // The duplicate check runs after the value is parsed, so its value still
                    // counts towards MaxNodes; the key is cleaned to one line of at most 40 chars
                    // before it goes into the message.
                    if (o.ContainsKey(key)) throw Bad("names \"" + ShareText.Clean(key, 40) + "\" twice");
                    o.Add(key, v);
                    Space();
                } while (Take(','));
                if (!Take('}')) throw Bad("is not valid JSON");
                return o;
            }

            private List<object> Array(int depth)
            {
                if (depth > Limits.MaxDepth) throw Bad("is nested too deeply");
                List<object> l = new List<object>();
                Pos++;
                Space();
                if (Take(']')) return l;
                do
                {
                    Space();
                    // A trailing comma before ']' lands in Value, which refuses ']' as invalid
                    // JSON.
                    l.Add(Value(depth));
                    Space();
                } while (Take(','));
                if (!Take(']')) throw Bad("is not valid JSON");
                return l;
            }

            private string String()
            {
                StringBuilder b = new StringBuilder();
                Pos++;
                while (true)
                {
                    if (Pos >= Text.Length) throw Bad("ends inside a text");
                    char c = Text[Pos++];
                    if (c == '"') break;
                    // Raw characters below U+0020, an unescaped newline included, end the parse;
                    // they must arrive escaped.
                    if (c < ' ') throw Bad("contains a control character inside a text");
                    if (c != '\\') { b.Append(c); continue; }
                    if (Pos >= Text.Length) throw Bad("ends inside a text");
                    char e = Text[Pos++];
                    switch (e)
                    {
                        case '"': b.Append('"'); break;
                        case '\\': b.Append('\\'); break;
                        case '/': b.Append('/'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        case 't': b.Append('\t'); break;
                        case 'u':
                            int code;
                            // Exactly four hex digits are read, upper or lower case and with no
                            // sign or spaces.
                            if (Pos + 4 > Text.Length || !int.TryParse(Text.Substring(Pos, 4), NumberStyles.AllowHexSpecifier, Inv, out code)) throw Bad("contains a broken escape");
                            Pos += 4;
                            b.Append((char)code);
                            break;
                        default: throw Bad("contains a broken escape");
                    }
                }
                string s = b.ToString();
                for (int i = 0; i < s.Length; i++)
                {
                    if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
                    else if (char.IsSurrogate(s[i])) throw Bad("contains a broken character");
                }
                return s;
            }

            private double Number()
            {
                int start = Pos;
                Take('-');
                // A leading zero stands alone: in "012" only "0" is read, and the leftover "12" is
                // then refused by the caller.
                if (Take('0')) { }
                else if (!Digits()) throw Bad("contains a broken number");
                // A decimal point needs at least one digit after it: "1." fails while "1.5"
                // passes.
                if (Take('.') && !Digits()) throw Bad("contains a broken number");
                if (Take('e') || Take('E'))
                {
                    if (!Take('+')) Take('-');
                    if (!Digits()) throw Bad("contains a broken number");
                }
                double d;
                // Only the scanned span is parsed; an overflow such as 1e400 is refused, while an
                // underflow such as 1e-400 quietly becomes 0.
                if (!double.TryParse(Text.Substring(start, Pos - start), NumberStyles.Float, Inv, out d) || double.IsInfinity(d)) throw Bad("contains a number that is too large");
                return d;
            }

            private bool Digits()
            {
                int start = Pos;
                while (Pos < Text.Length && Text[Pos] >= '0' && Text[Pos] <= '9') Pos++;
                return Pos > start;
            }

            private bool Take(char c)
            {
                if (Pos < Text.Length && Text[Pos] == c) { Pos++; return true; }
                return false;
            }

            private bool Word(string w)
            {
                if (string.CompareOrdinal(Text, Pos, w, 0, w.Length) != 0) return false;
                Pos += w.Length;
                return true;
            }
        }
    }
}
