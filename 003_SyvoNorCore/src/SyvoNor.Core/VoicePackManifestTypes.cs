/*
 * Defines the phrase contract that voice-pack clips are keyed to, and the parser for a pack's text
 * manifest. PhraseContract holds a fixed table of phrase definitions. Create builds a SpokenPhrase
 * from an id, a target and an amount. Recognize works the other way: it splits off a target
 * prefix, matches a body around its amount slot, then requires the rebuilt neutral text to equal
 * the input. VoicePackManifest.Parse reads header lines and tab-separated clip lines and checks
 * each clip's phrase id with PhraseContract.Find. It then validates the header against the audio
 * format the caller expects; bad lines are collected in Rejected, while header problems set Error
 * and stop parsing.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    // The fixed set of the coach's neutral spoken phrases and the means to build and recognise them.
    public static class PhraseContract
    {
        // The placeholder for the amount inside a phrase body.
        public const String AmountToken = "{amount}";

        /// <summary>
        /// Source labels stored on each definition in the table below; Find, Create and Recognize
        /// never look at them.
        /// </summary>
        private const String Braking = "BrakingAnalyzer";
        private const String Corner = "CornerAnalyzer";
        private const String Throttle = "ThrottleAnalyzer";
        private const String Technique = "BrakeTechniqueAnalyzer";
        private const String Bests = "CornerBestsAnalyzer";
        private const String Reference = "ReferenceManager";

        // The sources whose sentences are spoken word for word rather than from a phrase.
        public static readonly String[] VerbatimSources = new String[]
        {
            "SetupAdvisorAnalyzer: setup advice sentences (SetupText.SpokenText), the revert sentence and the brake balance experiment prompt; stationary only",
            "ReplayCaptureAnalyzer: replay capture completed, rejected and unavailable; stationary only",
            "FeedbackModule: \"Talk test N\"",
            "FeedbackPanel: the test phrase and the beep timing sentence"
        };

        /// <summary>
        /// Returns the definition table itself, in the order that Find and Recognize search it.
        /// </summary>
        public static PhraseDefinition[] All
        {
            get { return Definitions; }
        }

        /// <summary>
        /// Linear, ordinal (case-sensitive) lookup by id; returns null when no definition carries
        /// the id, a null id included.
        /// </summary>
        public static PhraseDefinition Find(String id)
        {
            foreach (PhraseDefinition definition in Definitions)
            {
                if (String.Equals(definition.Id, id, StringComparison.Ordinal))
                {
                    return definition;
                }
            }
            return null;
        }

        // A saying for a known phrase, or null when the target or amount does not fit it.
        public static SpokenPhrase Create(String id, PhraseTarget target, int targetNumber, int amount)
        {
            PhraseDefinition definition = Find(id);
            if (definition == null)
            {
                return null;
            }
            // A definition with NeedsTarget must get a target other than None, and one without
            // must get None; every table entry except the new-best-lap one needs a target.
            if (definition.NeedsTarget != (target != PhraseTarget.None))
            {
                return null;
            }
            // Target numbers are 1-based, matching PhraseBook.Corner, which prints nothing below
            // 1.
            if (target != PhraseTarget.None && targetNumber < 1)
            {
                return null;
            }
            // Amounts are non-negative, and a fixed sentence (unit None) accepts only 0. Example:
            // Create("brake.grade.early", Corner, 5, 12) speaks "Turn 5, early, 12 metres", while
            // the same call with amount -3 returns null.
            if (amount < 0 || (definition.Unit == PhraseUnit.None && amount != 0))
            {
                return null;
            }
            // With no target the number is stored as 0 whatever the caller passed, so an
            // untargeted saying has only one form.
            return new SpokenPhrase(definition, target, target == PhraseTarget.None ? 0 : targetNumber, amount);
        }

        // The saying whose neutral text is exactly this text, or null.
        public static SpokenPhrase Recognize(String neutralSpokenText)
        {
            // Null or empty text recognises nothing; this check also keeps SplitTarget from
            // running on null.
            if (String.IsNullOrEmpty(neutralSpokenText))
            {
                return null;
            }
            PhraseTarget target;
            int targetNumber;
            // The target prefix is split off once, and every definition is then tried against the
            // same remainder.
            String rest = SplitTarget(neutralSpokenText, out target, out targetNumber);
            foreach (PhraseDefinition definition in Definitions)
            {
                int amount;
                // Definitions are tried in table order; whether a target is present must agree
                // with NeedsTarget before the body is matched.
                if (definition.NeedsTarget == (target != PhraseTarget.None) && MatchBody(definition, rest, out amount))
                {
                    var phrase = new SpokenPhrase(definition, target, targetNumber, amount);
                    // Round-trip check: the candidate must rebuild exactly the input. "Turn 5,
                    // early, 012 metres" and "Turn 5, early, 1 metres" parse to amounts 12 and 1,
                    // but they rebuild as "12 metres" and "1 metre", so the loop moves on and they
                    // end up unrecognised.
                    if (String.Equals(phrase.NeutralText, neutralSpokenText, StringComparison.Ordinal))
                    {
                        return phrase;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Shorthand for the table below; params gathers the trailing keywords, so a call that
        /// passes none stores an empty array.
        /// </summary>
        private static PhraseDefinition Def(String id, String source, String body, PhraseUnit unit,
                                            bool needsTarget, params String[] keywords)
        {
            return new PhraseDefinition(id, source, body, unit, needsTarget, keywords);
        }

        // Splits a leading "Turn N, " / "Brake point N, " / "N corners, " off the text.
        private static String SplitTarget(String text, out PhraseTarget target, out int number)
        {
            // Both outputs default to no target, so every early return leaves the text whole and
            // untargeted.
            target = PhraseTarget.None;
            number = 0;
            // Only the first ", " counts. comma <= 0 covers both a missing separator and one at
            // the very start, which would leave an empty head.
            int comma = text.IndexOf(", ", StringComparison.Ordinal);
            if (comma <= 0)
            {
                return text;
            }
            String head = text.Substring(0, comma);
            int value;
            // Each form needs a digits-only number of at least 1. Example: "Brake point 3, good"
            // gives BrakePoint, 3 and remainder "good". "New best lap, reference updated" has a
            // head that fits no form, so it comes back whole with no target.
            if (head.StartsWith("Turn ", StringComparison.Ordinal) && TryNumber(head.Substring(5), out value) && value >= 1)
            {
                target = PhraseTarget.Corner;
            }
            else if (head.StartsWith("Brake point ", StringComparison.Ordinal) && TryNumber(head.Substring(12), out value) && value >= 1)
            {
                target = PhraseTarget.BrakePoint;
            }
            else if (head.EndsWith(" corners", StringComparison.Ordinal) && TryNumber(head.Substring(0, head.Length - 8), out value) && value >= 1)
            {
                target = PhraseTarget.CornerCount;
            }
            else
            {
                return text;
            }
            number = value;
            // The +2 skips the comma and the space after it.
            return text.Substring(comma + 2);
        }

        private static bool MatchBody(PhraseDefinition definition, String rest, out int amount)
        {
            amount = 0;
            // A body with no slot must equal the remainder exactly; with a slot, the body's text
            // before and after the token must frame the amount.
            int slot = definition.NeutralBody.IndexOf(AmountToken, StringComparison.Ordinal);
            if (slot < 0)
            {
                return String.Equals(rest, definition.NeutralBody, StringComparison.Ordinal);
            }
            String before = definition.NeutralBody.Substring(0, slot);
            String after = definition.NeutralBody.Substring(slot + AmountToken.Length);
            // At least one character must lie between the fixed parts. Example: the body "target
            // {amount} later" gives before "target " and after " later", so "target 5 metres
            // later" leaves "5 metres" for TryAmount.
            if (rest.Length <= before.Length + after.Length)
            {
                return false;
            }
            if (!rest.StartsWith(before, StringComparison.Ordinal) || !rest.EndsWith(after, StringComparison.Ordinal))
            {
                return false;
            }
            String amountText = rest.Substring(before.Length, rest.Length - before.Length - after.Length);
            return TryAmount(definition.Unit, amountText, out amount);
        }

        private static bool TryAmount(PhraseUnit unit, String text, out int amount)
        {
            amount = 0;
            // The amount text is a number, one space, then the unit words. The first space splits
            // them, and a leading space or no space at all fails.
            int space = text.IndexOf(' ');
            if (space <= 0)
            {
                return false;
            }
            int value;
            if (!TryNumber(text.Substring(0, space), out value))
            {
                return false;
            }
            String word = text.Substring(space + 1);
            switch (unit)
            {
                // Singular and plural are both accepted whatever the number; Recognize's round
                // trip later rejects the wrong one.
                case PhraseUnit.Metres:
                    amount = value;
                    return word == "metre" || word == "metres";
                case PhraseUnit.Kmh:
                    amount = value;
                    return word == "kilometre an hour" || word == "kilometres an hour";
                // Tenths are stored as whole tenths: "5 tenths" gives 5, "3 seconds" gives 30, and
                // "1 second 5" gives 1 * 10 + 5 = 15, which PhraseBook.Tenths(1.5) prints back as
                // "1 second 5".
                case PhraseUnit.Tenths:
                    if (word == "tenth" || word == "tenths")
                    {
                        amount = value;
                        return true;
                    }
                    foreach (String seconds in new String[] { "seconds", "second" })
                    {
                        if (word == seconds)
                        {
                            amount = value * 10;
                            return true;
                        }
                        int fraction;
                        // The trailing number is a single tenth, so only 0 to 9 is allowed. "2
                        // seconds 0" parses to 20, but the round trip rejects it because the
                        // builder drops a zero fraction and prints "2 seconds".
                        if (word.StartsWith(seconds + " ", StringComparison.Ordinal) &&
                            TryNumber(word.Substring(seconds.Length + 1), out fraction) && fraction <= 9)
                        {
                            amount = value * 10 + fraction;
                            return true;
                        }
                    }
                    return false;
                default:
                    return false;
            }
        }

        private static bool TryNumber(String text, out int value)
        {
            value = 0;
            // Accepts only the characters 0 to 9, one to six of them, so signs and spaces fail.
            // The largest value, 999999, keeps value * 10 + 9 in TryAmount inside int range.
            if (text.Length == 0 || text.Length > 6)
            {
                return false;
            }
            foreach (char c in text)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return int.TryParse(text, System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Table order is Recognize's search order: the first definition whose rebuilt text equals
        /// the input wins. Each body holds {amount} at most once, and MatchBody reads only the
        /// first occurrence.
        /// </summary>
        private static readonly PhraseDefinition[] Definitions = new PhraseDefinition[]
        {
            Def("brake.grade.early", Braking, "early, {amount}", PhraseUnit.Metres, true, "early"),
            Def("brake.grade.late", Braking, "late, {amount}", PhraseUnit.Metres, true, "late"),
            Def("brake.grade.missed", Braking, "missed brake point", PhraseUnit.None, true, "missed", "brake point"),
            Def("brake.grade.good", Braking, "good", PhraseUnit.None, true),
            Def("brake.target.later", Braking, "target {amount} later", PhraseUnit.Metres, true, "target", "later"),
            Def("brake.target.earlier", Braking, "target {amount} earlier", PhraseUnit.Metres, true, "target", "earlier"),
            Def("brake.correct.later", Braking, "brake later, about {amount}", PhraseUnit.Metres, true, "brake later", "about"),
            Def("brake.correct.earlier", Braking, "brake earlier, about {amount}", PhraseUnit.Metres, true, "brake earlier", "about"),
            Def("corner.entry-too-fast", Corner, "too fast on entry, slow the car earlier", PhraseUnit.None, true, "too fast", "entry", "earlier"),
            Def("corner.min-speed", Corner, "carry more speed to the apex, about {amount}", PhraseUnit.Kmh, true, "more speed", "apex", "about"),
            Def("corner.apex-later", Corner, "apex later", PhraseUnit.None, true, "apex", "later"),
            Def("corner.better", Corner, "better, {amount}", PhraseUnit.Tenths, true, "better"),
            Def("throttle.wheelspin", Throttle, "wheelspin on exit, squeeze the throttle", PhraseUnit.None, true, "wheelspin", "exit", "squeeze"),
            Def("throttle.pickup-earlier", Throttle, "back on the throttle earlier, about {amount}", PhraseUnit.Metres, true, "throttle", "earlier", "about"),
            Def("throttle.full-sooner", Throttle, "full throttle sooner", PhraseUnit.None, true, "full throttle", "sooner"),
            Def("throttle.tcs", Throttle, "traction control is cutting in, feed the throttle in", PhraseUnit.None, true, "traction control", "feed"),
            Def("throttle.smoother", Throttle, "smoother on the throttle", PhraseUnit.None, true, "smooth", "throttle"),
            Def("throttle.commit", Throttle, "commit to the throttle", PhraseUnit.None, true, "commit", "throttle"),
            Def("throttle.reference-flat", Throttle, "the reference is flat here", PhraseUnit.None, true, "reference", "flat"),
            Def("technique.front-lock", Technique, "front lock-up, ease the first pressure", PhraseUnit.None, true, "front lock-up", "ease"),
            Def("technique.rear-lock", Technique, "rear lock-up", PhraseUnit.None, true, "rear lock-up"),
            Def("technique.hold-longer", Technique, "hold the brake a little longer into the turn", PhraseUnit.None, true, "hold the brake", "longer", "turn"),
            Def("technique.squeeze-harder", Technique, "squeeze harder at the start", PhraseUnit.None, true, "squeeze harder", "start"),
            Def("technique.brake-harder", Technique, "brake harder at the start", PhraseUnit.None, true, "brake harder", "start"),
            Def("technique.release-earlier", Technique, "release the brake earlier", PhraseUnit.None, true, "release the brake", "earlier"),
            Def("best.corner", Bests, "new best", PhraseUnit.None, true, "new best"),
            Def("best.corner-gain", Bests, "new best, {amount}", PhraseUnit.Tenths, true, "new best"),
            Def("reference.new-best-lap", Reference, "New best lap, reference updated", PhraseUnit.None, false, "new best lap", "reference updated")
        };
    }

    /// <summary>
    /// One accepted clip line. ParseClip fills it from tab fields 1 to 7, since field 0 is the
    /// "clip" tag: phrase id, level, variant, file, sha256, duration in milliseconds and text. The
    /// string fields start empty, not null.
    /// </summary>
    public sealed class VoicePackClip
    {
        public PersonalityLevel Level;
        public int Variant;
        public double DurationMs;
        public String PhraseId = "", File = "", Sha256 = "", Text = "";
    }

    // Parser for the per-pack manifest. Parsing never throws -- a bad manifest is a rejected,
    // unusable result with one human-readable reason.
    public sealed class VoicePackManifest
    {
        public const String FileName = "voicepack.txt";
        public const int SupportedFormat = 1;
        /// <summary>
        /// Character cap on the whole manifest text, checked before any splitting.
        /// </summary>
        public const int MaxManifestChars = 8 * 1024 * 1024;
        /// <summary>
        /// Cap on accepted clips and rejected lines counted together.
        /// </summary>
        public const int MaxClips = 20000;
        /// <summary>
        /// Phrase id for clips spoken word for word; ParseClip accepts it without a contract
        /// lookup.
        /// </summary>
        public const String VerbatimPhraseId = "verbatim";

        public int Format;
        public int SampleRate, Bits, Channels;
        public String Pack = "", Version = "", Persona = "", Locale = "", Voice = "", Source = "",
            Licence = "", Settings = "";
        public readonly List<VoicePackClip> Clips = new List<VoicePackClip>();
        public readonly List<String> Rejected = new List<String>();
        public String Error = "";
        /// <summary>
        /// An empty Error means usable; rejected lines on their own never make a manifest unusable.
        /// </summary>
        public bool Usable { get { return Error.Length == 0; } }
        /// <summary>
        /// Example: pack "a", version "2" and settings "s" give "a@2#s".
        /// </summary>
        public String Identity { get { return Pack + "@" + Version + "#" + Settings; } }

        public static VoicePackManifest Parse(String text, int expectedSampleRate, int expectedBits, int expectedChannels)
        {
            var m = new VoicePackManifest();
            // Empty text, or text longer than MaxManifestChars, fails at once before any line is
            // read.
            if (String.IsNullOrEmpty(text) || text.Length > MaxManifestChars)
            {
                m.Error = "the manifest is empty or exceeds the metadata limit";
                return m;
            }
            var header = new Dictionary<String, String>(StringComparer.Ordinal);
            var seenText = new HashSet<String>(StringComparer.Ordinal);
            // CRLF and lone CR both become LF, so all three line-ending styles split alike; i + 1
            // below is then the 1-based line number used in the reasons.
            String[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                String line = lines[i];
                // The line length and the clip plus rejected-reason count are bounded.
                if (line.Length > 4096 || m.Clips.Count + m.Rejected.Count >= MaxClips)
                {
                    m.Error = "the manifest exceeds the metadata limit";
                    return m;
                }
                // Blank lines, and lines whose first non-space character is #, are skipped and add
                // nothing to Clips or Rejected.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                String where = "line " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A clip line needs the exact prefix "clip" plus a tab; any other line is treated
                // as a header line.
                if (line.StartsWith("clip\t", StringComparison.Ordinal))
                {
                    String reason;
                    VoicePackClip clip = ParseClip(line, out reason);
                    // A failed clip is recorded with its line and the reason from the first check
                    // that failed.
                    if (clip == null)
                    {
                        m.Rejected.Add(where + ": " + reason);
                    }
                    else if (!seenText.Add(clip.Text))
                    {
                        m.Rejected.Add(where + ": a clip for this text is already listed");
                    }
                    else
                    {
                        // Only clips with new text reach this point. A repeated text, whatever its
                        // phrase id or level, is rejected at its later line, compared ordinally.
                        m.Clips.Add(clip);
                    }
                }
                else
                {
                    int eq = line.IndexOf('=');
                    // A line with no '=', or with '=' as its first character, has no key. Keys and
                    // values are trimmed, and a repeated key keeps its later value.
                    if (eq <= 0)
                    {
                        m.Rejected.Add(where + ": not a header or clip line");
                        continue;
                    }
                    header[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            // Header checks stop at the first problem, in this order: a missing or empty required
            // key, the format, the persona, non-numeric audio fields, then an audio format
            // mismatch.
            String[] required = { "format", "pack", "version", "persona", "locale",
                                  "sample-rate", "bits", "channels", "voice", "source", "licence", "settings" };
            foreach (String key in required)
            {
                String value;
                if (!header.TryGetValue(key, out value) || value.Length == 0)
                {
                    m.Error = "the header \"" + key + "\" is missing";
                    return m;
                }
            }
            // A format that does not parse leaves Format at 0, which then fails the check below,
            // and the raw text is quoted in the message.
            int.TryParse(header["format"], System.Globalization.NumberStyles.None,
                         System.Globalization.CultureInfo.InvariantCulture, out m.Format);
            if (m.Format != SupportedFormat)
            {
                m.Error = "manifest format " + header["format"] + " is not supported (this version reads format " +
                          SupportedFormat + ")";
                return m;
            }
            m.Pack = header["pack"];
            m.Version = header["version"];
            m.Persona = header["persona"];
            m.Locale = header["locale"];
            m.Voice = header["voice"];
            m.Source = header["source"];
            m.Licence = header["licence"];
            m.Settings = header["settings"];
            if (!VoicePersonas.IsKnown(m.Persona))
            {
                m.Error = "the persona \"" + m.Persona + "\" is unknown";
                return m;
            }
            // Once the persona is known, the stored value is replaced by the Id that
            // VoicePersonas.Resolve returns.
            m.Persona = VoicePersonas.Resolve(m.Persona).Id;
            if (!int.TryParse(header["sample-rate"], System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out m.SampleRate) ||
                !int.TryParse(header["bits"], System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out m.Bits) ||
                !int.TryParse(header["channels"], System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out m.Channels))
            {
                m.Error = "sample-rate, bits and channels must be whole numbers";
                return m;
            }
            // A 24 kHz pack is also accepted where 44100 Hz output is expected.
            if ((m.SampleRate != expectedSampleRate && !(m.SampleRate == 24000 && expectedSampleRate == 44100))
                || m.Bits != expectedBits || m.Channels != expectedChannels)
            {
                // Example: when 44100 Hz, 16-bit, 1 ch is expected, a pack declaring 24000 or
                // 44100 Hz with 16 bits and 1 channel passes; a 44100 Hz pack where 24000 is
                // expected fails.
                m.Error = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "the audio format {0} Hz {1}-bit {2} ch is not the {3} Hz {4}-bit {5} ch the voice output plays",
                    m.SampleRate, m.Bits, m.Channels, expectedSampleRate, expectedBits, expectedChannels);
                return m;
            }
            // Reaching this point leaves Error empty, so Usable is true even when Rejected lists
            // bad lines.
            return m;
        }

        private static VoicePackClip ParseClip(String line, out String reason)
        {
            reason = "";
            String[] f = line.Split('\t');
            // Exactly eight fields are required, so the text, which is the last field, can never
            // contain a tab.
            if (f.Length != 8)
            {
                reason = "a clip line needs 8 tab-separated fields";
                return null;
            }
            // Backslashes become slashes before the path checks, so "..\x.wav" is caught as
            // "../x.wav"; the hash is lower-cased so upper-case hex passes IsSha256.
            var clip = new VoicePackClip
            {
                PhraseId = f[1].Trim(), File = f[4].Trim().Replace('\\', '/'), Sha256 = f[5].Trim().ToLowerInvariant(),
                Text = f[7].Trim()
            };
            // The checks run in a fixed order, and only the first one that fails is reported.
            if (clip.PhraseId != VerbatimPhraseId && PhraseContract.Find(clip.PhraseId) == null)
            {
                reason = "unknown phrase id \"" + clip.PhraseId + "\"";
                return null;
            }
            PersonalityLevel level;
            if (!TryLevel(f[2].Trim(), out level))
            {
                reason = "the level must be low, balanced or high";
                return null;
            }
            clip.Level = level;
            // NumberStyles.None allows digits only, so a signed variant fails.
            if (!int.TryParse(f[3].Trim(), System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out clip.Variant))
            {
                reason = "the variant must be a whole number";
                return null;
            }
            // The path must stay inside the pack folder: it must not be empty or rooted, must
            // contain no colon, and must have no ".." segment at its start, middle or end.
            // "voices/a.wav" passes; "a/../../b.wav" fails on "/../".
            if (clip.File.Length == 0 || clip.File.StartsWith("/", StringComparison.Ordinal) ||
                clip.File.IndexOf(':') >= 0 || clip.File == ".." || clip.File.StartsWith("../", StringComparison.Ordinal) ||
                clip.File.Contains("/../") || clip.File.EndsWith("/..", StringComparison.Ordinal))
            {
                reason = "the file must be a relative path inside the pack folder";
                return null;
            }
            if (!IsSha256(clip.Sha256))
            {
                reason = "the sha256 must be 64 hex digits";
                return null;
            }
            // !(DurationMs > 0.0) rejects zero, negative values and NaN alike; infinity is
            // rejected separately.
            if (!double.TryParse(f[6].Trim(), System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out clip.DurationMs) ||
                !(clip.DurationMs > 0.0) || double.IsInfinity(clip.DurationMs))
            {
                reason = "the duration must be a positive number of milliseconds";
                return null;
            }
            if (clip.Text.Length == 0)
            {
                reason = "the text is empty";
                return null;
            }
            return clip;
        }

        private static bool TryLevel(String text, out PersonalityLevel level)
        {
            // Case-insensitive match on the already trimmed text; on failure the level stays Low
            // and false is returned.
            level = PersonalityLevel.Low;
            switch (text.ToLowerInvariant())
            {
                case "low": level = PersonalityLevel.Low; return true;
                case "balanced": level = PersonalityLevel.Balanced; return true;
                case "high": level = PersonalityLevel.High; return true;
                default: return false;
            }
        }

        private static bool IsSha256(String hex)
        {
            // Called on the lower-cased hash, so only 0-9 and a-f are accepted here.
            if (hex.Length != 64)
            {
                return false;
            }
            foreach (char c in hex)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
