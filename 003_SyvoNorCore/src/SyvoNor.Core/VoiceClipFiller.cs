using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>
    /// Limits the provider requests of one run and backs off after failed requests.
    /// </summary>
    public sealed class ProviderBudget
    {
        public const int DefaultMaxRequests = 200;
        public const double FirstBackoffSeconds = 5.0;
        public const double MaxBackoffSeconds = 300.0;

        private readonly object _lock = new object();
        private readonly int _maxRequests;
        private readonly Func<DateTime> _utcNow;

        private int _calls;
        private int _failures;
        private DateTime _notBeforeUtc = DateTime.MinValue;
        private string _disabledBecause = "";

        public ProviderBudget(int maxRequests = DefaultMaxRequests, Func<DateTime> utcNow = null)
        {
            _maxRequests = maxRequests;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>Provider requests made under this budget so far.</summary>
        public int Calls { get { return System.Threading.Volatile.Read(ref _calls); } }

        /// <summary>
        /// Why the budget refuses further requests, or the empty string while it still allows them.
        /// </summary>
        public string DisabledBecause { get { lock (_lock) return _disabledBecause; } }

        /// <summary>Seconds to wait before the next request is allowed; zero while requests are allowed.</summary>
        public double BackoffSecondsLeft
        {
            get { lock (_lock) return Math.Max(0.0, (_notBeforeUtc - _utcNow()).TotalSeconds); }
        }

        /// <summary>
        /// Admits one provider request, or refuses it when the budget is spent, the provider has been
        /// switched off or a backoff is still running.
        /// </summary>
        public bool TryTake()
        {
            return TryTake(null, null, 0);
        }

        /// <summary>Admits one durably reserved provider request.</summary>
        public bool TryTake(PersistentProviderBudget durable, string key, int characters)
        {
            lock (_lock)
            {
                if (_disabledBecause.Length > 0) return false;
                if (_utcNow() < _notBeforeUtc) return false;
                if (_calls >= _maxRequests)
                {
                    _disabledBecause = "the limit of " + _maxRequests.ToString(CultureInfo.InvariantCulture)
                        + " provider requests for this run was reached";
                    return false;
                }
                string refusal;
                if (durable != null && !durable.TryReserve(key, characters, out refusal))
                {
                    _disabledBecause = refusal;
                    return false;
                }
                _calls += 1;
                return true;
            }
        }

        /// <summary>Switches the provider off for the rest of the run.</summary>
        public void Disable(string reason)
        {
            lock (_lock) { if (_disabledBecause.Length == 0) _disabledBecause = string.IsNullOrEmpty(reason) ? "switched off" : reason; }
        }

        public void Succeeded()
        {
            lock (_lock) _failures = 0;
        }

        /// <summary>Records a failure and pushes the next request back, with a growing backoff.</summary>
        public void Failed(ClipSynthesisException failure)
        {
            if (failure == null) return;
            if (failure.IsFatal)
            {
                Disable(failure.Message);
                return;
            }
            lock (_lock)
            {
                _failures += 1;
                double grown = Math.Min(MaxBackoffSeconds, FirstBackoffSeconds * Math.Pow(2.0, Math.Min(_failures - 1, 16)));
                double pause = Math.Min(MaxBackoffSeconds, Math.Max(grown, failure.RetryAfterSeconds));
                _notBeforeUtc = _utcNow().AddSeconds(pause);
            }
        }
    }

    /// <summary>
    /// Runs voice synthesis off the caller's thread, caches the clips in memory and on disk, and keeps
    /// them within a memory and a provider-call budget.
    /// </summary>
    public sealed class VoiceClipFiller : IDisposable
    {
        public const int MaxQueued = 32;
        public const int MaxTextLength = 300;
        public const long DefaultMaxBytes = 32L * 1024L * 1024L;

        private const int MaxFailureLogs = 5;

        private readonly object _lock = new object();
        private readonly Dictionary<string, byte[]> _clips = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private readonly Queue<string> _order = new Queue<string>();
        private readonly HashSet<string> _queued = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _refused = new HashSet<string>(StringComparer.Ordinal);
        private readonly BlockingCollection<Work> _requests = new BlockingCollection<Work>(new ConcurrentQueue<Work>());
        private readonly FileStore _folder;
        private readonly string _persona;
        private readonly VoiceSynthesisSettings _settings;
        private readonly IClipSynthesizer _synth;
        private readonly CoachLog _log;
        private readonly ProviderBudget _budget;
        private readonly PersistentProviderBudget _durable;
        private readonly long _maxBytes;
        private readonly string _unusable;
        private readonly System.Threading.Thread _thread;
        private readonly WorkQueue _worker;

        private long _bytes;
        private int _failureLogs;
        private int _writeFailureLogged;
        private volatile bool _disposed;

        /// <summary>The cache path of a clip's key.</summary>
        private static string CachePath(string key)
        {
            return "clips/" + key + ".wav";
        }

        /// <param name="folder">The folder the clips are cached in.</param>
        /// <param name="personaId">The personality the clips are spoken for.</param>
        /// <param name="maxBytes">The most clip memory to keep before removing the least recent clips.</param>
        public VoiceClipFiller(FileStore folder, string personaId, VoiceSynthesisSettings settings,
            IClipSynthesizer synthesizer, CoachLog log, ProviderBudget budget = null,
            long maxBytes = DefaultMaxBytes)
            : this(folder, personaId, settings, synthesizer, log, budget, maxBytes, null, null)
        {
        }

        public VoiceClipFiller(FileStore folder, string personaId, VoiceSynthesisSettings settings,
            IClipSynthesizer synthesizer, CoachLog log, ProviderBudget budget = null, long maxBytes = DefaultMaxBytes,
            PersistentProviderBudget durableBudget = null, WorkQueue worker = null)
        {
            _folder = folder ?? throw new ArgumentNullException("folder");
            _persona = personaId ?? "";
            _settings = settings ?? throw new ArgumentNullException("settings");
            _synth = synthesizer ?? throw new ArgumentNullException("synthesizer");
            _log = log ?? CoachLog.Null;
            _budget = budget ?? new ProviderBudget();
            _durable = durableBudget;
            _maxBytes = maxBytes;
            _worker = worker;
            if (PcmAudio.RateOfFormat(settings.OutputFormat) == 0)
                _unusable = "the output format " + settings.OutputFormat + " is not raw 16-bit PCM";
            if (_worker == null)
            {
                _thread = new System.Threading.Thread(Run) { Name = "SyvoNor.VoiceFill", IsBackground = true,
                    Priority = System.Threading.ThreadPriority.BelowNormal };
                _thread.Start();
            }
        }

        /// <summary>The provider requests made so far.</summary>
        public int ProviderCalls { get { return _budget.Calls; } }

        /// <summary>The clips currently held in memory.</summary>
        public int ClipCount { get { lock (_lock) return _clips.Count; } }

        /// <summary>
        /// Why the filler has stopped requesting clips from the provider, or the empty string while it
        /// is still filling them: the unusable output format, or the budget's own reason.
        /// </summary>
        public string DisabledBecause { get { return _unusable ?? _budget.DisabledBecause; } }

        public bool TryGet(string text, out byte[] pcm)
        {
            lock (_lock) return _clips.TryGetValue(text ?? "", out pcm);
        }

        /// <summary>Loads a clip from the disk cache in the background, without asking the provider.</summary>
        public bool Warm(string text)
        {
            return Enqueue(text, false);
        }

        /// <summary>
        /// Asks for a clip, from the provider if it is not cached; false when it is already held, queued
        /// or refused, or when the provider is switched off or backing off.
        /// </summary>
        public bool Request(string text)
        {
            if (_unusable != null || _budget.DisabledBecause.Length > 0 || _budget.BackoffSecondsLeft > 0.0) return false;
            return Enqueue(text, true);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _requests.CompleteAdding(); }
            catch (Exception) { }
            try { if (_thread != null) _thread.Join(2000); }
            catch (Exception) { }
        }

        private bool Enqueue(string text, bool allowProvider)
        {
            if (string.IsNullOrEmpty(text) || text.Length > MaxTextLength || _disposed) return false;
            string marker = (allowProvider ? "R|" : "W|") + text;
            lock (_lock)
            {
                if (_clips.ContainsKey(text) || _queued.Contains(marker) || _refused.Contains(text)) return false;
                if (_queued.Count >= MaxQueued) return false;
                _queued.Add(marker);
            }
            try
            {
                if (_worker == null) _requests.Add(new Work(text, allowProvider));
                else _worker.Post(delegate
                {
                    try { if (!_disposed) Fill(text, allowProvider); }
                    finally { lock (_lock) _queued.Remove(marker); }
                });
            }
            catch (InvalidOperationException)
            {
                lock (_lock) _queued.Remove(marker);
                return false;
            }
            return true;
        }

        private void Run()
        {
            try
            {
                foreach (Work request in _requests.GetConsumingEnumerable())
                {
                    if (_disposed) break;
                    try { Fill(request.Text, request.AllowProvider); }
                    catch (Exception e) { _log.Warn("SyvoNor voice cache: '" + request.Text + "' failed (" + e.Message + ")"); }
                    finally { lock (_lock) _queued.Remove((request.AllowProvider ? "R|" : "W|") + request.Text); }
                }
            }
            catch (Exception e) { _log.Warn("SyvoNor voice cache: worker stopped (" + e.Message + ")"); }
        }

        private void Fill(string text, bool allowProvider)
        {
            lock (_lock) { if (_clips.ContainsKey(text)) return; }
            string key = _settings.KeyFor(_persona, text);
            byte[] cached = ReadClip(key);
            if (cached != null)
            {
                Remember(text, cached);
                return;
            }

            if (!allowProvider || _disposed || _unusable != null) return;
            if (!_budget.TryTake(_durable, key, text.Length)) return;
            byte[] audio;
            try { audio = _synth.Synthesize(text, _settings); }
            catch (ClipSynthesisException e)
            {
                if (_durable != null) { _durable.Failed(e.Failure); _budget.Disable("provider request failed; manual reconciliation required"); }
                // The provider refuses this exact text: it will continue to refuse it, so it is not
                // asked for again rather than be counted as another failure.
                if (e.Failure == SynthesisFailure.BadRequest) { lock (_lock) _refused.Add(text); }
                else _budget.Failed(e);
                if (e.IsFatal) _log.Warn("SyvoNor voice cache: the provider is off for this run (" + e.Message + ")");
                else if (System.Threading.Interlocked.Increment(ref _failureLogs) <= MaxFailureLogs)
                    _log.Warn("SyvoNor voice cache: a request failed (" + e.Message + ")" + (_durable == null ? "; trying again after a pause" : "; new requests are blocked pending reconciliation"));
                return;
            }
            catch (Exception e)
            {
                // The exchange was admitted and the provider's own outcome is not known here.
                if (_durable != null) _durable.Failed(SynthesisFailure.Other);
                _budget.Disable("provider outcome unknown; manual reconciliation required");
                return;
            }
            if (audio == null || audio.Length == 0 || audio.Length % 2 != 0)
            {
                if (_durable != null) _durable.Failed(SynthesisFailure.Other);
                _budget.Disable("provider returned incomplete PCM; manual reconciliation required");
                return;
            }
            if (_durable != null) _durable.Returned(key, audio);
            _budget.Succeeded();

            byte[] pcm = PcmAudio.Resample(audio, PcmAudio.RateOfFormat(_settings.OutputFormat), 44100);
            Remember(text, pcm);
            byte[] wav = PcmAudio.ToWav(pcm, 44100);
            try { _folder.WriteAtomic(CachePath(key), delegate(System.IO.Stream stream) { stream.Write(wav, 0, wav.Length); }); }
            catch (Exception e)
            {
                // The clip is still usable from memory for this run.
                if (System.Threading.Interlocked.Exchange(ref _writeFailureLogged, 1) == 0)
                    _log.Warn("SyvoNor voice cache: a clip could not be saved (" + e.Message + "); it stays in memory until SimHub closes");
            }
        }

        private void Remember(string text, byte[] pcm)
        {
            lock (_lock)
            {
                if (_clips.ContainsKey(text) || pcm.Length > _maxBytes) return;
                while (_bytes + pcm.Length > _maxBytes && _order.Count > 0)
                {
                    string oldest = _order.Dequeue();
                    byte[] dropped;
                    if (_clips.TryGetValue(oldest, out dropped)) { _clips.Remove(oldest); _bytes -= dropped.Length; }
                }
                _clips[text] = pcm;
                _order.Enqueue(text);
                _bytes += pcm.Length;
            }
        }

        private byte[] ReadClip(string key)
        {
            string path = CachePath(key);
            try
            {
                if (!_folder.Exists(path)) return null;
                byte[] wav;
                using (System.IO.Stream stream = _folder.OpenRead(path))
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    stream.CopyTo(ms);
                    wav = ms.ToArray();
                }
                int rate, bits, channels;
                byte[] data;
                string detail;
                if (!WavPcm.TryRead(wav, out rate, out bits, out channels, out data, out detail)) return null;
                return rate == 44100 && bits == 16 && channels == 1 && data.Length != 0 ? data : null;
            }
            catch (System.IO.FileNotFoundException) { return null; }
        }

        private struct Work
        {
            public readonly string Text;
            public readonly bool AllowProvider;

            public Work(string text, bool allowProvider)
            {
                Text = text;
                AllowProvider = allowProvider;
            }
        }
    }
}
