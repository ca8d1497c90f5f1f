using System;

// Pipeline layer: Core.

namespace SyvoNor.Core
{
    /// <summary>
    /// The settings panel's instant controls (`11.7-guidance-settings`, "Instant controls"): brake-cue and
    /// coaching mutes, the coaching amount, speaking rate and the two volumes. The brake-cue mute is held by
    /// the cue player, the coaching mute is `FeedbackQueue.Muted`; the amount changes
    /// `CoachSettings.FeedbackVerbosity` for the next spoken message; the rate changes `SpeechRate`; the two
    /// volumes change `Volume` and `SpeechVolume`.
    ///
    /// Every control is idempotent at the panel: a press that cannot change anything returns `false`.
    /// </summary>
    public sealed class QuickControls
    {
        /// <summary>The slowest and fastest rates `SpeechSynthesizer.Rate` accepts.</summary>
        public const int MinSpeakingRate = -10, MaxSpeakingRate = 10;

        /// <summary>The volume's small step: a press is not a slider drag, and twenty presses of the
        /// default step cover the whole range.</summary>
        public const int VolumeStepPct = 5;

        private readonly CoachSettings _settings;
        private readonly CueGate _gate;
        private volatile FeedbackQueue _coaching;

        public QuickControls(CoachSettings settings, IBeepPlayer cues)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (cues == null) throw new ArgumentNullException("cues");
            _settings = settings;
            _gate = new CueGate(cues);
        }

        /// <summary>The player the brake beeps must be played through instead of the underlying one, so the
        /// panel's brake-cue mute is a property of the player itself (see <see cref="CueGate"/>).</summary>
        public IBeepPlayer Cues { get { return _gate; } }

        /// <summary>Called with every brake cue and whether it is being played or swallowed.</summary>
        public System.Action<Cue, bool> CueObserver { get { return _gate.Observer; } set { _gate.Observer = value; } }

        /// <summary>Called once the coaching queue exists: the queue comes up after this panel and is rebuilt
        /// when its settings change, so the panel cannot be handed it in the constructor.</summary>
        public void AttachCoaching(FeedbackQueue queue) { _coaching = queue; }

        /// <summary>What the controls currently are, for the panel to display. Reads only.</summary>
        public QuickControlState Snapshot()
        {
            FeedbackQueue q = _coaching;
            return new QuickControlState(
                _gate.Muted,
                coachingAvailable: q != null,
                coachingMuted: q != null && q.Muted,
                coachingAmount: ShownAmount(_settings.FeedbackVerbosity),
                speakingRate: ClampRate(_settings.SpeechRate),
                cueVolumePct: ToPct(_settings.Volume),
                voiceVolumePct: ToPct(_settings.SpeechVolume),
                speechEnabled: _settings.SpeechEnabled,
                earconsEnabled: _settings.EarconsEnabled,
                speechProblem: q == null ? "" : q.SpeechProblem,
                outputProblem: q == null ? "" : q.OutputProblem);
        }

        // --- mutes -------------------------------------------------------------

        public bool BrakeCuesMuted { get { return _gate.Muted; } }

        /// <summary>Set the brake-cue mute; true when it changed.</summary>
        public bool SetBrakeCuesMuted(bool muted)
        {
            if (_gate.Muted == muted) return false;
            _gate.Muted = muted;
            return true;
        }

        public bool ToggleBrakeCuesMuted() { return SetBrakeCuesMuted(!_gate.Muted); }

        /// <summary>Set the coaching mute; true when it changed, false when unchanged or there is no queue to mute yet.</summary>
        public bool SetCoachingMuted(bool muted)
        {
            FeedbackQueue q = _coaching;
            if (q == null || q.Muted == muted) return false;
            q.Muted = muted;
            return true;
        }

        public bool ToggleCoachingMuted()
        {
            FeedbackQueue q = _coaching;
            return q != null && SetCoachingMuted(!q.Muted);
        }

        // --- the coaching amount, rate and volumes -----------------------------

        /// <summary>Set the coaching amount. Takes effect at the next dequeue, not for a message already
        /// spoken or already queued. False when the amount is unchanged.</summary>
        public bool SetCoachingAmount(FeedbackVerbosity amount)
        {
            if (FeedbackAmounts.IndexOf(amount) < 0) return false;
            if (ShownAmount(_settings.FeedbackVerbosity) == amount) return false;
            _settings.FeedbackVerbosity = amount;
            return true;
        }

        /// <summary>Move one step along Off -> Key corrections -> Medium -> All messages.</summary>
        public bool StepCoachingAmount(int delta)
        {
            int i = FeedbackAmounts.IndexOf(ShownAmount(_settings.FeedbackVerbosity)) + Math.Sign(delta);
            if (i < 0 || i >= 4) return false;
            return SetCoachingAmount(FeedbackAmounts.At(i));
        }

        public bool SetSpeakingRate(int rate)
        {
            rate = ClampRate(rate);
            if (ClampRate(_settings.SpeechRate) == rate) return false;
            _settings.SpeechRate = rate;
            return true;
        }

        public bool StepSpeakingRate(int delta) { return SetSpeakingRate(ClampRate(_settings.SpeechRate) + delta); }

        public bool SetCueVolumePct(int pct)
        {
            pct = ClampPct(pct);
            if (ToPct(_settings.Volume) == pct) return false;
            _settings.Volume = pct / 100.0;
            return true;
        }

        public bool StepCueVolumePct(int deltaPct) { return SetCueVolumePct(ToPct(_settings.Volume) + deltaPct); }

        public bool SetVoiceVolumePct(int pct)
        {
            pct = ClampPct(pct);
            if (ToPct(_settings.SpeechVolume) == pct) return false;
            _settings.SpeechVolume = pct / 100.0;
            return true;
        }

        public bool StepVoiceVolumePct(int deltaPct) { return SetVoiceVolumePct(ToPct(_settings.SpeechVolume) + deltaPct); }

        /// <summary>A stored amount the panel does not offer is shown as Key corrections.</summary>
        private static FeedbackVerbosity ShownAmount(FeedbackVerbosity stored)
        {
            return FeedbackAmounts.IndexOf(stored) >= 0 ? stored : FeedbackVerbosity.KeyCorrections;
        }

        private static int ClampRate(int rate)
        {
            return Math.Max(MinSpeakingRate, Math.Min(MaxSpeakingRate, rate));
        }

        private static int ClampPct(int pct)
        {
            return Math.Max(0, Math.Min(100, pct));
        }

        /// <summary>A 0..1 gain as a whole percentage; NaN reads as 0.</summary>
        private static int ToPct(double gain)
        {
            if (double.IsNaN(gain)) return 0;
            return (int)Math.Round(Math.Max(0.0, Math.Min(1.0, gain)) * 100.0);
        }

        /// <summary>A layer in front of the cue player, so the brake-cue mute is a property of the player
        /// itself. The observer sees every cue and whether it is swallowed.
        /// </summary>
        private sealed class CueGate : IBeepPlayer
        {
            private readonly IBeepPlayer _inner;
            private volatile bool _muted;
            public volatile System.Action<Cue, bool> Observer;

            public CueGate(IBeepPlayer inner) { _inner = inner; }

            public bool Muted { get { return _muted; } set { _muted = value; } }

            public void Play(Cue cue)
            {
                bool muted = _muted;
                System.Action<Cue, bool> observer = Observer;
                if (observer != null) { try { observer(cue, muted); } catch (Exception) { } }
                if (muted) return;
                _inner.Play(cue);
            }
        }
    }
}
