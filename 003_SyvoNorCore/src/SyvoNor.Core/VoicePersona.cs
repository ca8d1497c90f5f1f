using System;

namespace SyvoNor.Core
{
    /// <summary>A bundled voice: the character who speaks, and the Windows voice identity it asks for.</summary>
    public sealed class VoicePersona
    {
        internal VoicePersona(string id, string displayName, string description,
            string[] preferredCultures, string preferredGender, string accentNote)
        {
            Id = id; DisplayName = displayName; Description = description;
            PreferredCultures = preferredCultures; PreferredGender = preferredGender; AccentNote = accentNote;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string Description { get; }
        /// <summary>Culture preference, most specific first.</summary>
        public string[] PreferredCultures { get; }
        public string PreferredGender { get; }
        /// <summary>Why the installed voice cannot carry the accent - shown where the choice is made.</summary>
        public string AccentNote { get; }
    }

    /// <summary>The voices we bundle, and how a requested one is resolved.</summary>
    public static class VoicePersonas
    {
        public const string Engineer = "engineer";
        public const string Coach = "coach";
        public const string Bro = "bro";
        public const string DefaultId = "engineer";
        public const string DefaultLocale = "en";

        private static readonly VoicePersona[] Personas = new[]
        {
            new VoicePersona(Engineer, "Scottish engineer",
                "Clear, practical and concise, with restrained dry humour.", new[] { "en-GB" }, "Male",
                "Windows speech has no Scottish voice; a British English voice is the closest installed match."),
            new VoicePersona(Coach, "French coach",
                "Precise and encouraging, with the emphasis on the technique being corrected.",
                new[] { "en-GB", "en-IE" }, "Female",
                "Windows speech has no French-accented English voice; an English voice speaks the coach's wording."),
            new VoicePersona(Bro, "Bro friend",
                "Relaxed and friendly, casual tips that stay useful.", new[] { "en-US", "en-AU" }, "Male", ""),
        };

        /// <summary>The locales with bundled wording.</summary>
        private static readonly string[] Locales = new[] { "en" };

        public static VoicePersona[] All { get { return Personas; } }
        public static string[] SupportedLocales { get { return Locales; } }

        public static bool IsKnown(string id) { return Find(id) != null; }

        /// <summary>The persona for <paramref name="id"/>, or the engineer for anything unrecognised.</summary>
        public static VoicePersona Resolve(string id)
        {
            VoicePersona persona = Find(id);
            return persona != null ? persona : Personas[0];
        }

        /// <summary>The persona after <paramref name="id"/> in the fixed order.</summary>
        public static VoicePersona Next(string id)
        {
            VoicePersona persona = Find(id);
            if (persona == null) return Personas[0];
            int index = Array.IndexOf(Personas, persona);
            return Personas[(index + 1) % Personas.Length];
        }

        /// <summary>A supported locale for a requested one, or the bundled locale if it is not supported.</summary>
        public static string ResolveLocale(string requested)
        {
            if (string.IsNullOrWhiteSpace(requested)) return DefaultLocale;
            string trimmed = requested.Trim();
            foreach (string locale in Locales)
                if (string.Equals(locale, trimmed, StringComparison.OrdinalIgnoreCase)) return locale;
            // en-GB and en_GB both promote to the bundled English set; an unsupported language does not.
            int separator = trimmed.IndexOfAny(new[] { '-', '_' });
            if (separator > 0)
            {
                string language = trimmed.Substring(0, separator);
                foreach (string locale in Locales)
                    if (string.Equals(locale, language, StringComparison.OrdinalIgnoreCase)) return locale;
            }
            return DefaultLocale;
        }

        public static PersonalityLevel Normalize(PersonalityLevel level)
        {
            if ((int)level < (int)PersonalityLevel.Low) return PersonalityLevel.Low;
            if ((int)level > (int)PersonalityLevel.High) return PersonalityLevel.High;
            return level;
        }

        public static PersonalityLevel NextLevel(PersonalityLevel level)
        {
            switch (Normalize(level))
            {
                case PersonalityLevel.Low: return PersonalityLevel.Balanced;
                case PersonalityLevel.Balanced: return PersonalityLevel.High;
                default: return PersonalityLevel.Low;
            }
        }

        public static string LevelName(PersonalityLevel level)
        {
            switch (Normalize(level))
            {
                case PersonalityLevel.Low: return "Low";
                case PersonalityLevel.Balanced: return "Balanced";
                default: return "High";
            }
        }

        private static VoicePersona Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            string key = id.Trim();
            foreach (VoicePersona persona in Personas)
                if (string.Equals(persona.Id, key, StringComparison.OrdinalIgnoreCase)) return persona;
            return null;
        }
    }
}
