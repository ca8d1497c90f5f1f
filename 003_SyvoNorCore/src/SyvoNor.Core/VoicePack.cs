/*
 * Holds decoded PCM audio keyed by the exact text a clip speaks, and is built either eagerly or
 * lazily. Load reads every manifest clip through the supplied reader and rejects a clip, recording
 * a reason, on a read failure, size, SHA-256, WAV format, duration or memory limit. OpenLazy keeps
 * only metadata; a TryGet miss queues the text, and a single Drain worker loads it by calling Load
 * on a one-clip manifest, then caches it with least-recently-used eviction under the byte limit.
 * The queue, cache and rejection state is shared with that worker and guarded by _gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoNor.Core
{
    /// <summary>Loaded voice pack.  Lookup is by exact rendered text; never by phrase id alone.</summary>
    public sealed class VoicePack : System.IDisposable
    {
        readonly object _gate = new object();
        readonly Queue<string> _queue = new Queue<string>();
        /// <summary>
        /// _pending holds texts that are queued or loading, so each text is queued once and at most
        /// MaxPendingClips are outstanding; _failed holds rejected texts so they are not queued
        /// again.
        /// </summary>
        readonly HashSet<string> _pending = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> _failed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// _lru orders cached lazy clips from least to most recently used, and _nodes maps each
        /// text to its node so TryGet can move it to the end without a search.
        /// </summary>
        readonly LinkedList<string> _lru = new LinkedList<string>();
        readonly Dictionary<string, LinkedListNode<string>> _nodes = new Dictionary<string, LinkedListNode<string>>(StringComparer.Ordinal);
        Task _worker = Task.CompletedTask;
        private Dictionary<string, VoicePackClip> _metadata;
        private Func<string, byte[]> _reader;
        private long _maxBytes;
        private bool _running;
        private bool _disposed;
        /// <summary>
        /// This is the most recently started worker task; it is replaced each time TryGet restarts
        /// Drain.
        /// </summary>
        public Task Completion { get { lock (_gate) return _worker; } }
        public const double DurationToleranceMs = 50.0;
        public const long DefaultMaxBytes = 64L * 1024 * 1024;
        public const int MaxPendingClips = 32;
        public const int MaxClipFileBytes = 8 * 1024 * 1024;

        readonly Dictionary<string, byte[]> _pcm = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        readonly List<string> _rejected = new List<string>();

        VoicePack(VoicePackManifest manifest) { Manifest = manifest; }
        public VoicePackManifest Manifest { get; }
        /// <summary>
        /// In lazy mode this counts distinct manifest texts, not the clips currently decoded.
        /// </summary>
        public int ClipCount { get { return _metadata != null ? _metadata.Count : _pcm.Count; } }
        public int PendingCount { get { lock (_gate) return _pending.Count; } }
        public long Bytes { get; private set; }
        public List<string> Rejected { get { lock (_gate) return new List<string>(_rejected); } }
        public string Identity { get { return Manifest.Persona + "/" + Manifest.Locale + "/" + Manifest.Identity; } }

        /// <summary>Create a lazy pack with metadata only.
        /// Valid clips are decoded only after TryGet is called for an exact candidate.
        /// </summary>
        public static VoicePack OpenLazy(VoicePackManifest manifest, Func<string, byte[]> readFile,
            long maxBytes = DefaultMaxBytes)
        {
            if (manifest == null || !manifest.Usable || readFile == null
                || maxBytes <= 0 || manifest.Clips.Count > 20000) return null;
            var pack = new VoicePack(manifest)
            {
                _reader = readFile,
                _maxBytes = maxBytes,
                _metadata = new Dictionary<string, VoicePackClip>(StringComparer.Ordinal)
            };
            // Clips that share a text collapse into one entry, and the later clip wins.
            foreach (VoicePackClip clip in manifest.Clips) pack._metadata[clip.Text] = clip;
            pack._rejected.AddRange(manifest.Rejected);
            return pack;
        }

        void Drain()
        {
            for (;;)
            {
                string text;
                VoicePack loaded;
                lock (_gate)
                {
                    // Clearing _running inside the lock lets the next TryGet miss start a fresh
                    // worker, and checking _disposed stops draining once Dispose has run.
                    if (_disposed || _queue.Count == 0) { _running = false; break; }
                    text = _queue.Dequeue();
                }
                // Loading runs outside the lock so TryGet and Dispose are not held up by reading
                // and hashing; the one-clip manifest reuses this pack's audio format and byte
                // limit, so every check in Load applies.
                loaded = Load(new VoicePackManifest
                {
                    SampleRate = Manifest.SampleRate,
                    Bits = Manifest.Bits,
                    Channels = Manifest.Channels,
                    Clips = { _metadata[text] }
                }, _reader, _maxBytes);
                lock (_gate)
                {
                    _pending.Remove(text);
                    // If the pack was disposed during the load, the result is discarded rather
                    // than refilling the cleared caches.
                    if (_disposed) { _running = false; break; }
                    byte[] audio;
                    if (!loaded.TryGet(text, out audio))
                    {
                        // Recording the failure stops TryGet from queueing the same text again.
                        _failed.Add(text);
                        if (_rejected.Count < 20000) _rejected.AddRange(loaded.Rejected);
                        continue;
                    }
                    // Evicts from the least recently used end until the clip fits. For example,
                    // with a 64 MiB limit, 62 MiB cached and a 4 MiB clip, the oldest clips are
                    // removed until at most 60 MiB remain.
                    while (Bytes + audio.Length > _maxBytes && _lru.Count > 0)
                    {
                        string evict = _lru.First.Value;
                        Bytes -= _pcm[evict].Length; _pcm.Remove(evict);
                        _nodes.Remove(evict); _lru.RemoveFirst();
                    }
                    _pcm[text] = audio; _nodes[text] = _lru.AddLast(text); Bytes += audio.Length;
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Dispose does not wait for Completion; a running Drain sees _disposed and stops
                // at its next lock.
                _disposed = true; _queue.Clear(); _pending.Clear();
                _pcm.Clear(); _nodes.Clear(); _lru.Clear(); Bytes = 0;
            }
        }

        /// <summary>Load a manifest against supplied file bytes.  This method never opens files or uses the network.</summary>
        public static VoicePack Load(VoicePackManifest manifest, Func<string, byte[]> readFile, long maxBytes)
        {
            if (manifest == null || !manifest.Usable || readFile == null) return null;
            var pack = new VoicePack(manifest);
            pack._rejected.AddRange(manifest.Rejected);
            // This is bytes per millisecond for the manifest format, using integer bits/8: 44100
            // Hz, 16 bits and 2 channels give 44100*2*2/1000 = 176.4.
            double expectedBytesPerMs = manifest.SampleRate * (manifest.Bits / 8) * manifest.Channels / 1000.0;
            using (SHA256 hasher = SHA256.Create())
            {
                foreach (VoicePackClip clip in manifest.Clips)
                {
                    byte[] bytes;
                    try { bytes = readFile(clip.File); }
                    catch (Exception e) { pack._rejected.Add(clip.File + ": could not be read (" + e.Message + ")"); continue; }
                    if (bytes == null) { pack._rejected.Add(clip.File + ": missing"); continue; }
                    if (bytes.Length > MaxClipFileBytes) { pack._rejected.Add(clip.File + ": exceeds the clip size limit"); continue; }
                    // Hex produces lowercase digits and the comparison is ordinal, so the manifest
                    // hash matches only if it is written in lowercase hex.
                    string actualHash = Hex(hasher.ComputeHash(bytes));
                    if (!string.Equals(actualHash, clip.Sha256, StringComparison.Ordinal))
                    { pack._rejected.Add(clip.File + ": the SHA-256 does not match the manifest"); continue; }
                    int rate, bits, channels; byte[] pcm; string reason;
                    if (!WavPcm.TryRead(bytes, out rate, out bits, out channels, out pcm, out reason))
                    { pack._rejected.Add(clip.File + ": " + reason); continue; }
                    if (rate != manifest.SampleRate || bits != manifest.Bits || channels != manifest.Channels)
                    { pack._rejected.Add(clip.File + ": its audio format differs from the manifest"); continue; }
                    // At 176.4 bytes per ms, 176400 PCM bytes last 1000 ms and pass for any
                    // manifest duration from 950 to 1050 ms.
                    double actualMs = pcm.Length / expectedBytesPerMs;
                    if (Math.Abs(actualMs - clip.DurationMs) > DurationToleranceMs)
                    { pack._rejected.Add(clip.File + ": its length differs from the manifest duration"); continue; }
                    if (pcm.Length == 0 || (pcm.Length % 2) != 0)
                    { pack._rejected.Add(clip.File + ": empty or incomplete PCM samples"); continue; }
                    // Resampling to 44100 Hz happens after the format and duration checks, so the
                    // memory limit below applies to the resampled size.
                    if (rate == 24000) pcm = PcmAudio.Resample(pcm, rate, 44100);
                    // A clip over the limit is rejected, but later, smaller clips may still fit.
                    if (pack.Bytes + pcm.Length > maxBytes)
                    { pack._rejected.Add(clip.File + ": the pack is larger than the memory limit"); continue; }
                    pack._pcm[clip.Text] = pcm;
                    pack.Bytes += pcm.Length;
                }
            }
            return pack;
        }

        public bool TryGet(string spokenText, out byte[] pcm)
        {
            pcm = null;
            // TryEnter keeps the caller from blocking while the worker or another thread holds the
            // lock; a busy lock reads as a miss.
            if (!Monitor.TryEnter(_gate)) return false;
            try
            {
                if (_disposed) return false;
                string key = spokenText ?? "";
                if (_pcm.TryGetValue(key, out pcm))
                {
                    // Only lazy packs track recency, because eager packs have no LRU nodes.
                    if (_metadata != null) { var n = _nodes[key]; _lru.Remove(n); _lru.AddLast(n); }
                    return true;
                }
                // A miss queues the text only if the manifest knows it, it has not failed, it is
                // not already pending and the pending cap is not reached. The call still returns
                // false; a later call finds the clip once Drain has cached it.
                if (_metadata != null && _metadata.ContainsKey(key) && !_failed.Contains(key)
                    && _pending.Count < MaxPendingClips && _pending.Add(key))
                {
                    _queue.Enqueue(key);
                    // The _running flag keeps a single Drain worker at a time.
                    if (!_running) { _running = true; _worker = Task.Run(new Action(Drain)); }
                }
                return false;
            }
            finally { Monitor.Exit(_gate); }
        }
        public bool ContainsText(string text) { return _metadata != null && _metadata.ContainsKey(text ?? ""); }

        public List<VoicePackCoverageRow> Coverage()
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (VoicePackClip clip in Manifest.Clips)
            {
                // Lazy packs count every clip not yet known to have failed, whether loaded or not;
                // eager packs count only clips that were actually decoded.
                if (_metadata != null)
                {
                    lock (_gate) { if (_failed.Contains(clip.Text)) continue; }
                }
                else
                {
                    byte[] ignored;
                    if (!TryGet(clip.Text, out ignored)) continue;
                }
                int count; counts.TryGetValue(clip.PhraseId, out count); counts[clip.PhraseId] = count + 1;
            }
            var rows = new List<VoicePackCoverageRow>();
            foreach (PhraseDefinition p in PhraseContract.All)
            {
                int count; counts.TryGetValue(p.Id, out count);
                rows.Add(new VoicePackCoverageRow(p.Id, p.IsDynamic, count));
            }
            // Clips with phrase id "verbatim" get their own dynamic row after the contract
            // phrases.
            int verbatim; counts.TryGetValue("verbatim", out verbatim);
            rows.Add(new VoicePackCoverageRow("verbatim", true, verbatim));
            return rows;
        }

        public string StatusText
        {
            get
            {
                string result = "Voice pack " + Manifest.Pack + " " + Manifest.Version + ": "
                    + ClipCount.ToString(CultureInfo.InvariantCulture) + (ClipCount == 1 ? " clip" : " clips")
                    + "; phrases without a clip use the Windows voice.";
                int rejected; lock (_gate) rejected = _rejected.Count;
                if (rejected > 0) result += " " + rejected.ToString(CultureInfo.InvariantCulture)
                    + (rejected == 1 ? " clip was" : " clips were") + " rejected; the Windows voice is used.";
                if (_metadata != null) result += " Clips load on demand; cold clips use the Windows voice until ready.";
                return result;
            }
        }

        static string Hex(byte[] hash)
        {
            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
    }

    public sealed class VoicePackCoverageRow
    {
        internal VoicePackCoverageRow(string phraseId, bool dynamic, int clips) { PhraseId = phraseId; Dynamic = dynamic; Clips = clips; }
        public string PhraseId { get; }
        public bool Dynamic { get; }
        public int Clips { get; }
        /// <summary>
        /// Only a fixed phrase with at least one clip is complete, so dynamic rows are never
        /// complete.
        /// </summary>
        public bool Complete { get { return !Dynamic && Clips > 0; } }
    }
}
