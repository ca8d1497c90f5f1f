using System;
using System.Globalization;

namespace SyvoNor.Core
{
    /// <summary>A refused or failed request to the paid voice provider.</summary>
    public sealed class ClipSynthesisException : Exception
    {
        public ClipSynthesisException(SynthesisFailure failure, string message, int retryAfterSeconds) : base(message)
        {
            Failure = failure;
            RetryAfterSeconds = retryAfterSeconds;
        }

        public SynthesisFailure Failure { get; private set; }
        /// <summary>True when asking again cannot help in this run (key, credits, limits, policy).</summary>
        public bool IsFatal
        {
            get { return Failure != SynthesisFailure.Other && Failure != SynthesisFailure.RateLimited && Failure != SynthesisFailure.BadRequest && Failure != SynthesisFailure.Network; }
        }
        /// <summary>The wait the provider asked for; 0 when it named none.</summary>
        public double RetryAfterSeconds { get; private set; }
    }

    /// <summary>
    /// The paid provider's spend kept on disk across runs: a daily allowance of requests and characters
    /// (the per-run ProviderBudget limits, per UTC day), each request reserved before it is sent, and every
    /// failed or unanswered request blocking further ones until the file is reconciled by hand.
    /// </summary>
    public sealed class PersistentProviderBudget
    {
        public const string FilePath = "provider-budget.txt";
        public const int MaxRequestsPerDay = ProviderBudget.DefaultMaxRequests;
        public const int MaxCharactersPerDay = ProviderBudget.DefaultMaxRequests * VoiceClipFiller.MaxTextLength;

        private static readonly object Gate = new object();
        private readonly FileStore _store;

        public PersistentProviderBudget(FileStore store)
        {
            _store = store ?? throw new ArgumentNullException("store");
        }

        /// <summary>Reserves one request of the given length, or says why none may be sent.</summary>
        public bool TryReserve(string key, int characters, out string refusal)
        {
            lock (Gate)
            {
                KeyValueFile kv = Load();
                string blocked = kv.GetString("blocked", "");
                string pending = kv.GetString("pending", "");
                string today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                bool sameDay = kv.GetString("day", "") == today;
                int requests = sameDay ? kv.GetInt("day.requests", 0) : 0;
                int chars = sameDay ? kv.GetInt("day.characters", 0) : 0;
                if (blocked.Length > 0) refusal = "provider requests are blocked (" + blocked + "); manual reconciliation required";
                else if (pending.Length > 0) refusal = "provider request " + pending + " has no recorded outcome; manual reconciliation required";
                else if (requests >= MaxRequestsPerDay) refusal = "the daily limit of " + MaxRequestsPerDay.ToString(CultureInfo.InvariantCulture) + " provider requests was reached";
                else if (chars + characters > MaxCharactersPerDay) refusal = "the daily limit of " + MaxCharactersPerDay.ToString(CultureInfo.InvariantCulture) + " provider characters was reached";
                else refusal = "";
                if (refusal.Length > 0) return false;
                kv.Set("day", today);
                kv.Set("day.requests", requests + 1);
                kv.Set("day.characters", chars + characters);
                kv.Set("total.requests", kv.GetInt("total.requests", 0) + 1);
                kv.Set("total.characters", kv.GetInt("total.characters", 0) + characters);
                kv.Set("pending", key ?? "");
                Save(kv);
                return true;
            }
        }

        /// <summary>The reserved request came back with audio.</summary>
        public void Returned(string key, byte[] audio)
        {
            lock (Gate)
            {
                KeyValueFile kv = Load();
                if (kv.GetString("pending", "") != key) return;
                kv.Remove("pending");
                kv.Set("total.returned", kv.GetInt("total.returned", 0) + 1);
                Save(kv);
            }
        }

        /// <summary>The reserved request failed: further requests wait for reconciliation.</summary>
        public void Failed(SynthesisFailure failure)
        {
            lock (Gate)
            {
                KeyValueFile kv = Load();
                string pending = kv.GetString("pending", "");
                kv.Set("blocked", failure + " at " + ShareText.FormatUtc(DateTime.UtcNow) + (pending.Length > 0 ? " for " + pending : ""));
                kv.Remove("pending");
                Save(kv);
            }
        }

        private KeyValueFile Load() { return _store.Exists(FilePath) ? KeyValueFile.Load(_store, FilePath) : new KeyValueFile(); }

        private void Save(KeyValueFile kv)
        {
            kv.Save(_store, FilePath, "SyvoNor paid voice provider spend. After checking the provider's usage, delete the blocked or pending line to allow requests again.");
        }
    }
}
