/*
 * Decides how each coaching message is voiced and submits the chosen audio to the voice lane
 * behind the switchable beep player. A message is expected to pass through Prepare, then IsReady
 * and DurationMs, then Play. The measuring calls store a per-message selection in
 * VoicePlaybackSelection, and PlayWithReceipt takes that selection and submits its bytes, so the
 * duration reported earlier belongs to the audio that plays. Audio comes from a voice pack clip,
 * then the provider clip cache, then the renderer's phrase cache. When speech cannot be used, the
 * result is an earcon or display only. Submissions, earcons and Stop share one lock, and every
 * submission replaces the receipt that status text and LastPlaybackMode report.
 */
using System;
using System.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>Synthetic baseline voice with optional voice packs and a provider clip cache.
    /// Playback order is pack, provider cache, then synthetic speech, and the fallback state
    /// is reported rather than silent.</summary>
    public sealed class WindowsFeedbackPlayer : FeedbackPlayer, IDisposable
    {
        /// <summary>44.1 kHz 16-bit mono: bytes per millisecond, to turn a clip into a
        /// duration.</summary>
        private const double BytesPerMs = 88.2; // 44.1 kHz * 2 bytes / 1000 ms

        private readonly CoachSettings _settings;
        private readonly SwitchableBeepPlayer _beeps;
        private readonly CoachLog _log;
        private readonly PhraseCache _cache;
        private readonly SpeechRenderer _renderer;
        private readonly EarconBank _earcons;
        private readonly VoicePackStore _packs;
        private readonly VoiceFillStore _fills;

        public WindowsFeedbackPlayer(CoachSettings settings, SwitchableBeepPlayer beeps,
            string soundsDir, CoachLog log, string voicesDir = null, string clipCacheDir = null,
            string keyFile = null, Func<string, IClipSynthesizer> clipSynthesizerFactory = null,
            string activePersona = null)
        {
            // Settings and beeps are required. A missing log falls back to CoachLog.Null, so later
            // logging calls need no null checks.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _beeps = beeps ?? throw new ArgumentNullException(nameof(beeps));
            _log = log ?? CoachLog.Null;
            // The same cache instance is handed to the renderer below and read directly by
            // TryGetPcm, so both work on one set of rendered phrases.
            _cache = new PhraseCache(settings);
            _renderer = new SpeechRenderer(settings, _cache, _log, activePersona);
            _earcons = new EarconBank(soundsDir, _log);
            _packs = new VoicePackStore(voicesDir, _log);
            _fills = new VoiceFillStore(clipCacheDir, keyFile, _log, clipSynthesizerFactory, null);
        }

        // Exposed for the plugin's diagnostic dump.
        internal SpeechRenderer Renderer { get { return _renderer; } }
        internal PhraseCache Cache { get { return _cache; } }
        internal EarconBank Earcons { get { return _earcons; } }
        internal VoicePackStore Packs { get { return _packs; } }
        internal VoiceFillStore Fills { get { return _fills; } }

        private int SelectionOptions
        {
            get
            {
                // Bit flags of the two settings, passed with every selection lookup, store and
                // take. Speech only gives 1, earcons only gives 2, and both give 3.
                return (_settings.SpeechEnabled ? 1 : 0) | (_settings.EarconsEnabled ? 2 : 0);
            }
        }
        /// <summary>
        /// Holds the per-message audio chosen by IsReady, DurationMs or TryGetPcm, which
        /// PlayWithReceipt later takes and submits.
        /// </summary>
        private readonly VoicePlaybackSelection _selected = new VoicePlaybackSelection();
        /// <summary>
        /// Serialises Stop, PlayWithReceipt and PlayEarconWithReceipt, so a Stop cannot clear the
        /// selection or stop the lane in the middle of a submission.
        /// </summary>
        private readonly object _submissionGate = new object();
        /// <summary>
        /// Replaced on every submission attempt, including refusals and skips. It is volatile so
        /// status readers on other threads see the latest receipt.
        /// </summary>
        private volatile FeedbackPlaybackReceipt _lastSubmission = FeedbackPlaybackReceipt.Display("No voice playback submitted yet");
        /// <summary>The delivery mode of the player's last voice submission - speech or a
        /// sound - so the plugin can attribute what just played.</summary>
        public override FeedbackDeliveryMode? LastPlaybackMode { get { return _lastSubmission.Mode; } }

        /// <summary>The voice lane's current output player.</summary>
        public override object PlaybackRoute { get { return _beeps.Inner; } }

        /// <summary>The voice lane completes buffered audio before releasing.</summary>
        public override bool BufferedCompletion { get { return true; } }

        /// <summary>Bumped by Stop(), so callers can discard work started before an
        /// external Stop.</summary>
        private int _stopVersion;
        /// <summary>
        /// A caller keeps the value read before starting work and compares it later; any Stop in
        /// between makes the two differ.
        /// </summary>
        public override int StopVersion { get { return Volatile.Read(ref _stopVersion); } }

        /// <summary>The last status text, reused while the state, detail and last playback
        /// status are unchanged.</summary>
        private sealed class StatusCache
        {
            public readonly int State;
            public readonly string Detail;
            public readonly string Text;
            public readonly string Playback;
            public StatusCache(int state, string detail, string text, string playback = null)
            { State = state; Detail = detail; Text = text; Playback = playback; }
        }

        /// <summary>
        /// State -1 matches no real state, so the first TextOf call always builds its text.
        /// </summary>
        private volatile StatusCache _status = new StatusCache(-1, null, "");

        /// <summary>
        /// The same receipt status that TextOf appends after "last output".
        /// </summary>
        public string LastPlaybackStatus { get { return _lastSubmission.Status; } }

        public override string StatusText
        {
            get
            {
                string detail;
                var state = ReadState(out detail);
                return TextOf(state, detail);
            }
        }

        public override string SpeechProblem
        {
            get
            {
                string detail;
                var state = ReadState(out detail);
                // Text is returned only for states in which speech cannot run. Speech off,
                // starting and active all return null.
                switch (state)
                {
                    case StateNoMixer:
                    case StateNoWasapi:
                    case StateNoOutput:
                    case StateDown:
                    case StateRenderProblem: return TextOf(state, detail);
                    default: return null;
                }
            }
        }

        public override string OutputProblem
        {
            get
            {
                // Uses the same type tests as ReadState but without the speech-enabled check, so
                // an output problem is still reported while speech is off.
                var inner = _beeps.Inner; // fixed select order - see ReadState
                if (inner is IVoiceLane) return null;
                return TextOf(inner is NAudioBeepPlayer ? StateNoMixer
                    : inner is WavBeepPlayer ? StateNoWasapi : StateNoOutput, null);
            }
        }

        public override bool IsBusy
        {
            get
            {
                // Busy only when the current output is a voice lane that reports itself busy; any
                // other output counts as idle.
                var voice = _beeps.Inner as IVoiceLane;
                return voice != null && voice.VoiceBusy;
            }
        }

        public override void Stop()
        {
            lock (_submissionGate)
            {
                // The selection is cleared first, so a Play arriving after Stop finds nothing
                // measured and reports a skip instead of playing audio chosen before the stop.
                _selected.Clear();
                Interlocked.Increment(ref _stopVersion);
                var voice = _beeps.Inner as IVoiceLane;
                if (voice != null) voice.StopVoice();
            }
        }

        /// <summary>
        /// Results of Route, read by IsReady and DurationMs.
        /// </summary>
        private const int RouteSpeak = 0, RouteFallback = 1, RouteStarting = 2;

        /// <summary>Warms the voice for a message before its trigger fires. Does nothing
        /// unless speech is enabled and a phrase exists; a recorded clip needs no warming,
        /// otherwise the provider cache is warmed and a synthesised render requested.</summary>
        public override void Prepare(FeedbackMessage message)
        {
            if (message == null || string.IsNullOrEmpty(message.SpokenText) || !_settings.SpeechEnabled) return;
            byte[] pcm;
            // A pack or provider-cache clip can be played as it is, so no warming or rendering is
            // requested for it.
            if (TryGetClip(message, out pcm)) return;
            WarmFill(message.SpokenText);
            _renderer.Request(message.SpokenText);
        }

        /// <summary>READY means there is nothing left to wait for: a selection exists, the
        /// message falls back, or its audio is available now. Not ready means a phrase is
        /// still being synthesised off-thread.</summary>
        public override bool IsReady(FeedbackMessage message)
        {
            if (message == null) return false;
            // An existing selection for this id, phrase key and settings means the audio was
            // already measured, so there is nothing left to wait for.
            if (_selected.TryGet(message.Id, _renderer.KeyFor(message.SpokenText), out _, out _, SelectionOptions)) return true;
            int route = Route(message);
            if (route == RouteFallback) return true;          // nothing to wait for
            if (route == RouteStarting) return false;         // synthesising in the background
            byte[] pcm;
            // TryGetPcm also stores the audio it finds as the selection, so the later DurationMs
            // and Play use these same bytes.
            if (TryGetPcm(message, out pcm)) return true;
            WarmFill(message.SpokenText);
            // A render is requested only when none is queued for this key, so repeated polling
            // does not queue duplicates.
            if (!_renderer.IsQueued(_renderer.KeyFor(message.SpokenText))) _renderer.Request(message.SpokenText);
            return false;
        }

        public override double DurationMs(FeedbackMessage message)
        {
            if (message == null) return double.NaN;
            byte[] clip;

            // A stored selection answers first, so repeated calls return the same duration for the
            // audio Play will submit.
            if (_selected.TryGet(message.Id, _renderer.KeyFor(message.SpokenText), out clip, out _, SelectionOptions))
                return clip.Length / BytesPerMs;
            int route = Route(message);
            // NaN means no duration is known yet.
            if (route == RouteStarting) return double.NaN; // synthesising in the background

            if (route == RouteFallback)
            {
                // Select the fallback earcon, or display only when there is none.
                var earconFallback = FallbackEarcon(message) ?? Array.Empty<byte>();
                // An empty array stands for display only: it is stored with mode DisplayOnly and
                // gives 0 / 88.2 = 0 ms. A 17,640-byte earcon gives 200 ms. If Put rejects the
                // selection, the result is NaN.
                return _selected.Put(message.Id, _renderer.KeyFor(message.SpokenText), earconFallback, true, SelectionOptions,
                    earconFallback.Length != 0 ? "Earcon fallback: speech could not be used" : "Display fallback: no voice audio",
                    earconFallback.Length != 0 ? FeedbackDeliveryMode.Earcon : FeedbackDeliveryMode.DisplayOnly, null)
                    ? earconFallback.Length / BytesPerMs : double.NaN;
            }

            byte[] pcm;
            // Gives NaN while neither a clip nor a rendered phrase exists; IsReady is what queues
            // the render.
            return TryGetPcm(message, out pcm) ? pcm.Length / BytesPerMs : double.NaN;
        }

        public override void Play(FeedbackMessage message)
        {
            PlayWithReceipt(message);
        }

        public override FeedbackPlaybackReceipt PlayWithReceipt(FeedbackMessage message)
        {
            lock (_submissionGate)
            {
                FeedbackPlaybackReceipt receipt;
                // Every branch sets a receipt and records it, so the caller always learns why
                // nothing played.
                if (message == null) receipt = FeedbackPlaybackReceipt.Display("No message");
                else if (!(_beeps.Inner is IVoiceLane voice)) receipt = FeedbackPlaybackReceipt.Refused("Voice output unavailable");
                else if (voice.VoiceBusy) receipt = FeedbackPlaybackReceipt.Deferred("voice output became busy before submission");
                else
                {
                    // The key and options are recomputed here, and TryTake is given them together
                    // with the id. When no matching measured selection comes back, the message is
                    // shown only, with a receipt saying the selection expired or changed.
                    var key = _renderer.KeyFor(message.SpokenText); int options = SelectionOptions;
                    VoicePlaybackSnapshot candidate;
                    if (!_selected.TryTake(message.Id, key, options, out candidate)) receipt = FeedbackPlaybackReceipt.Display("Playback skipped: measured selection expired or changed");
                    else if (candidate.Pcm == null || candidate.Pcm.Length == 0) receipt = FeedbackPlaybackReceipt.Display("Display fallback: no voice audio");
                    else
                    {
                        // An exception from the lane is treated as a refusal, so an output fault
                        // never reaches the caller; the receipt records the refusal instead.
                        bool submitted; try { submitted = voice.TrySubmitVoice(candidate.Pcm); } catch { submitted = false; }
                        receipt = submitted ? FeedbackPlaybackReceipt.Accepted(candidate.Mode, candidate.Status, true) : FeedbackPlaybackReceipt.Refused("Voice output refused measured audio");
                    }
                } _lastSubmission = receipt; return receipt;
            }
        }

        public override void PlayEarcon(Earcon earcon) { PlayEarconWithReceipt(earcon); }

        public override FeedbackPlaybackReceipt PlayEarconWithReceipt(Earcon earcon)
        {
            lock (_submissionGate)
            {
                // Earcons skip the measuring and selection path and go straight to the lane.
                // Missing audio is checked before the lane, so it yields a display receipt rather
                // than a refusal.
                var voice = _beeps.Inner as IVoiceLane; var pcm = _earcons.Get(earcon);
                FeedbackPlaybackReceipt receipt;
                if (pcm == null || pcm.Length == 0) receipt = FeedbackPlaybackReceipt.Display("No earcon audio");
                else if (voice == null) receipt = FeedbackPlaybackReceipt.Refused("Earcon output unavailable");
                else
                {
                    bool submitted; try { submitted = voice.TrySubmitVoice(pcm); } catch { submitted = false; }
                    receipt = submitted ? FeedbackPlaybackReceipt.Accepted(FeedbackDeliveryMode.Earcon, "Earcon: " + earcon, true) : FeedbackPlaybackReceipt.Refused("Voice output refused earcon audio");
                } _lastSubmission = receipt; return receipt;
            }
        }

        /// <summary>
        /// ReadState returns these in its precedence order. StateActive is the one state that
        /// TextOf formats through its default branch.
        /// </summary>
        private const int StateSpeechOff = 1;
        private const int StateNoMixer = 2, StateNoWasapi = 3, StateNoOutput = 4,
            StateDown = 5, StatePreparing = 6, StateActive = 7, StateRenderProblem = 8;

        /// <summary>
        /// Checks run from the broadest cause down. Speech disabled hides any output or renderer
        /// problem, a missing voice lane hides renderer state, and a renderer failure hides a
        /// render problem. Detail is set only for the failure, render-problem and active states.
        /// </summary>
        private int ReadState(out string detail)
        {
            detail = null;
            var inner = _beeps.Inner;
            if (!_settings.SpeechEnabled) return StateSpeechOff;
            if (!(inner is IVoiceLane))
                return inner is NAudioBeepPlayer ? StateNoMixer : inner is WavBeepPlayer ? StateNoWasapi : StateNoOutput;
            if (_renderer.Failed) { detail = _renderer.FailureReason; return StateDown; }
            var problem = _renderer.RenderProblem;
            if (problem != null) { detail = problem; return StateRenderProblem; }
            if (!_renderer.Ready) return StatePreparing;
            detail = _renderer.VoiceDescription;
            return StateActive;
        }

        private string TextOf(int state, string detail)
        {
            // The cached text is reused only when the state matches and the detail and playback
            // are the same string instances. An equal string built anew causes the text to be
            // rebuilt.
            var cached = _status;
            string playback = _lastSubmission.Status;
            if (cached.State == state && ReferenceEquals(cached.Detail, detail)
                && ReferenceEquals(cached.Playback, playback)) return cached.Text;
            string text;
            switch (state)
            {
                case StateSpeechOff: text = "Speech off"; break;
                case StateNoMixer: text = "Speech needs the audio mixer"; break;
                case StateNoWasapi: text = "Speech needs WASAPI output"; break;
                case StateNoOutput: text = "Speech unavailable: no audio output"; break;
                case StateDown: text = "Speech unavailable: " + detail; break;
                case StatePreparing: text = "Speech starting"; break;
                case StateRenderProblem: text = "Speech unavailable: " + detail; break;
                default: text = "Speech: " + detail; break;
            }
            // For example, an active voice whose last output was an earcon reads "Speech: " plus
            // the voice description, then "; last output: Earcon: " plus the earcon name.
            if (playback != null) text = text + "; last output: " + playback;
            // The cache entry is replaced as a whole object, so a concurrent reader sees either
            // the old entry or the new one, never a mix.
            _status = new StatusCache(state, detail, text, playback);
            return text;
        }

        public void Dispose()
        {
            // The selection is cleared first, so nothing measured remains to be played once the
            // stores and renderer are disposed.
            _selected.Clear(); _packs.Dispose(); _renderer.Dispose(); _fills.Dispose();
        }

        /// <summary>How a message will be voiced, without synthesising: fall back now
        /// (speech off, nothing to say, or a failure), speak (a phrase exists or can be
        /// rendered now), or STARTING (the renderer is still starting - wait).</summary>
        private int Route(FeedbackMessage message)
        {
            // Speech off or empty text falls back before any output or renderer check is made.
            if (!_settings.SpeechEnabled || string.IsNullOrEmpty(message.SpokenText)) return RouteFallback;
            if (!(_beeps.Inner is IVoiceLane)) return RouteFallback; // mixer/WASAPI output lacks voice
            byte[] ignored;
            // A recorded clip routes to speech even while the renderer has failed or is still
            // starting, because the clip needs no synthesis.
            if (TryGetClip(message, out ignored)) return RouteSpeak;

            // Failure is checked before readiness, so a failed renderer leads to a fallback
            // instead of an endless wait.
            if (_renderer.Failed) return RouteFallback;
            if (!_renderer.Ready) return RouteStarting;   // synthesising in the background
            return RouteSpeak;
        }

        /// <summary>The recorded clip for this phrase from the current voice pack, or from
        /// its provider cache.</summary>
        private bool TryGetClip(FeedbackMessage message, out byte[] pcm)
        {
            string unusedStatus;
            return TryGetClip(message, out pcm, out unusedStatus);
        }

        private bool TryGetClip(FeedbackMessage message, out byte[] pcm, out string playbackStatus)
        {
            playbackStatus = null;
            // The pack is looked up in the renderer's current scope; the provider cache below uses
            // the same scope.
            var pack = _packs.Current(_renderer.Scope);
            if (pack != null && pack.TryGet(message.SpokenText, out pcm))
            {
                playbackStatus = "Voice pack: " + pack.Manifest.Voice + " (" + pack.Manifest.Source + "); " + pack.Manifest.Persona + "/" + pack.Manifest.Locale;
                return true;
            }
            // The provider cache is consulted only when a pack is current, because it is fetched
            // for that pack.
            var fill = pack == null ? null : _fills.Current(_renderer.Scope, pack);
            if (fill != null && fill.TryGet(message.SpokenText, out pcm))
            {
                // The status reuses the pack's manifest fields to describe the cached clip.
                playbackStatus = "Provider cache: " + pack.Manifest.Voice + " (" + pack.Manifest.Source + "); " + pack.Manifest.Persona + "/" + pack.Manifest.Locale;
                return true;
            }
            pcm = null; return false;
        }

        private VoiceClipFiller CurrentFill()
        {
            // The same pack-then-fill lookup that TryGetClip performs, without reading a clip.
            var pack = _packs.Current(_renderer.Scope);
            return pack == null ? null : _fills.Current(_renderer.Scope, pack);
        }

        private void WarmFill(string text)
        {
            // Nothing is warmed when no pack is current.
            var fill = CurrentFill(); if (fill != null) fill.Warm(text);
        }

        private VoiceClipFiller FillFor(PhraseKey key, string text)
        {
            var pack = _packs.Current(key.Scope);
            // A filler is returned only when the pack does not record this text, so phrases the
            // pack already has get no provider filler.
            return pack != null && !pack.ContainsText(text) ? _fills.Current(key.Scope, pack) : null;
        }

        private bool TryGetPcm(FeedbackMessage message, out byte[] pcm)
        {
            var key = _renderer.KeyFor(message.SpokenText);
            // A selection already made wins, so the audio source cannot change between measuring
            // and playing.
            if (_selected.TryGet(message.Id, key, out pcm, out _, SelectionOptions)) return true;
            string clipStatus;
            bool clip = TryGetClip(message, out pcm, out clipStatus);
            // Without a clip, the renderer's phrase cache is the last source; if it lacks the key,
            // nothing is stored and the result is false.
            if (!clip && !_cache.TryGet(key, out pcm)) return false;
            // The status of synthesised audio names the Windows voice and appends the pack store's
            // status as the fallback.
            if (!clip) clipStatus = "Windows speech: " + _renderer.VoiceDescription + "; fallback: " + _packs.StatusText;
            // Stores whether the audio is a clip, with mode Speech either way. Synthesised audio
            // also carries its pack's filler when the pack lacks the text. Put's result is
            // returned, so a rejected store counts as no audio.
            return _selected.Put(message.Id, key, pcm, clip, SelectionOptions, clipStatus,
                FeedbackDeliveryMode.Speech, clip ? null : FillFor(key, message.SpokenText));
        }

        /// <summary>The message's earcon, when earcons are enabled, the message has one and
        /// the voice lane can play it.</summary>
        private byte[] FallbackEarcon(FeedbackMessage message)
        {
            // The voice-lane test mirrors PlayEarconWithReceipt, which can submit only to a lane.
            if (!_settings.EarconsEnabled || message.Earcon == Earcon.None || !(_beeps.Inner is IVoiceLane)) return null;
            return _earcons.Get(message.Earcon);
        }
    }
}
