/*
 * Hands out a cached-clip filler for a scope and voice-pack settings pair, building it off the
 * caller's thread so Current never blocks. Current compares the requested pair with the published
 * State snapshot and returns its filler on a match. On a mismatch it queues at most one Create, on
 * the given WorkQueue or the thread pool, and returns null until Create publishes a new State.
 * Create decides between a key-backed synthesizer and one that always refuses, then swaps the
 * state under _lifecycle and disposes the replaced filler. Dispose and Create share that lock, so
 * every filler built is disposed exactly once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// One owner for the durable fill-request cache. Offline callers keep using the voice pack,
    /// while paid synthesis is added only when a local key is present. The online side is
    /// resolved on a background worker.
    /// </summary>
    public sealed class VoiceFillStore : IDisposable
    {
        public const string KeyFileName = "elevenlabs.key";

        /// <summary>
        /// Used when no factory is passed; it gets the trimmed key text that ReadKey returns.
        /// </summary>
        private static readonly Func<string, IClipSynthesizer> DefaultSynthesizerFactory =
            key => new ElevenLabsClient(key, null, "https://api.elevenlabs.io");

        private readonly string _cacheRoot;
        private readonly string _keyFile;
        private readonly CoachLog _log;
        private readonly Func<string, IClipSynthesizer> _synthesizerFactory;
        private readonly WorkQueue _worker;
        /// <summary>
        /// One budget shared by every filler this store builds, so the request count in StatusText
        /// covers the whole run, not one scope.
        /// </summary>
        private readonly ProviderBudget _budget = new ProviderBudget(200, null);
        /// <summary>
        /// Each State is published whole and not changed afterwards, so a reader that copies this
        /// field sees a consistent filler, scope, settings and status.
        /// </summary>
        private volatile State _state = new State { Scope = "", Settings = "" };
        /// <summary>
        /// Holds 0 or 1: Current sets it by compare-exchange so only one Create is pending, and
        /// Create clears it on each exit path.
        /// </summary>
        private int _loading;
        private volatile bool _disposed;
        /// <summary>
        /// Orders Dispose against Create's publish, so a filler finished after disposal is dropped
        /// by Create instead of being published.
        /// </summary>
        private readonly object _lifecycle = new object();

        public VoiceFillStore(string cacheRoot, string keyFile, CoachLog log,
            [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
                Justification = "A successful factory transfers null/synthesizer ownership to the filler.")]
            Func<string, IClipSynthesizer> synthesizerFactory = null,
            WorkQueue worker = null)
        {
            _cacheRoot = cacheRoot ?? "";
            _keyFile = keyFile ?? "";
            _log = log ?? CoachLog.Null;
            _synthesizerFactory = synthesizerFactory ?? DefaultSynthesizerFactory;
            _worker = worker;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "Ownership of a created filler transfers to the cache only after lifecycle filtering.")]
        public VoiceClipFiller Current(string scope, VoicePack pack)
        {
            // An empty cache root turns the store off, and after disposal every call misses.
            if (_cacheRoot.Length == 0 || pack == null || _disposed) return null;
            State state = _state;
            string settingsText = pack.Manifest.Settings;
            // The reference check is a cheap fast path for the common case of the same manifest
            // string on each call.
            if (string.Equals(state.Scope, scope, StringComparison.Ordinal) &&
                (ReferenceEquals(state.Settings, settingsText) ||
                 string.Equals(state.Settings, settingsText, StringComparison.Ordinal)))
            {
                return state.Filler;
            }
            // Only the caller that flips the flag from 0 to 1 queues a load; the others fall
            // through and get null until the new state appears.
            if (Interlocked.CompareExchange(ref _loading, 1, 0) == 0)
            {
                string wantedScope = scope ?? "";
                string wantedSettings = settingsText ?? "";
                string persona = pack.Manifest.Persona;
                if (_worker == null)
                    Task.Run(delegate { Create(wantedScope, wantedSettings, persona); });
                else
                    _worker.Post(delegate { Create(wantedScope, wantedSettings, persona); });
            }
            // A miss is not an error: callers keep using the voice pack until a later call finds
            // the published state.
            return null;
        }

        public string StatusText
        {
            get
            {
                State state = _state;
                // Before any filler exists this is the failure text from Create, or empty.
                if (state.Filler == null) return state.Status;
                string disabled = state.Filler.DisabledBecause;
                return "Clip cache: " + state.Filler.ClipCount.ToString(CultureInfo.InvariantCulture)
                    + " clips, " + _budget.Calls.ToString(CultureInfo.InvariantCulture)
                    + " provider requests this run"
                    + (disabled.Length > 0 ? "; off: " + disabled : "") + ".";
            }
        }

        public void Dispose()
        {
            VoiceClipFiller filler;
            lock (_lifecycle)
            {
                _disposed = true;
                filler = _state.Filler;
            }
            if (filler != null) filler.Dispose();
        }

        private sealed class State
        {
            public VoiceClipFiller Filler;
            public string Scope = "";
            public string Settings = "";
            public string Status = "";
        }

        private void Create(string scope, string settingsText, string persona)
        {
            State current = _state;
            // A queued load can find its pair already published by an earlier one; in that case
            // nothing is rebuilt.
            if (string.Equals(current.Scope, scope, StringComparison.Ordinal) &&
                string.Equals(current.Settings, settingsText, StringComparison.Ordinal))
            {
                Interlocked.Exchange(ref _loading, 0);
                return;
            }
            State state = new State { Scope = scope, Settings = settingsText };
            VoiceClipFiller discarded;
            try
            {
                // Settings that fail to parse publish a state with no filler and no status, and
                // the key file is not read.
                VoiceSynthesisSettings settings = VoiceSynthesisSettings.TryParse(settingsText);
                string key = settings == null ? "" : ReadKey();
                if (settings != null)
                {
                    // Slashes in the scope become dashes, so scope "a/b" caches under the folder
                    // "a-b" beneath the cache root.
                    var cacheStore = new DirectoryFileStore(Path.Combine(_cacheRoot, scope.Replace('/', '-')));
                    if (key.Length == 0) _budget.Disable("paid fill is off: no local key");
                    // Without a key the filler still gets a synthesizer, but every call to it
                    // throws a policy-disabled error.
                    IClipSynthesizer synthesizer = key.Length > 0
                        ? _synthesizerFactory(key)
                        : new OfflineSynthesizer();
                    // This filler's cache is capped at 32 MiB, and its persistent budget is kept
                    // in the cache root, so every scope shares it.
                    state.Filler = new VoiceClipFiller(cacheStore, persona, settings,
                        synthesizer, _log, _budget, 32L * 1024 * 1024,
                        new PersistentProviderBudget(new DirectoryFileStore(_cacheRoot)), _worker);
                    _log.Info("voice cache: offline reuse for " + scope +
                        "; paid fill requires a local key and durable policy");
                }
            }
            catch (Exception ex)
            {
                // A failure still publishes a state for this pair, so Current does not retry until
                // the scope or settings change.
                state.Filler = null;
                state.Status = "Clip cache could not start (" + ex.Message + ").";
                _log.Warn(state.Status);
            }
            // If disposed meanwhile, the new filler is the one to drop; otherwise the old filler
            // is replaced and dropped. Disposal runs outside the lock.
            lock (_lifecycle) { discarded = _disposed ? state.Filler : _state.Filler; if (!_disposed) _state = state; }
            if (discarded != null) discarded.Dispose();
            // Cleared only after publishing, so the next load can start only once this state is
            // visible to Current.
            Interlocked.Exchange(ref _loading, 0);
        }
        private string ReadKey()
        {
            // An unset or missing key file gives an empty key, and whitespace around the key is
            // trimmed.
            return _keyFile.Length > 0 && File.Exists(_keyFile) ? File.ReadAllText(_keyFile).Trim() : "";
        }

        /// <summary>
        /// Used when no key is found; Synthesize always throws with
        /// SynthesisFailure.PolicyDisabled.
        /// </summary>
        private sealed class OfflineSynthesizer : IClipSynthesizer
        {
            public byte[] Synthesize(string text, VoiceSynthesisSettings settings) =>
                throw new ClipSynthesisException(SynthesisFailure.PolicyDisabled, "paid fill is off", 0);
        }
    }
}
