namespace SyvoNor.Core
{
    /// <summary>Snapshot of how a playback submission was handled. A successfully accepted submission
    /// proves only that the requested output was accepted, not that it was heard.</summary>
    public sealed class FeedbackPlaybackReceipt
    {
        private FeedbackPlaybackReceipt(FeedbackDeliveryMode mode, bool submitted, bool rejected,
                                        string status, bool authoritative, bool retryable = false)
        { Mode = mode; Submitted = submitted; Rejected = rejected; Status = status ?? ""; Authoritative = authoritative; Retryable = retryable; }
        public FeedbackDeliveryMode Mode { get; }
        public bool Submitted { get; }
        public bool Rejected { get; }
        public string Status { get; }
        public bool Authoritative { get; }
        /// <summary>The port is genuinely unavailable after startup; host may hold and retry this exact candidate.</summary>
        public bool Retryable { get; }
        public static FeedbackPlaybackReceipt Deferred(string status) { return new FeedbackPlaybackReceipt(FeedbackDeliveryMode.None, false, false, status, true, retryable: true); }
        public static FeedbackPlaybackReceipt Accepted(FeedbackDeliveryMode mode, string status, bool authoritative = true) { return new FeedbackPlaybackReceipt(mode, true, false, status, authoritative); }
        public static FeedbackPlaybackReceipt Display(string status) { return new FeedbackPlaybackReceipt(FeedbackDeliveryMode.DisplayOnly, false, false, status, true); }
        public static FeedbackPlaybackReceipt Refused(string status) { return new FeedbackPlaybackReceipt(FeedbackDeliveryMode.None, false, true, status, true); }
    }

    public abstract class FeedbackPlayer
    {
        public abstract void Prepare(FeedbackMessage message);
        public abstract bool IsReady(FeedbackMessage message);
        public abstract double DurationMs(FeedbackMessage message);
        public abstract void Play(FeedbackMessage message);
        public abstract void PlayEarcon(Earcon earcon);
        public virtual FeedbackPlaybackReceipt PlayWithReceipt(FeedbackMessage message)
        { Play(message); return FeedbackPlaybackReceipt.Accepted(FeedbackDeliveryMode.Speech, "Speech submitted by legacy player", false); }
        public virtual FeedbackPlaybackReceipt PlayEarconWithReceipt(Earcon earcon)
        { PlayEarcon(earcon); return FeedbackPlaybackReceipt.Accepted(FeedbackDeliveryMode.Earcon, "Earcon submitted by legacy player", false); }
        public abstract bool IsBusy { get; }
        public abstract void Stop();
        public abstract string StatusText { get; }

        /// <summary>Sanitized terminal playback supervision problem, if any (no prompt text, WAV bytes or credentials).</summary>
        public virtual string SpeechProblem { get { return null; } }
        /// <summary>Delivery mode of the most recent accepted playback.</summary>
        public virtual FeedbackDeliveryMode? LastPlaybackMode { get { return null; } }
        /// <summary>Sanitized hardware/device output problem, distinct from generation/process failure.</summary>
        public virtual string OutputProblem { get { return null; } }
        /// <summary>Latest playback route observation. Default for players that do not track one.</summary>
        public virtual object PlaybackRoute { get { return null; } }
        /// <summary>Attempt the channel's explicit shorter prepared phrase. Returns false for players
        /// that do not own that material.</summary>
        public virtual bool TryShortVariant(FeedbackMessage message) { return false; }
        /// <summary>True when this player owns buffered-completion evidence for the currently selected device.</summary>
        public virtual bool BufferedCompletion { get { return false; } }
        /// <summary>Monotonic attempt identity that changes only when the requested attempt is actually stopped.</summary>
        public virtual int StopVersion { get { return 0; } }
    }

    /// <summary>
    /// Queues feedback messages and delivers them as frames arrive.
    /// </summary>
    public abstract class FeedbackChannel
    {
        public abstract void Enqueue(FeedbackMessage message);
        public abstract void Update(FrameContext ctx);
        public abstract void Clear();
        public abstract FeedbackMessage LastDelivered { get; }
        public abstract int PendingCount { get; }
    }

    public sealed class NullFeedbackChannel : FeedbackChannel
    {
        public override void Enqueue(FeedbackMessage message) { }
        public override void Update(FrameContext ctx) { }
        public override void Clear() { }
        public override FeedbackMessage LastDelivered { get { return null; } }
        public override int PendingCount { get { return 0; } }
    }

    /// <summary>Diagnostic lifecycle notification for one message.</summary>
    public sealed class FeedbackLifecycleEvent
    {
        public FeedbackLifecycleEvent(FeedbackMessage message, FeedbackDeliveryState state, FeedbackDeliveryMode mode, string detail, double wallMs)
        { Message = message; State = state; Mode = mode; Detail = detail ?? ""; WallMs = wallMs; }
        public FeedbackMessage Message { get; }
        public long MessageId { get { return Message.Id; } }
        public FeedbackDeliveryState State { get; }
        public FeedbackDeliveryMode Mode { get; }
        public string Detail { get; }
        public double WallMs { get; }
    }

    /// <summary>The four exhaustive, non-metric coaching amounts used by the UI and hotkey.</summary>
    public static class FeedbackAmounts
    {
        public const int Count = 4;

        /// <summary>Ordered persisted/step index: Off, Key Corrections, Medium, All.</summary>
        public static int IndexOf(FeedbackVerbosity value)
        {
            switch (value)
            {
                case FeedbackVerbosity.Off: return 0;
                case FeedbackVerbosity.KeyCorrections: return 1;
                case FeedbackVerbosity.Medium: return 2;
                case FeedbackVerbosity.All: return 3;
                default: return -1;
            }
        }

        /// <summary>Safely return a valid amount for a stale/corrupt index.</summary>
        public static FeedbackVerbosity At(int index)
        {
            switch (index)
            {
                case 0: return FeedbackVerbosity.Off;
                case 1: return FeedbackVerbosity.KeyCorrections;
                case 2: return FeedbackVerbosity.Medium;
                case 3: return FeedbackVerbosity.All;
                default: return FeedbackVerbosity.KeyCorrections;
            }
        }

        /// <summary>Single four-state hotkey step: Off -> Key Corrections -> Medium -> All -> Off.</summary>
        public static FeedbackVerbosity Next(FeedbackVerbosity value)
        {
            return At((IndexOf(value) + 1) % Count);
        }
    }
}
