using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>Identifies one rendered phrase: voice, rate, text and the persona scope it was rendered
    /// for. The rate is clamped to the synthesiser's -10..10 range.</summary>
    internal struct PhraseKey : IEquatable<PhraseKey>
    {
        public readonly string Voice;
        public readonly int Rate;
        public readonly string Text;
        public readonly string Scope;

        /// <summary>
        /// Keys built without a scope have scope "". So the public voice/rate/text overloads only
        /// match entries stored with an empty scope, not the scoped keys that SpeechRenderer.KeyFor
        /// builds.
        /// </summary>
        public PhraseKey(string voice, int rate, string text) : this(voice, rate, text, "")
        {
        }

        public PhraseKey(string voice, int rate, string text, string scope)
        {
            Voice = voice ?? "";
            // Example: rates 12 and 10 both become 10 and share one cache entry.
            Rate = rate < -10 ? -10 : rate > 10 ? 10 : rate;
            Text = text ?? "";
            Scope = scope ?? "";
        }

        /// <summary>
        /// Comparison is ordinal, so "Hello" and "hello" are distinct phrases and are rendered
        /// separately.
        /// </summary>
        public bool Equals(PhraseKey other)
        {
            return Rate == other.Rate &&
                   string.Equals(Voice, other.Voice, StringComparison.Ordinal) &&
                   string.Equals(Text, other.Text, StringComparison.Ordinal) &&
                   string.Equals(Scope ?? "", other.Scope ?? "", StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is PhraseKey && Equals((PhraseKey)obj);
        }

        public override int GetHashCode()
        {
            int hash = StringComparer.Ordinal.GetHashCode(Voice ?? "");
            hash = hash * 31 + Rate;
            hash = hash * 31 + StringComparer.Ordinal.GetHashCode(Scope ?? "");
            // Overflow wraps in the default unchecked context. Because the constructor turns nulls
            // into "", equal keys always hash alike.
            hash = hash * 31 + StringComparer.Ordinal.GetHashCode(Text ?? "");
            return hash;
        }
    }

    /// <summary>The pre-rendered spoken-phrase cache.
    ///
    /// Rendering is deliberately done off the real time loop and off the UI thread: SpeechSynthesizer
    /// renders on the calling thread, and a line's voice is work the driver must not feel. The loop only
    /// ever takes a byte[] reference out of this cache.</summary>
    public sealed class PhraseCache
    {
        private readonly CoachSettings _settings;
        private readonly object _lock = new object();
        /// <summary>
        /// The map finds a key's list node in constant time. The list keeps use order, most recent
        /// first, so eviction takes from the end.
        /// </summary>
        private readonly Dictionary<PhraseKey, LinkedListNode<Entry>> _map =
            new Dictionary<PhraseKey, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> _lru = new LinkedList<Entry>();
        private long _bytes;

        public PhraseCache(CoachSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
        }

        public long CapacityBytes
        {
            // Read on every Put, so a changed setting applies at the next store. Zero or negative
            // still means 1 MB. Example: 8 gives 8 388 608 bytes.
            get { return Math.Max(1, _settings.SpeechCacheMb) * 1024L * 1024L; }
        }

        public long Bytes
        {
            get { lock (_lock) { return _bytes; } }
        }

        public int Count
        {
            get { lock (_lock) { return _map.Count; } }
        }

        /// <summary>The pre-rendered PCM, or null if that phrase has not been rendered (yet). Never blocks.</summary>
        public bool TryGet(string voice, int rate, string text, out byte[] pcm)
        {
            return TryGet(new PhraseKey(voice, rate, text), out pcm);
        }

        /// <summary>Stores PCM, replacing an older entry with the same key.</summary>
        public void Put(string voice, int rate, string text, byte[] pcm)
        {
            Put(new PhraseKey(voice, rate, text), pcm);
        }

        /// <summary>Clears all cached renders.</summary>
        public void Clear()
        {
            lock (_lock) { _map.Clear(); _lru.Clear(); _bytes = 0; }
        }

        internal bool TryGet(PhraseKey key, out byte[] pcm)
        {
            lock (_lock)
            {
                LinkedListNode<Entry> node;
                if (!_map.TryGetValue(key, out node))
                {
                    pcm = null;
                    return false;
                }
                // A read counts as a use and protects the entry from the next eviction.
                if (!ReferenceEquals(node, _lru.First))
                {
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                }
                pcm = node.Value.Pcm;
                return true;
            }
        }

        internal bool Contains(PhraseKey key)
        {
            lock (_lock) { return _map.ContainsKey(key); }
        }

        internal void Put(PhraseKey key, byte[] pcm)
        {
            if (pcm == null)
            {
                // A null is stored as an empty array. The phrase then counts as present but
                // silent, and Pcm.Length is always safe.
                pcm = new byte[0];
            }
            lock (_lock)
            {
                LinkedListNode<Entry> existing;
                if (_map.TryGetValue(key, out existing))
                {
                    // The old length is removed before the new one is added, so replacing an entry
                    // keeps _bytes exact.
                    _bytes -= existing.Value.Pcm.Length;
                    existing.Value.Pcm = pcm;
                    _lru.Remove(existing);
                    _lru.AddFirst(existing);
                }
                else
                {
                    LinkedListNode<Entry> node = _lru.AddFirst(new Entry { Key = key, Pcm = pcm });
                    _map[key] = node;
                }
                _bytes += pcm.Length;

                long capacity = CapacityBytes;
                // The newest entry is never evicted. Example: a 3 MB phrase with a 1 MB cap evicts
                // everything else and then stays on its own.
                while (_bytes > capacity && _lru.Count > 1)
                {
                    LinkedListNode<Entry> oldest = _lru.Last;
                    _lru.RemoveLast();
                    _map.Remove(oldest.Value.Key);
                    _bytes -= oldest.Value.Pcm.Length;
                }
            }
        }

        private sealed class Entry
        {
            public PhraseKey Key;
            public byte[] Pcm;
        }
    }

    /// <summary>Renders spoken phrases on a dedicated thread with Windows' own speech synthesiser.
    ///
    /// The voice is the local `System.Speech` speaking on this PC; spoken commentary needs no server.
    ///
    /// Rendering is the expensive part, so it never happens on the real-time loop or the UI thread: a
    /// phrase is handed to this thread by <see cref="Request"/>, rendered there, and lands in the
    /// cache. A phrase that has not rendered yet is not waited for, and one that fails to render is
    /// cached as empty PCM.</summary>
    public sealed class SpeechRenderer : IDisposable
    {
        /// <summary>Matches the earcons' format, so a cached phrase drops straight into the pipeline.</summary>
        public const int SampleRate = 44100;

        private const int MaxQueued = 64;
        private readonly CoachSettings _settings;
        private readonly string _activePersona;
        private readonly PhraseCache _cache;
        private readonly CoachLog _log;
        private readonly BlockingCollection<PhraseKey> _requests = new BlockingCollection<PhraseKey>(
            new ConcurrentQueue<PhraseKey>());
        /// <summary>
        /// Mirrors what is waiting in _requests, so a phrase is enqueued at most once. A key leaves
        /// it after its render is cached, or when Add is refused.
        /// </summary>
        private readonly HashSet<PhraseKey> _queued = new HashSet<PhraseKey>();
        private readonly object _queuedLock = new object();
        private readonly Thread _thread;
        private volatile bool _ready;
        private volatile bool _failed;
        private volatile bool _disposed;
        private volatile string _failureReason = "";
        private volatile string _renderProblem;
        private int _consecutiveRenderFailures;
        private const int RenderFailureLimit = 3;
        private volatile string _voiceDescription = "";
        private volatile string[] _installedVoices = new string[0];
        private volatile SpeechVoiceInfo[] _voiceDetails = new SpeechVoiceInfo[0];
        private volatile VoiceRoute _route;
        /// <summary>
        /// _defaultVoice and _appliedVoice are only touched on the render thread. _warnedFull is
        /// only touched under _queuedLock.
        /// </summary>
        private string _defaultVoice = "";
        private string _appliedVoice;
        private double _firstRenderMs = double.NaN;
        private int _rendered;
        private bool _warnedFull;

        /// <summary>Starts the render thread. The optional persona overrides the one in the settings.</summary>
        public SpeechRenderer(CoachSettings settings, PhraseCache cache, CoachLog log, string activePersona = null)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
            _cache = cache ?? throw new ArgumentNullException("cache");
            _log = log ?? CoachLog.Null;
            _activePersona = activePersona;
            // A background thread, so a render still running cannot keep the process alive at
            // exit.
            _thread = new Thread(Run) { Name = "SyvoNor.Speech", IsBackground = true, Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        public bool Ready { get { return _ready; } }
        public bool Failed { get { return _failed; } }
        public string FailureReason { get { return _failureReason; } }
        public string VoiceDescription { get { return _voiceDescription; } }
        public string[] InstalledVoices { get { return _installedVoices; } }
        /// <summary>The voice the route selected for the active persona among the enabled voices.</summary>
        public VoiceSelection Selection { get { return Route().Selection; } }
        public string Scope { get { return Route().Scope; } }

        internal PhraseKey KeyFor(string text)
        {
            VoiceRoute route = Route();
            return new PhraseKey(route.Selection.VoiceName, _settings.SpeechRate, text, route.Scope);
        }

        private VoiceRoute Route()
        {
            VoiceRoute cached = _route;
            string persona = _activePersona ?? _settings.VoicePersona;
            string chosen = _settings.SpeechVoice;
            string locale = _settings.SpeechLocale;
            SpeechVoiceInfo[] voices = _voiceDetails;
            // The voices array is compared by reference. Render replaces it as a whole, so a new
            // list forces a new route. There is no lock: concurrent callers may each build a
            // route, and the last one stored wins.
            if (cached != null && cached.Voices == voices &&
                string.Equals(cached.Persona, persona, StringComparison.Ordinal) &&
                string.Equals(cached.Chosen, chosen, StringComparison.Ordinal) &&
                string.Equals(cached.Locale, locale, StringComparison.Ordinal))
            {
                return cached;
            }
            VoicePersona resolved = VoicePersonas.Resolve(persona);
            cached = new VoiceRoute
            {
                Persona = persona,
                Chosen = chosen,
                Locale = locale,
                Voices = voices,
                Selection = PersonaVoiceSelector.Select(resolved, chosen, voices),
                Scope = resolved.Id + "/" + VoicePersonas.ResolveLocale(locale),
            };
            _route = cached;
            return cached;
        }

        /// <summary>Milliseconds the first phrase took to render. NaN until one has been rendered, so
        /// the log says when nothing ever was rather than a misleading zero.</summary>
        public double FirstRenderMs
        {
            get { return Volatile.Read(ref _firstRenderMs); }
        }

        public int Rendered
        {
            get { return Volatile.Read(ref _rendered); }
        }

        /// <summary>Non-null once the renderer has produced nothing across several requests in a row, which
        /// sounds to the driver as the same silence as no voice pack at all and needs the same disclosure.</summary>
        public string RenderProblem
        {
            get { return _renderProblem; }
        }

        /// <summary>Queues a phrase for rendering if it is not already cached or queued. Non-blocking, which
        /// is what lets the real-time loop call it. False means nothing will be rendered for it: speech is
        /// off, or the queue is full. The queue is capped: a burst of dozens of distinct new phrases is not
        /// one the driver hears within a lap anyway. Beyond the cap a phrase is dropped and asked for again
        /// once there is room.</summary>
        public bool Request(string text)
        {
            if (string.IsNullOrEmpty(text) || _disposed || _failed)
            {
                return false;
            }
            PhraseKey key = KeyFor(text);
            // This is also true for a phrase that failed to render. It is cached as empty PCM and
            // is never requested again.
            if (_cache.Contains(key))
            {
                return true;
            }
            bool full;
            bool first = false;
            lock (_queuedLock)
            {
                if (_queued.Contains(key))
                {
                    return true;
                }
                full = _queued.Count >= MaxQueued;
                if (full)
                {
                    first = !_warnedFull;
                    // _warnedFull is never reset, so the full-queue warning is logged once per
                    // renderer.
                    _warnedFull = true;
                }
                else
                {
                    _queued.Add(key);
                }
            }
            if (full)
            {
                if (first)
                {
                    _log.Warn("SyvoNor speech: render queue full, dropping new phrases");
                }
                return false;
            }
            try
            {
                _requests.Add(key);
            }
            catch (InvalidOperationException)
            {
                // Add throws once Dispose has completed adding. The key is taken back out so
                // IsQueued does not report a phrase that will never render.
                lock (_queuedLock)
                {
                    _queued.Remove(key);
                }
                return false;
            }
            return true;
        }

        /// <summary>True if the phrase is queued to be rendered.</summary>
        public bool IsQueued(string voice, int rate, string text)
        {
            return IsQueued(new PhraseKey(voice, rate, text));
        }

        internal bool IsQueued(PhraseKey key)
        {
            lock (_queuedLock)
            {
                return _queued.Contains(key);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try { _requests.CompleteAdding(); } catch { }
            // The wait is bounded. A Speak that is still running may outlast it, and the thread is
            // left to finish in the background.
            try { _thread.Join(2000); } catch { }
        }

        // System.Speech exists on Windows only: where it can't load, Render fails before its first line.
        private void Run()
        {
            try { Render(); }
            catch (FileNotFoundException e)
            {
                _failureReason = e.Message;
                _failed = true;
                _log.Warn("SyvoNor speech: Windows speech could not start (" + e.Message + "); speech is off");
            }
        }

        private void Render()
        {
            SpeechSynthesizer synth = null;
            try
            {
                synth = new SpeechSynthesizer();
                var names = new List<string>();
                var details = new List<SpeechVoiceInfo>();
                foreach (InstalledVoice voice in synth.GetInstalledVoices())
                {
                    if (voice.Enabled)
                    {
                        names.Add(voice.VoiceInfo.Name);
                        details.Add(new SpeechVoiceInfo(
                            voice.VoiceInfo.Name,
                            voice.VoiceInfo.Culture != null ? voice.VoiceInfo.Culture.Name : "",
                            voice.VoiceInfo.Gender.ToString()));
                    }
                }
                _installedVoices = names.ToArray();
                _voiceDetails = details.ToArray();
                _defaultVoice = synth.Voice.Name;
                _voiceDescription = Describe(synth);
                _appliedVoice = "";
                // Ready is set only after the voice lists and description are published, so a
                // reader that sees it true also sees them.
                _ready = true;
                _log.Info("SyvoNor speech: ready with " + _voiceDescription + ", " +
                          names.Count.ToString(CultureInfo.InvariantCulture) + " voices installed");
            }
            catch (Exception e)
            {
                _failureReason = e.Message;
                _failed = true;
                _log.Warn("SyvoNor speech: Windows speech could not start (" + e.Message + "); speech is off");
                if (synth != null) { try { synth.Dispose(); } catch { } }
                return;
            }

            try
            {
                foreach (PhraseKey key in _requests.GetConsumingEnumerable())
                {
                    // After Dispose, the phrases still queued are skipped rather than rendered.
                    if (_disposed)
                    {
                        break;
                    }
                    RenderOne(synth, key);
                }
            }
            catch (Exception e)
            {
                _log.Warn("SyvoNor speech: render thread stopped: " + e.Message);
            }
            finally
            {
                try { synth.Dispose(); } catch { }
            }
        }

        private void RenderOne(SpeechSynthesizer synth, PhraseKey key)
        {
            byte[] pcm;
            try
            {
                SelectVoice(synth, key.Voice);
                synth.Rate = key.Rate;
                var stopwatch = Stopwatch.StartNew();
                using (var stream = new MemoryStream())
                {
                    synth.SetOutputToAudioStream(stream,
                        new SpeechAudioFormatInfo(SampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                    synth.Speak(key.Text);
                    // Output is detached before the stream is read and disposed, so the
                    // synthesiser holds no reference to a disposed stream.
                    synth.SetOutputToNull();
                    pcm = stream.ToArray();
                }
                // Any success resets the run of failures and clears RenderProblem.
                Interlocked.Exchange(ref _consecutiveRenderFailures, 0);
                _renderProblem = null;
                if (Interlocked.Increment(ref _rendered) == 1)
                {
                    Volatile.Write(ref _firstRenderMs, stopwatch.Elapsed.TotalMilliseconds);
                    _log.Info("SyvoNor speech: first phrase rendered in " +
                              Math.Round(stopwatch.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " ms");
                }
            }
            catch (Exception e)
            {
                _log.Warn("SyvoNor speech: could not render '" + key.Text + "': " + e.Message);
                int failures = Interlocked.Increment(ref _consecutiveRenderFailures);
                if (failures >= RenderFailureLimit)
                {
                    // Example: the third failure in a row sets the message. A later success clears
                    // it.
                    _renderProblem = "Windows speech failed to render " + failures.ToString(CultureInfo.InvariantCulture) + " phrases in a row (" + e.Message + ")";
                }
                // Failure is cached as empty PCM, so the same phrase is not retried on every
                // request.
                pcm = new byte[0];
            }
            // The result is cached before the key leaves _queued. A concurrent Request therefore
            // always finds the phrase either cached or queued, and never enqueues it twice.
            _cache.Put(key, pcm);
            lock (_queuedLock)
            {
                _queued.Remove(key);
            }
        }

        /// <summary>Switches the synthesiser to the phrase's voice, or to the default voice when none is
        /// given or the wanted one cannot be selected.</summary>
        private void SelectVoice(SpeechSynthesizer synth, string voice)
        {
            string wanted = string.IsNullOrEmpty(voice) ? _defaultVoice : voice;
            if (string.Equals(wanted, _appliedVoice, StringComparison.Ordinal))
            {
                return;
            }
            // The wanted name is recorded before trying it. A voice that cannot be selected is not
            // retried for each phrase, and the synthesiser stays on whatever it fell back to.
            _appliedVoice = wanted;
            try
            {
                synth.SelectVoice(wanted);
            }
            catch (Exception e)
            {
                _log.Warn("SyvoNor speech: voice '" + wanted + "' not available (" + e.Message +
                         "), using " + _defaultVoice);
                try { synth.SelectVoice(_defaultVoice); } catch { }
            }
            _voiceDescription = Describe(synth);
        }

        private static string Describe(SpeechSynthesizer synth)
        {
            VoiceInfo voice = synth.Voice;
            return voice.Name + " (" + voice.Culture.Name + ")";
        }

        private sealed class VoiceRoute
        {
            public string Persona;
            public string Chosen;
            public string Locale;
            public SpeechVoiceInfo[] Voices;
            public VoiceSelection Selection;
            public string Scope;
        }
    }
}
