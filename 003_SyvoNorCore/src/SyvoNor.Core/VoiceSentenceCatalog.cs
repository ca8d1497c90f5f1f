/*
 * Builds the list of distinct sentence texts to synthesize for one persona and locale by crossing
 * each phrase definition with its targets and amount values, then producing a neutral text and
 * persona bodies for the selected personality levels. Deduplication is by exact text, so the first
 * occurrence of a text wins and later equal texts are dropped. EstimateAudio and Measure size the
 * resulting list for duration, PCM bytes and characters sent.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>Enumerates the fixed, deterministic phrases for voice generation.</summary>
    public static class VoiceSentenceCatalog
    {
        /// <summary>Speech rate used to estimate audio duration and size.</summary>
        public const double CharactersPerSecond = 13.5;

        /// <summary>Silence added per clip in the estimate.</summary>
        public const double PaddingSeconds = 0.4;

        /// <summary>Enumerates every sentence for one persona, locale and scope,
        /// with exact duplicates removed; the distinct count is the work.</summary>
        public static List<VoiceSentence> Enumerate(string personaId, string locale,
            VoiceCatalogScope scope)
        {
            // A null scope is replaced by a default scope rather than rejected.
            if (scope == null) scope = new VoiceCatalogScope();
            List<VoiceSentence> result = new List<VoiceSentence>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (PhraseDefinition definition in PhraseContract.All)
            {
                List<KeyValuePair<PhraseTarget, int>> targets =
                    new List<KeyValuePair<PhraseTarget, int>>();
                // Phrases without a target get a single None target; targeted phrases get each
                // corner and brake point number up to the scope's maxima.
                if (!definition.NeedsTarget)
                    targets.Add(new KeyValuePair<PhraseTarget, int>(
                        PhraseTarget.None, 0));
                else
                {
                    for (int corner = 1; corner <= scope.MaxCorner; corner++)
                        targets.Add(new KeyValuePair<PhraseTarget, int>(
                            PhraseTarget.Corner, corner));
                    for (int point = 1; point <= scope.MaxBrakePoint; point++)
                        targets.Add(new KeyValuePair<PhraseTarget, int>(
                            PhraseTarget.BrakePoint, point));
                    // Only the best.corner phrase also gets corner counts, starting at 2.
                    if (definition.Id == "best.corner")
                        for (int count = 2; count <= scope.MaxCornerCount;
                            count++)
                            targets.Add(new KeyValuePair<PhraseTarget, int>(
                                PhraseTarget.CornerCount, count));
                }
                // A targeted phrase whose maxima are all zero yields no targets and is skipped.
                if (targets.Count == 0) continue;
                List<int> amounts = new List<int>();
                if (definition.Unit == PhraseUnit.None) amounts.Add(0);
                else
                {
                    AmountRange range;
                    // Amount-bearing phrases are skipped entirely unless amounts are included and
                    // a range exists for that phrase id; the range is inclusive, so Min 1 and Max
                    // 5 give five values.
                    if (!scope.IncludeAmounts || scope.Amounts == null
                        || !scope.Amounts.TryGetValue(definition.Id, out range))
                        continue;
                    for (int value = range.Min; value <= range.Max; value++)
                        amounts.Add(value);
                }
                foreach (KeyValuePair<PhraseTarget, int> target in targets)
                    foreach (int amount in amounts)
                    {
                        SpokenPhrase phrase = PhraseContract.Create(
                            definition.Id, target.Key, target.Value, amount);
                        // Combinations for which PhraseContract.Create returns null are skipped.
                        if (phrase == null) continue;
                        bool amountBearing = definition.Unit != PhraseUnit.None;
                        // The Low level uses the phrase's neutral text as variant 0; the other
                        // levels use persona bodies numbered by their index.
                        if (scope.IncludeLow)
                            Add(result, seen, definition.Id, PersonalityLevel.Low,
                                0, phrase.NeutralText, amountBearing);
                        if (scope.IncludeBalanced)
                            AddBodies(result, seen, phrase, personaId, locale,
                                PersonalityLevel.Balanced, amountBearing);
                        if (scope.IncludeHigh)
                            AddBodies(result, seen, phrase, personaId, locale,
                                PersonalityLevel.High, amountBearing);
                    }
            }
            return result;
        }

        private static void AddBodies(List<VoiceSentence> result,
            HashSet<string> seen, SpokenPhrase phrase, string personaId,
            string locale, PersonalityLevel level, bool hasAmount)
        {
            string[] bodies = PersonaPhraseBook.Bodies(phrase.Id, personaId,
                locale, level);
            if (bodies == null) return;
            for (int index = 0; index < bodies.Length; index++)
                Add(result, seen, phrase.Id, level, index,
                    phrase.Compose(bodies[index]), hasAmount);
        }

        private static void Add(List<VoiceSentence> result, HashSet<string> seen,
            string phraseId, PersonalityLevel level, int variant, string text,
            bool hasAmount)
        {
            // Empty texts and any text already added, at any level or phrase, are skipped, so a
            // body equal to an earlier neutral text is not listed again.
            if (string.IsNullOrEmpty(text) || !seen.Add(text)) return;
            result.Add(new VoiceSentence(phraseId, level, variant, text, hasAmount));
        }

        /// <summary>Duration in seconds and bytes of 24 kHz 16-bit mono PCM.</summary>
        public static void EstimateAudio(IList<VoiceSentence> sentences,
            out double seconds, out long bytes)
        {
            // Each sentence costs its length at 13.5 characters per second plus 0.4 s; a
            // 27-character sentence gives 2.4 s.
            seconds = 0;
            foreach (VoiceSentence sentence in sentences)
                seconds += sentence.Text.Length / CharactersPerSecond
                    + PaddingSeconds;
            // Bytes are seconds × 24000 samples × 2 bytes, truncated; 2.4 s gives 115200 bytes.
            bytes = (long)(seconds * 24000 * 2);
        }

        /// <summary>Counts sentences and the characters sent to the provider.</summary>
        public static void Measure(IList<VoiceSentence> sentences, out int count,
            out long characters)
        {
            // Characters are summed from text lengths, the same measure the duration estimate
            // uses.
            count = sentences.Count;
            characters = 0;
            foreach (VoiceSentence sentence in sentences)
                characters += sentence.Text.Length;
        }
    }
}
