using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// A <see cref="FeedbackPlayer"/> decorator that speaks a persona's own wording, kept apart from
    /// the phrases tests, logs and the confidence gate recognise. See <see cref="PersonaPhraseBook"/>.
    ///
    /// It does not change which coaching plays, the shared <see cref="FeedbackManager"/> queue, or
    /// what the overlay shows. With the personality at Off it passes every message through
    /// untouched, so switching it off restores the original behaviour note for note.
    /// </summary>
    public sealed class PersonaFeedbackPlayer : FeedbackPlayer
    {
        /// <summary>How many styled messages are remembered, so a message already styled once is not assembled again.</summary>
        private const int MaxStyled = 128;

        private readonly CoachSettings _settings;
        private readonly FeedbackPlayer _inner;

        /// <summary>The persona the catalogue is rendered for; falls back to the settings' persona when null.</summary>
        private readonly string _activePersona;

        private readonly object _lock = new object();

        /// <summary>Styled copies of the messages this player is asked about, keyed by message id.</summary>
        private readonly Dictionary<long, Styled> _styled = new Dictionary<long, Styled>();

        /// <summary>Messages accepted by the short-sentence test, which are spoken without styling from then on.</summary>
        private readonly HashSet<long> _short = new HashSet<long>();

        public PersonaFeedbackPlayer(CoachSettings settings, FeedbackPlayer inner, string activePersona = null)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
            _inner = inner ?? throw new ArgumentNullException("inner");
            _activePersona = activePersona;
        }

        /// <summary>The speaking path underneath this decorator.</summary>
        public FeedbackPlayer Inner { get { return _inner; } }

        /// <summary>
        /// A priority-0 message or a key correction is "urgent": at High it is styled at Balanced
        /// rather than gaining a flourish. The classification comes from the already prioritised
        /// fields, never from the wording.
        /// </summary>
        public static bool IsUrgent(FeedbackMessage message)
        {
            return message != null && (message.Priority == FeedbackPriority.Correction || message.IsKeyCorrection);
        }

        /// <summary>
        /// The persona's own wording for a spoken phrase, or <paramref name="spokenText"/> unchanged where
        /// it cannot be styled. Pure: same inputs, same wording.
        /// </summary>
        public static string Style(string spokenText, string personaId, string locale, PersonalityLevel level,
            long seed, bool urgent)
        {
            if (string.IsNullOrEmpty(spokenText)) return "";
            if (VoicePersonas.Normalize(level) == PersonalityLevel.Off) return spokenText;

            SpokenPhrase entry = PhraseContract.Recognize(spokenText);
            if (entry == null) return spokenText;

            string styled = PersonaPhraseBook.Render(entry, personaId, locale, level, seed, urgent);
            return string.IsNullOrEmpty(styled) ? spokenText : styled;
        }

        /// <summary>
        /// The text this player speaks for a message: the persona's styling where one applies,
        /// otherwise the message's own spoken text.
        /// </summary>
        public string SpokenTextFor(FeedbackMessage message)
        {
            return message == null ? "" : Translate(message).SpokenText;
        }

        public override void Prepare(FeedbackMessage message)
        {
            if (message == null) return;
            _inner.Prepare(Translate(message));
        }

        public override bool IsReady(FeedbackMessage message)
        {
            return message != null && _inner.IsReady(Translate(message));
        }

        public override double DurationMs(FeedbackMessage message)
        {
            return message == null ? double.NaN : _inner.DurationMs(Translate(message));
        }

        public override void Play(FeedbackMessage message)
        {
            if (message == null) return;
            _inner.Play(Translate(message));
        }

        public override void PlayEarcon(Earcon earcon)
        {
            _inner.PlayEarcon(earcon);
        }

        public override FeedbackPlaybackReceipt PlayWithReceipt(FeedbackMessage message)
        {
            return message == null
                ? FeedbackPlaybackReceipt.Display("No message")
                : _inner.PlayWithReceipt(Translate(message));
        }

        public override FeedbackPlaybackReceipt PlayEarconWithReceipt(Earcon earcon)
        {
            return _inner.PlayEarconWithReceipt(earcon);
        }

        public override bool IsBusy { get { return _inner.IsBusy; } }
        public override object PlaybackRoute { get { return _inner.PlaybackRoute; } }
        public override bool BufferedCompletion { get { return _inner.BufferedCompletion; } }
        public override int StopVersion { get { return _inner.StopVersion; } }

        public override bool TryShortVariant(FeedbackMessage message)
        {
            if (message == null || string.IsNullOrEmpty(message.SpokenText)) return false;
            // Where styling changes nothing there is no shorter wording to fall back to.
            string spoken = Translate(message).SpokenText;
            if (spoken == message.SpokenText) return false;

            lock (_lock)
            {
                if (_short.Count >= MaxStyled) _short.Clear();
                _short.Add(message.Id);
            }
            // From now on the message is spoken in its unstyled wording; prepare that.
            _inner.Prepare(message);
            return true;
        }

        public override void Stop() { _inner.Stop(); }

        public override string StatusText { get { return _inner.StatusText; } }
        public override string SpeechProblem { get { return _inner.SpeechProblem; } }
        public override FeedbackDeliveryMode? LastPlaybackMode { get { return _inner.LastPlaybackMode; } }
        public override string OutputProblem { get { return _inner.OutputProblem; } }

        private FeedbackMessage Translate(FeedbackMessage message)
        {
            if (string.IsNullOrEmpty(message.SpokenText)) return message;

            // A message the short-sentence test accepted stays on its unstyled wording.
            lock (_lock)
            {
                if (_short.Contains(message.Id)) return message;
            }

            string persona = _activePersona ?? _settings.VoicePersona;
            string locale = _settings.SpeechLocale;
            PersonalityLevel level = PersonaPhraseBook.EffectiveLevel(
                _settings.PersonalityLevel, IsUrgent(message));

            if (level == PersonalityLevel.Off) return message;

            lock (_lock)
            {
                Styled cached;
                if (_styled.TryGetValue(message.Id, out cached)
                    && cached.Level == level
                    && string.Equals(cached.Persona, persona, StringComparison.Ordinal)
                    && string.Equals(cached.Locale, locale, StringComparison.Ordinal))
                {
                    return cached.Message;
                }
            }

            string spoken = Style(message.SpokenText, persona, locale, level, message.Id, IsUrgent(message));
            FeedbackMessage translated;
            if (string.Equals(spoken, message.SpokenText, StringComparison.Ordinal))
            {
                translated = message;
            }
            else
            {
                // Everything the policy decided is kept. Only the words spoken aloud change.
                translated = new FeedbackMessage(
                    message.Key, message.Topic, message.Priority, message.IsKeyCorrection,
                    message.CornerId, message.LapNumber, spoken, message.DisplayText,
                    message.CreatedWallMs, message.ExpiresWallMs - message.CreatedWallMs,
                    message.Window, message.Earcon, message.Coaching,
                    message.SourceSessionGeneration, message.SourceLapId);
            }

            lock (_lock)
            {
                if (_styled.Count >= MaxStyled && !_styled.ContainsKey(message.Id)) _styled.Clear();
                _styled[message.Id] = new Styled
                {
                    Persona = persona,
                    Locale = locale,
                    Level = level,
                    Message = translated,
                };
            }
            return translated;
        }

        private sealed class Styled
        {
            public string Persona;
            public string Locale;
            public PersonalityLevel Level;
            public FeedbackMessage Message;
        }
    }
}
