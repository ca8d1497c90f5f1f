using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// One installed speech voice as Windows reports it, reduced to what persona matching reads:
    /// the display name, the BCP-47 culture and the gender.
    /// </summary>
    public sealed class SpeechVoiceInfo
    {
        public SpeechVoiceInfo(string name, string culture, string gender)
        {
            Name = name ?? "";
            Culture = culture ?? "";
            Gender = gender ?? "";
        }

        /// <summary>The Windows display name, e.g. "Microsoft Hazel Desktop", or "" where none is given.</summary>
        public string Name { get; }

        /// <summary>The BCP-47 culture, e.g. "en-GB", or "" where none is reported.</summary>
        public string Culture { get; }

        /// <summary>The Windows gender word, "Female", "Male" or "" where none is reported.</summary>
        public string Gender { get; }
    }

    /// <summary>
    /// The voice chosen for a persona. An empty <see cref="VoiceName"/> means "leave the voice unset",
    /// so the Windows default is used.
    /// </summary>
    public sealed class VoiceSelection
    {
        internal VoiceSelection(string voiceName, VoiceMatch match, string status)
        {
            VoiceName = voiceName;
            Match = match;
            Status = status;
        }

        /// <summary>The voice name to request, or "" for the Windows default.</summary>
        public string VoiceName { get; }

        /// <summary>Why this voice was chosen.</summary>
        public VoiceMatch Match { get; }

        /// <summary>One neutral line for the app to show: what was chosen and why. Name and culture only.</summary>
        public string Status { get; }
    }

    /// <summary>
    /// Chooses a persona's voice from the voices Windows has actually installed.
    ///
    /// <para>
    /// An installed voice chosen in Settings is honoured. Otherwise the selector prefers one of the
    /// persona's own cultures, then any English voice, then leaves the choice to Windows.
    /// </para>
    /// </summary>
    public static class PersonaVoiceSelector
    {
        /// <summary>
        /// Picks a voice.
        /// </summary>
        /// <param name="persona">The persona; <c>null</c> resolves to the default persona.</param>
        /// <param name="chosenVoice">
        /// The name chosen in Settings, or <c>null</c>/empty. A name that is installed is honoured
        /// unchanged; a name that is not installed falls through to the persona match, with the
        /// result saying so rather than failing.
        /// </param>
        /// <param name="installed">The voices Windows exposes, or <c>null</c>/empty for none.</param>
        public static VoiceSelection Select(VoicePersona persona, string chosenVoice,
            IList<SpeechVoiceInfo> installed)
        {
            if (persona == null) persona = VoicePersonas.Resolve(null);

            int count = installed == null ? 0 : installed.Count;
            string missing = "";

            if (!string.IsNullOrEmpty(chosenVoice))
            {
                // With no voices listed the chosen name is honoured as-is rather than second-guessed.
                SpeechVoiceInfo wanted = count == 0 ? new SpeechVoiceInfo(chosenVoice, "", "") : ByName(installed, chosenVoice);
                if (wanted != null)
                {
                    return new VoiceSelection(wanted.Name, VoiceMatch.UserChoice,
                        persona.DisplayName + ": " + Describe(wanted) + ", your chosen Windows voice."
                        + " The wording follows the persona.");
                }
                missing = " The chosen voice \"" + chosenVoice + "\" is not installed.";
            }

            if (count == 0)
            {
                return new VoiceSelection("", VoiceMatch.SystemDefault,
                    persona.DisplayName + ": the Windows default voice (no installed voices listed yet)." + missing);
            }

            foreach (string culture in persona.PreferredCultures)
            {
                SpeechVoiceInfo match = Best(installed, persona.PreferredGender,
                    c => string.Equals(c, culture, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    return new VoiceSelection(match.Name, VoiceMatch.Persona,
                        persona.DisplayName + ": " + Describe(match) + ", closest installed match."
                        + Accent(persona) + missing);
                }
            }

            SpeechVoiceInfo english = Best(installed, persona.PreferredGender, IsEnglish);
            if (english != null)
            {
                return new VoiceSelection(english.Name, VoiceMatch.EnglishFallback,
                    persona.DisplayName + ": " + Describe(english) + ", a general English voice"
                    + " (no " + string.Join(" or ", persona.PreferredCultures) + " voice installed)."
                    + Accent(persona) + missing);
            }

            return new VoiceSelection("", VoiceMatch.SystemDefault,
                persona.DisplayName + ": the Windows default voice, because no English voice is installed."
                + " English phrases may sound wrong; add an English voice in Windows speech settings."
                + missing);
        }

        private static string Accent(VoicePersona persona)
        {
            return string.IsNullOrEmpty(persona.AccentNote) ? "" : " " + persona.AccentNote;
        }

        private static string Describe(SpeechVoiceInfo v)
        {
            return string.IsNullOrEmpty(v.Culture) ? v.Name : v.Name + " (" + v.Culture + ")";
        }

        private static bool IsEnglish(string culture)
        {
            return string.Equals(culture, "en", StringComparison.OrdinalIgnoreCase)
                   || (culture ?? "").StartsWith("en-", StringComparison.OrdinalIgnoreCase);
        }

        private static SpeechVoiceInfo ByName(IList<SpeechVoiceInfo> installed, string name)
        {
            foreach (SpeechVoiceInfo v in installed)
            {
                if (v != null && string.Equals(v.Name, name, StringComparison.Ordinal)) return v;
            }
            return null;
        }

        /// <summary>
        /// The first voice whose culture qualifies, taking gender preference before listing order.
        /// Returns null where no installed voice qualifies.
        /// </summary>
        private static SpeechVoiceInfo Best(IList<SpeechVoiceInfo> installed, string gender, Func<string, bool> cultureOk)
        {
            SpeechVoiceInfo firstMatch = null;
            foreach (SpeechVoiceInfo v in installed)
            {
                if (v == null || !cultureOk(v.Culture)) continue;
                if (!string.IsNullOrEmpty(gender) && string.Equals(v.Gender, gender, StringComparison.OrdinalIgnoreCase)) return v;
                if (firstMatch == null) firstMatch = v;
            }
            return firstMatch;
        }
    }
}
