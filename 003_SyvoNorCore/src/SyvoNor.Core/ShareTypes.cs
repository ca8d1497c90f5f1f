using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>One condition a shared lap was driven under, and whether the sender declared or measured it.</summary>
    public sealed class ShareCondition
    {
        public ShareCondition(string value, string basis)
        {
            Value = value ?? "";
            Basis = basis ?? "";
        }

        public string Value { get; private set; }
        /// <summary>"declared" or "observed".</summary>
        public string Basis { get; private set; }
    }

    /// <summary>The condition keys a share file may carry, in the fixed order they are written.</summary>
    public static class ShareConditionKeys
    {
        public static readonly IEnumerable<string> All = Array.AsReadOnly(new[] { "tyres", "bop" });
    }

    /// <summary>A share file, or what goes into one, that is not acceptable; the message is shown as it is.</summary>
    public sealed class ShareFormatException : Exception
    {
        public ShareFormatException(string message) : base(message) { }
    }

    /// <summary>Text as it appears in share files.</summary>
    public static class ShareText
    {
        /// <summary>One trimmed line of at most maxChars: control characters become spaces, invisible format characters and broken surrogates are dropped.</summary>
        public static string Clean(string s, int maxChars)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { b.Append(c).Append(s[++i]); continue; }
                if (char.IsSurrogate(c)) continue;
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.Format) continue;
                b.Append(char.IsControl(c) || cat == UnicodeCategory.LineSeparator || cat == UnicodeCategory.ParagraphSeparator ? ' ' : c);
            }
            string text = b.ToString().Trim();
            if (text.Length <= maxChars) return text;
            int cut = maxChars > 0 && char.IsHighSurrogate(text[maxChars - 1]) ? maxChars - 1 : Math.Max(0, maxChars);
            return text.Substring(0, cut).TrimEnd();
        }

        public static string Lap(int ms) { return JournalText.LapTime(ms); }

        public static string FormatUtc(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
    }
}
