/*
 * Loads the installed pre-recorded voice pack for a "persona/locale" scope and keeps small
 * per-clip playback caches. VoicePackStore.Current records the wanted scope and starts one
 * Discover task. Discover loops until the scope it loaded is still the wanted one, and only then
 * publishes it. Each pack file is read through ReadBounded, which keeps reads inside the pack
 * folder, refuses links, and caps the size. VoicePlaybackSelection is a lock-guarded LRU map from
 * sequence ID to PCM bytes. It is bounded by count and total bytes, and TryTake hands out each
 * entry only once, as a VoicePlaybackSnapshot.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Loads an installed pre-recorded voice pack for a playback worker. The pack is only read
    /// from the filesystem, never written.
    /// </summary>
    public sealed class VoicePackStore : IDisposable
    {
        /// <summary>
        /// Passed to VoicePack.OpenLazy as the pack's byte limit.
        /// </summary>
        public const long MaxPackBytes = 64L * 1024 * 1024;
        private const string NoPack = "No voice pack installed: the Windows voice speaks every phrase.";

        private readonly string _voicesDir;
        private readonly CoachLog _log;
        private readonly object _gate = new object();
        /// <summary>
        /// An empty scope at start means Current("") or Current(null) gets no pack and starts no
        /// discovery.
        /// </summary>
        private volatile State _state = new State { Scope = "", Status = NoPack };
        /// <summary>
        /// _wanted is the newest requested scope, and _loading marks a running Discover; both are
        /// read and written only under _gate.
        /// </summary>
        private string _wanted = "";
        private bool _loading, _disposed;
        private Task _discovery = Task.CompletedTask;

        /// <summary>
        /// Exposes the latest discovery task, so a caller can wait for a pending load to finish.
        /// </summary>
        internal Task Completion { get { lock (_gate) return _discovery; } }

        public VoicePackStore(string voicesDir, CoachLog log)
        {
            _voicesDir = voicesDir ?? "";
            _log = log ?? CoachLog.Null;
        }

        /// <summary>Returns immediately; the first uncached scope is loaded on a fresh worker.</summary>
        public VoicePack Current(string scope)
        {
            // Never blocks the caller: if Discover or Dispose holds the gate, this call simply
            // misses.
            if (!Monitor.TryEnter(_gate)) return null;
            try
            {
                if (_disposed) return null;
                // Recorded even while a load is running, so the running Discover sees the newest
                // scope before it publishes.
                _wanted = scope ?? "";
                if (_state.Scope == _wanted) return _state.Pack;
                if (!_loading)
                {
                    _loading = true;
                    // Only one Discover runs at a time; later scope changes reach it through
                    // _wanted.
                    _discovery = Task.Run(Discover);
                }
                return null;
            }
            finally { Monitor.Exit(_gate); }
        }

        public string StatusText
        {
            // A loaded pack reports its own status; otherwise the reason no pack is in use is
            // shown.
            get { State state = _state; return state.Pack == null ? state.Status : state.Pack.StatusText; }
        }

        private void Discover()
        {
            State next;
            while (true)
            {
                string scope;
                VoicePack oldPack;
                lock (_gate)
                {
                    if (_disposed) { _loading = false; return; }
                    scope = _wanted;
                    // The old pack is disposed, and an empty state for the new scope is published
                    // at once, so Current returns null for that scope without starting another
                    // worker.
                    oldPack = _state.Pack;
                    if (oldPack != null) oldPack.Dispose();
                    _state = new State { Scope = scope, Status = NoPack };
                }
                // A stale worker may still be reading the old root, so never swap a folder out underneath.
                if (oldPack != null) oldPack.Completion.GetAwaiter().GetResult();
                // Dispose may have run while this thread waited on the old pack.
                lock (_gate) { if (_disposed) { _loading = false; return; } }
                next = new State { Scope = scope, Status = NoPack };
                try
                {
                    // The scope must have exactly two parts: a known persona and a locale already
                    // in resolved form. Anything else ends with no pack and the default status.
                    string[] parts = scope.Split('/');
                    if (_voicesDir.Length > 0 && parts.Length == 2
                        && VoicePersonas.IsKnown(parts[0])
                        && parts[1] == VoicePersonas.ResolveLocale(parts[1]))
                    {
                        // The folder is named persona-locale, so scope "a/b" maps to "a-b" under
                        // the voices folder.
                        string root = Path.GetFullPath(Path.Combine(_voicesDir, parts[0] + "-" + parts[1]));
                        string manifestFile = Path.Combine(root, "voicepack.txt");
                        if (File.Exists(manifestFile))
                        {
                            // The manifest is read through the same bounded, link-checked reader
                            // as the clips, capped at 8 MiB.
                            byte[] manifestBytes = ReadBounded(root, "voicepack.txt",
                                8 * 1024 * 1024);
                            VoicePackManifest manifest = VoicePackManifest.Parse(
                                Encoding.UTF8.GetString(manifestBytes),
                                SpeechRenderer.SampleRate, 16,
                                1);
                            // The manifest must be usable and name the same persona and resolved
                            // locale as the scope, so a folder cannot serve another voice.
                            if (!manifest.Usable
                                || manifest.Persona + "/" + VoicePersonas.ResolveLocale(manifest.Locale) != scope)
                            {
                                next.Status = "Voice pack rejected: incompatible or invalid manifest. "
                                    + "The Windows voice speaks every phrase.";
                            }
                            else
                            {
                                // Clip files are read on demand through ReadBounded, each one
                                // capped at 8 MiB.
                                next.Pack = VoicePack.OpenLazy(manifest,
                                    file => ReadBounded(root, file, 8 * 1024 * 1024),
                                    MaxPackBytes);
                                next.Status = next.Pack.StatusText;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A bad pack never disables coaching: every caller falls back to the local voice.
                    next.Status = "Voice pack could not be read. The Windows voice speaks every phrase.";
                }
                lock (_gate)
                {
                    // A newer request or disposal arrived during the load, so the result is
                    // dropped. Unless disposed, the loop loads the newest scope while _loading
                    // stays true, so no second worker starts.
                    if (_disposed || scope != _wanted)
                    {
                        if (next.Pack != null) next.Pack.Dispose();
                        if (_disposed) { _loading = false; return; }
                        continue;
                    }
                    _state = next;
                    _loading = false;
                }
                break;
            }
            // Logged once, outside the lock, for the scope that was actually published.
            _log.Info(next.Status);
        }

        /// <summary>
        /// Reads one whole file under root, or throws IOException if it lies outside root, passes
        /// through a link, is larger than maxBytes, or is cut short while being read.
        /// </summary>
        internal static byte[] ReadBounded(string root, string relative, int maxBytes)
        {
            string path = Path.GetFullPath(Path.Combine(root, relative));
            // Checking for the separator after root rejects the root itself and sibling folders
            // that share its prefix, such as "a-bc" next to "a-b".
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("outside pack");
            // Walks from the file up to and including root, checking the attributes of every
            // level.
            for (string part = path; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
            {
                // Installed pack files and folders are immutable runtime input. Reject every reparse
                // point so a replaced child cannot redirect a known relative path outside the pack.
                if ((File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("pack links are unsupported");
                if (part == root) break;
            }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The limit is checked before allocating, and because the length is then at most
                // maxBytes, the int cast cannot overflow.
                if (stream.Length > maxBytes) throw new IOException("pack file exceeds limit");
                var data = new byte[(int)stream.Length];
                int read = 0;
                while (read < data.Length)
                {
                    int n = stream.Read(data, read, data.Length - read);
                    // A zero read before the buffer is full means the file shrank after its length
                    // was taken.
                    if (n == 0) throw new IOException("incomplete pack file");
                    read += n;
                }
                return data;
            }
        }

        /// <summary>
        /// Sets the flag, releases the pack and resets the state under the gate, so a running
        /// Discover exits at its next check.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                if (_state.Pack != null) _state.Pack.Dispose();
                _state = new State { Scope = "", Status = NoPack };
            }
        }

        private sealed class State
        {
            public string Scope;
            public VoicePack Pack;
            public string Status;
        }
    }

    /// <summary>
    /// An immutable copy of one playback entry, handed out by TryTake after the entry has been
    /// removed.
    /// </summary>
    internal sealed class VoicePlaybackSnapshot
    {
        public VoicePlaybackSnapshot(byte[] pcm, bool packClip, string status,
            FeedbackDeliveryMode mode, VoiceClipFiller filler)
        {
            Pcm = pcm; PackClip = packClip; Status = status; Mode = mode; Filler = filler;
        }
        public byte[] Pcm { get; }
        public bool PackClip { get; }
        public string Status { get; }
        public FeedbackDeliveryMode Mode { get; }
        public VoiceClipFiller Filler { get; }
    }

    /// <summary>
    /// A worker-owned, bounded cache: stale sequence IDs and replaced LRU bytes are released before a
    /// new voice clip is retained.
    /// </summary>
    internal sealed class VoicePlaybackSelection
    {
        /// <summary>
        /// Limits on stored PCM bytes and on entry count; Bytes is the running sum of the stored
        /// clips' lengths.
        /// </summary>
        private readonly long _maxBytes;
        private readonly int _maxCount;
        public long Bytes { get; private set; }
        public int Count { get { return _entries.Count; } }
        private readonly object _gate = new object();
        /// <summary>
        /// The map from ID to node gives lookup by ID, and the list order gives recency: the first
        /// node is the least recently used, the last the most recent.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.LinkedListNode<Entry>> _entries
            = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.LinkedListNode<Entry>>();
        private readonly System.Collections.Generic.LinkedList<Entry> _lru = new System.Collections.Generic.LinkedList<Entry>();

        public VoicePlaybackSelection(long maxBytes = 32L * 1024 * 1024,
            int maxCount = 64)
        {
            _maxBytes = maxBytes;
            _maxCount = maxCount;
        }

        private sealed class Entry
        {
            public long Id;
            public PhraseKey Key;
            public byte[] Pcm;
            public bool PackClip;
            public int Options;
            public string PlaybackStatus;
            public FeedbackDeliveryMode PlaybackMode;
            public VoiceClipFiller Filler;
        }

        /// <summary>
        /// A hit needs the ID, the phrase key and the options to match, and it marks the entry as
        /// most recently used.
        /// </summary>
        public bool TryGet(long id, PhraseKey key, out byte[] pcm, out bool packClip,
            int options = 0)
        {
            lock (_gate)
            {
                pcm = null; packClip = false;
                System.Collections.Generic.LinkedListNode<Entry> node;
                if (!_entries.TryGetValue(id, out node)) return false;
                // An ID reused for another phrase or other options is stale, so the entry is
                // evicted and the call misses.
                if (!node.Value.Key.Equals(key) || node.Value.Options != options)
                {
                    Remove(id);
                    return false;
                }
                _lru.Remove(node);
                _lru.AddLast(node);
                pcm = node.Value.Pcm;
                packClip = node.Value.PackClip;
                return true;
            }
        }

        /// <summary>
        /// Stores or replaces the clip for an ID, evicting least recently used entries until it
        /// fits; returns false if it can never fit.
        /// </summary>
        public bool Put(long id, PhraseKey key, byte[] pcm, bool packClip,
            int options = 0,
            string playbackStatus = null,
            FeedbackDeliveryMode playbackMode = FeedbackDeliveryMode.Speech,
            VoiceClipFiller filler = null)
        {
            lock (_gate)
            {
                // Removing any old entry for this ID first keeps Bytes from counting the replaced
                // clip twice.
                Remove(id);
                // A clip larger than the whole byte limit, or a limit of zero entries, is refused
                // without evicting anything.
                if (pcm == null || pcm.Length > _maxBytes || _maxCount <= 0) return false;
                // Ends once both limits are met: with 30 MiB held, a 32 MiB limit and a new 4 MiB
                // clip, the oldest entries go until at most 28 MiB remain. It always ends, because
                // an empty cache fits any clip that passed the check above.
                while (_entries.Count >= _maxCount || Bytes + pcm.Length > _maxBytes)
                    Remove(_lru.First.Value.Id);
                _entries[id] = _lru.AddLast(new Entry {
                    Id = id, Key = key, Pcm = pcm, PackClip = packClip, Options = options,
                    PlaybackStatus = playbackStatus, PlaybackMode = playbackMode, Filler = filler });
                Bytes += pcm.Length;
                return true;
            }
        }

        /// <summary>Removes and returns one matching, issued generation for validated playback.</summary>
        public bool TryTake(long id, PhraseKey key, int options,
            out VoicePlaybackSnapshot snapshot)
        {
            lock (_gate)
            {
                snapshot = null;
                System.Collections.Generic.LinkedListNode<Entry> node;
                if (!_entries.TryGetValue(id, out node)) return false;
                if (!node.Value.Key.Equals(key) || node.Value.Options != options)
                {
                    Remove(id);
                    return false;
                }
                Entry entry = node.Value;
                snapshot = new VoicePlaybackSnapshot(entry.Pcm, entry.PackClip,
                    entry.PlaybackStatus, entry.PlaybackMode, entry.Filler);
                // Taking removes the entry, so each stored generation plays back at most once.
                Remove(id);
                return true;
            }
        }

        /// <summary>
        /// An unknown ID is a no-op. The monitor is re-entrant, so the other methods can call this
        /// while they hold _gate.
        /// </summary>
        public void Remove(long id)
        {
            lock (_gate)
            {
                System.Collections.Generic.LinkedListNode<Entry> node;
                if (!_entries.TryGetValue(id, out node)) return;
                Bytes -= node.Value.Pcm.Length;
                _entries.Remove(id);
                _lru.Remove(node);
            }
        }

        /// <summary>
        /// Drops every entry and resets the byte total to zero.
        /// </summary>
        public void Clear()
        {
            lock (_gate) { _entries.Clear(); _lru.Clear(); Bytes = 0; }
        }
    }
}
