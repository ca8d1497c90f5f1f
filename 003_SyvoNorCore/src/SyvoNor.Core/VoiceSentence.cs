using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SyvoNor.Core
{
    /// <summary>One phrase to be spoken, at one level, with the number a number phrase carries.</summary>
    public sealed class VoiceSentence
    {
        /// <summary>
        /// Values are stored exactly as given, with no checks.
        /// </summary>
        public VoiceSentence(string phraseId, PersonalityLevel level, int variant, string text, bool hasAmount)
        { PhraseId = phraseId; Level = level; Variant = variant; Text = text; HasAmount = hasAmount; }

        public string PhraseId { get; private set; }
        public PersonalityLevel Level { get; private set; }
        public int Variant { get; private set; }
        public string Text { get; private set; }

        /// <summary>True when the text states an amount.</summary>
        public bool HasAmount { get; private set; }
    }

    /// <summary>Which personalities and numbers to enumerate.</summary>
    public sealed class VoiceCatalogScope
    {
        /// <summary>Greatest brake position to cover.</summary>
        public int MaxBrakePoint;
        /// <summary>True to speak the amount variants of the number phrases.</summary>
        public bool IncludeAmounts;
        /// <summary>Greatest corner number to cover.</summary>
        public int MaxCorner = 30;
        /// <summary>Greatest corners count to cover.</summary>
        public int MaxCornerCount = 8;
        /// <summary>
        /// Smallest and largest amount each number phrase can plausibly state, so the pack is not
        /// filled with variants of amounts that will not be spoken.
        /// </summary>
        public Dictionary<string, AmountRange> Amounts = AmountRange.Realistic();
        /// <summary>
        /// All three levels are enumerated unless a caller turns one off.
        /// </summary>
        public bool IncludeLow = true;
        public bool IncludeBalanced = true;
        public bool IncludeHigh = true;
    }

    public struct AmountRange
    {
        public readonly int Min; public readonly int Max;
        public AmountRange(int min, int max) { Min = min; Max = max; }
        /// <summary>
        /// An inverted pair counts as no amounts. For example, (5, 60) covers 56 amounts, (1, 5)
        /// covers 5, and (60, 5) covers 0. The default struct value (0, 0) covers exactly one
        /// amount, zero.
        /// </summary>
        public int Count { get { return Max >= Min ? Max - Min + 1 : 0; } }

        /// <summary>The realistic map handed in by default; a caller can adjust any number or empty it.</summary>
        public static Dictionary<string, AmountRange> Realistic()
        {
            // Each call builds a new map, so every scope starts with its own copy, and adjusting
            // one scope leaves the others unchanged. Keys are compared ordinally, so a phrase id
            // must match exactly, including case.
            return new Dictionary<string, AmountRange>(StringComparer.Ordinal)
            {
                { "brake.grade.early", new AmountRange(5, 60) },
                { "brake.grade.late", new AmountRange(5, 60) },
                { "brake.target.later", new AmountRange(1, 5) },
                { "brake.target.earlier", new AmountRange(1, 5) },
                { "brake.correct.later", new AmountRange(15, 60) },
                { "brake.correct.earlier", new AmountRange(15, 60) },
                { "throttle.pickup-earlier", new AmountRange(1, 40) },
                { "corner.min-speed", new AmountRange(2, 30) },
                { "corner.better", new AmountRange(1, 20) },
                { "best.corner-gain", new AmountRange(1, 20) },
            };
        }
    }
}
