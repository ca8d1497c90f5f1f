/*
 * Holds the synthesis parameters, renders them as a fixed-order identity line, and derives a
 * per-phrase cache key by hashing persona, identity and text together. TryParse reads an identity
 * line back into settings, so stored keys can be matched to the settings that produced them;
 * numbers round-trip only to three decimals.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// Provider settings that shape audio. Each combination gets its own
    /// cache keys, so changing any of them can never mix two qualities.
    /// </summary>
    public sealed class VoiceSynthesisSettings
    {
        public string VoiceId = "";
        public string ModelId = "eleven_flash_v2_5";
        public double Stability = 0.5;
        public double SimilarityBoost = 0.75;
        public double Style;
        public bool SpeakerBoost = true;

        public double Speed = 1.0;

        public int Seed = 7;

        public string OutputFormat = "pcm_24000";

        /// <summary>True once voice, model and a known output format are set.</summary>
        public bool IsComplete
        {
            get
            {
                // Requires a non-empty voice and model and an output format for which PcmAudio
                // reports a positive rate.
                return VoiceId.Length > 0 && ModelId.Length > 0
                    && Core.PcmAudio.RateOfFormat(OutputFormat) > 0;
            }
        }

        /// <summary>A canonical, culture independent summary used in the
        /// identity line; floats use "0.###".</summary>
        public string Identity
        {
            get
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Fields appear in a fixed order and numbers are rounded to three decimals, so 0.5
                // and 0.5004 give the same identity and therefore the same cache keys.
                return "voice=" + VoiceId
                    + ";model=" + ModelId
                    + ";stability=" + Stability.ToString("0.###", inv)
                    + ";similarity=" + SimilarityBoost.ToString("0.###", inv)
                    + ";style=" + Style.ToString("0.###", inv)
                    + ";boost=" + (SpeakerBoost ? "1" : "0")
                    + ";speed=" + Speed.ToString("0.###", inv)
                    + ";seed=" + Seed.ToString(inv)
                    + ";format=" + OutputFormat;
            }
        }

        /// <summary>
        /// The cache key for one phrase under these settings, including the
        /// persona.
        /// </summary>
        public string KeyFor(string personaId, string text)
        {
            // Newlines separate persona, identity and text inside the hashed material.
            string material = personaId + "\n" + Identity + "\n" + text;
            using (SHA256 hash = SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(Encoding.UTF8.GetBytes(material));
                StringBuilder builder = new StringBuilder(32);
                // The key is the first 16 bytes of the SHA-256 digest as 32 lowercase hex
                // characters.
                for (int index = 0; index < 16; index++)
                    builder.Append(digest[index].ToString("x2",
                        CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        /// <summary>Restores settings from an identity line.</summary>
        public static VoiceSynthesisSettings TryParse(string identity)
        {
            if (string.IsNullOrEmpty(identity)) return null;
            VoiceSynthesisSettings result = new VoiceSynthesisSettings();
            CultureInfo inv = CultureInfo.InvariantCulture;
            bool hasVoice = false;
            bool hasModel = false;
            // Each part must be key=value with a non-empty key, so an empty part such as one after
            // a trailing semicolon rejects the whole line.
            foreach (string part in identity.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals <= 0) return null;
                string key = part.Substring(0, equals);
                string value = part.Substring(equals + 1);
                double number;
                switch (key)
                {
                    case "voice":
                        result.VoiceId = value;
                        hasVoice = value.Length > 0;
                        break;
                    case "model":
                        result.ModelId = value;
                        hasModel = value.Length > 0;
                        break;
                    case "stability":
                        // Numbers use invariant culture and must be finite; any unparsable value
                        // rejects the whole line.
                        if (!double.TryParse(value, NumberStyles.Float, inv, out number)
                            || double.IsNaN(number) || double.IsInfinity(number))
                            return null;
                        result.Stability = number;
                        break;
                    case "similarity":
                        if (!double.TryParse(value, NumberStyles.Float, inv, out number)
                            || double.IsNaN(number) || double.IsInfinity(number))
                            return null;
                        result.SimilarityBoost = number;
                        break;
                    case "style":
                        if (!double.TryParse(value, NumberStyles.Float, inv, out number)
                            || double.IsNaN(number) || double.IsInfinity(number))
                            return null;
                        result.Style = number;
                        break;
                    case "speed":
                        if (!double.TryParse(value, NumberStyles.Float, inv, out number)
                            || double.IsNaN(number) || double.IsInfinity(number))
                            return null;
                        result.Speed = number;
                        break;
                    case "boost":
                        // Any value other than "1" turns the boost off.
                        result.SpeakerBoost = value == "1";
                        break;
                    case "seed":
                        int seed;
                        if (!int.TryParse(value, NumberStyles.Integer, inv, out seed))
                            return null;
                        result.Seed = seed;
                        break;
                    case "format":
                        // The format is stored unchecked here; IsComplete is what tests whether it
                        // is known.
                        result.OutputFormat = value;
                        break;
                    default:
                        // An unknown key rejects the line, while keys that are absent keep the
                        // field defaults.
                        return null;
                }
            }
            // A result is returned only when both the voice and the model were given non-empty
            // values.
            return hasVoice && hasModel ? result : null;
        }
    }
}
