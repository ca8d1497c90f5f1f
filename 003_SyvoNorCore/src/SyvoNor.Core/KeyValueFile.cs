/*
 * Keeps string pairs in a list of keys beside a dictionary, so lookups are direct and saved files
 * keep their first-insertion order. Parse and Load fill it from text. Save writes the header as
 * '#' lines and then every pair through the store's atomic write. The typed setters and getters
 * format and parse with the invariant culture, and each getter returns its default when a key is
 * missing or does not parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>Plain key=value text file: one pair a line in insertion order, '#' lines are comments.</summary>
    public sealed class KeyValueFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly List<string> _keys = new List<string>();
        /// <summary>
        /// Ordinal comparison: keys are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        public IEnumerable<string> Keys { get { return _keys; } }

        public static KeyValueFile Parse(TextReader reader)
        {
            var file = new KeyValueFile();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = t.IndexOf('=');
                // Only the first '=' splits, so a value may itself contain '='. A repeated key
                // keeps its first position but takes the later value.
                if (eq <= 0) continue;
                string key = t.Substring(0, eq).Trim();
                if (key.Length > 0) file.Set(key, t.Substring(eq + 1).Trim());
            }
            return file;
        }

        /// <summary>The file at the path; empty when there is none.</summary>
        public static KeyValueFile Load(FileStore store, string path)
        {
            if (!store.Exists(path)) return new KeyValueFile();
            using (Stream s = store.OpenRead(path))
            using (var reader = new StreamReader(s, Encoding.UTF8)) return Parse(reader);
        }

        public void Save(FileStore store, string path, string header)
        {
            store.WriteAtomic(path, s =>
            {
                // The writer leaves the stream open: disposing it flushes the text and leaves
                // closing the stream to the store.
                using (var w = new StreamWriter(s, new UTF8Encoding(false), 4096, true))
                {
                    w.NewLine = "\n";
                    if (!string.IsNullOrEmpty(header))
                        foreach (string line in header.Replace("\r", "").Split('\n')) w.WriteLine("# " + line);
                    foreach (string key in _keys) w.WriteLine(key + "=" + _values[key]);
                }
            });
        }

        public void Set(string key, string value)
        {
            if (!_values.ContainsKey(key)) _keys.Add(key);
            // A null value is stored as an empty string.
            _values[key] = value ?? "";
        }

        public void Set(string key, int value) { Set(key, value.ToString(Inv)); }
        /// <summary>
        /// The "R" format writes a string that reads back as the same double.
        /// </summary>
        public void Set(string key, double value) { Set(key, value.ToString("R", Inv)); }
        public void Set(string key, bool value) { Set(key, value ? "true" : "false"); }

        public void SetUtc(string key, DateTime value)
        {
            // An Unspecified time is taken as already UTC; only Local is converted. The "o" format
            // writes a round-trip ISO 8601 stamp.
            DateTime utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            Set(key, utc.ToString("o", Inv));
        }

        public bool Contains(string key) { return _values.ContainsKey(key); }

        public bool Remove(string key)
        {
            if (!_values.Remove(key)) return false;
            _keys.Remove(key);
            return true;
        }

        public string GetString(string key, string defaultValue)
        {
            string v; return _values.TryGetValue(key, out v) ? v : defaultValue;
        }

        public int GetInt(string key, int defaultValue)
        {
            // A missing key parses "" and fails, so it returns the default, just as a malformed
            // value does.
            int v; return int.TryParse(GetString(key, ""), NumberStyles.Integer, Inv, out v) ? v : defaultValue;
        }

        public double GetDouble(string key, double defaultValue)
        {
            double v; return double.TryParse(GetString(key, ""), NumberStyles.Float, Inv, out v) ? v : defaultValue;
        }

        public bool GetBool(string key, bool defaultValue)
        {
            // bool.TryParse accepts "true" and "false" in any letter case.
            bool v; return bool.TryParse(GetString(key, ""), out v) ? v : defaultValue;
        }

        public DateTime GetUtc(string key, DateTime defaultValue)
        {
            DateTime v;
            // A stamp without a zone is read as UTC, and the result always comes back as UTC.
            return DateTime.TryParse(GetString(key, ""), Inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out v)
                ? v : defaultValue;
        }
    }
}
