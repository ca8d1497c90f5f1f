using System;

// Pipeline layer: Core.

namespace SyvoNor.Core
{
    /// <summary>
    /// What the instant-controls panel shows: the brake-cue mute, the coaching mute, the coaching amount,
    /// the speaking rate and the volumes. A value object so the plain-text console surface and the panel
    /// render the same state from the same place, and so the rendering is testable without either of them.
    /// </summary>
    public sealed class QuickControlState : IEquatable<QuickControlState>
    {
        /// <summary>States the panel's instant controls can be in (`11.7-guidance-settings` "Instant controls"), in the
        /// console surface's display order.</summary>
        public static readonly string[] CoachingStateLabels = new[] {
            "Unavailable", "Muted", "Off (amount)", "Earcons", "Silent", "Volume 0", "Key only", "Medium", "On" };

        /// <summary>The exact sentence the properties panel shows for a mute (session-only).</summary>
        public const string MutedText = "Muted until you unmute or SimHub restarts";

        /// <summary>
        /// Read only by BrakeCueStatus. The coaching status and label ignore it, so muting brake
        /// cues never changes the coaching line.
        /// </summary>
        public readonly bool BrakeCuesMuted;

        /// <summary>True once the v2 pipeline (and with it spoken coaching) is running. False while the pipeline
        /// is off or its settings could not be loaded: the coaching controls are then shown inert.</summary>
        public readonly bool CoachingAvailable;

        /// <summary>
        /// Session mute. It outranks the amount, both switches and every problem text in the status
        /// precedence.
        /// </summary>
        public readonly bool CoachingMuted;
        public readonly FeedbackVerbosity CoachingAmount;
        /// <summary>
        /// Shown through SpeakingRateLabel and stored without clamping, so any value is displayed
        /// as given.
        /// </summary>
        public readonly int SpeakingRate;
        /// <summary>
        /// Percent. A value of 0 keeps the cue reported as On but flagged, the same way
        /// VoiceVolumePct 0 is for speech.
        /// </summary>
        public readonly int CueVolumePct;
        public readonly int VoiceVolumePct;

        /// <summary>The two output classes' state, independent of the amount;
        /// an empty problem text means nothing the panel knows is wrong.</summary>
        public readonly bool SpeechEnabled;

        public readonly bool EarconsEnabled;
        public readonly string SpeechProblem;
        /// <summary>
        /// A problem with output as a whole. It silences both classes, so it outranks the
        /// speech-only problem.
        /// </summary>
        public readonly string OutputProblem;

        /// <summary>
        /// Both problem texts default to empty, meaning no known problem.
        /// </summary>
        public QuickControlState(bool brakeCuesMuted, bool coachingAvailable, bool coachingMuted,
                                 FeedbackVerbosity coachingAmount, int speakingRate, int cueVolumePct, int voiceVolumePct,
                                 bool speechEnabled, bool earconsEnabled, string speechProblem = "", string outputProblem = "")
        {
            // Null becomes empty here, so the getters can read Length without a null check, and
            // Equals treats null and empty alike.
            SpeechProblem = speechProblem ?? "";
            OutputProblem = outputProblem ?? "";
            BrakeCuesMuted = brakeCuesMuted;
            CoachingAvailable = coachingAvailable;
            CoachingMuted = coachingMuted;
            CoachingAmount = coachingAmount;
            SpeakingRate = speakingRate;
            CueVolumePct = cueVolumePct;
            VoiceVolumePct = voiceVolumePct;
            SpeechEnabled = speechEnabled;
            EarconsEnabled = earconsEnabled;
        }

        /// <summary>The brake cue as a sentence a driver can act on.</summary>
        public string BrakeCueStatus
        {
            get
            {
                // The mute is checked before volume, so a muted cue at 0 % reads as muted.
                if (BrakeCuesMuted) return MutedText;
                return CueVolumePct == 0 ? "On, but brake cue volume is 0 %" : "On";
            }
        }

        /// <summary>The spoken-coaching state as a sentence, evaluated in
        /// precedence order - availability, the mute, the amount, both class switches, their problems, the
        /// voice volume, then the amount's detail.</summary>
        public string CoachingStatus
        {
            get
            {
                // Checked first: when coaching is unavailable nothing else is reported, not even
                // an active mute.
                if (!CoachingAvailable)
                    return "Unavailable (spoken coaching needs the v2 pipeline, EnableV2Pipeline is off)";
                if (CoachingMuted) return MutedText;
                if (CoachingAmount == FeedbackVerbosity.Off) return "Off (coaching amount is Off)";
                // Both switches off is reported before any problem text, since neither problem
                // could be heard anyway.
                if (!SpeechEnabled && !EarconsEnabled) return "Silent (coach voice and earcons are both switched off)";
                // An output problem silences voice and earcons alike, so it comes before the
                // speech-only checks.
                if (OutputProblem.Length > 0) return "Silent: " + OutputProblem;
                // Reached only with earcons on, because the both-off case returned above; any
                // speech problem is then irrelevant.
                if (!SpeechEnabled) return "On, earcons only (coach voice is switched off)";
                // Speech is on but failing: earcons carry on if enabled, otherwise nothing is
                // heard.
                if (SpeechProblem.Length > 0) return (EarconsEnabled ? "Earcons only: " : "Silent: ") + SpeechProblem;
                // Volume is checked only once speech is known to work.
                if (VoiceVolumePct == 0) return "On, but coach voice volume is 0 %";
                if (CoachingAmount == FeedbackVerbosity.KeyCorrections)
                    return "On, key corrections only: the coach rarely speaks. Choose Medium for corrections and advice, or All messages to hear every message";
                if (CoachingAmount == FeedbackVerbosity.Medium)
                    return "On, corrections and advice, without routine results or praise";
                // FeedbackVerbosity.All and any other level fall through to plain On.
                return "On";
            }
        }

        /// <summary>Short state label for the same status (same precedence).</summary>
        public string CoachingStateLabel
        {
            get
            {
                // Mirrors CoachingStatus step by step. Every label returned here appears in
                // CoachingStateLabels, so keep the two in step.
                if (!CoachingAvailable) return "Unavailable";
                if (CoachingMuted) return "Muted";
                if (CoachingAmount == FeedbackVerbosity.Off) return "Off (amount)";
                if (!SpeechEnabled && !EarconsEnabled) return "Silent";
                if (OutputProblem.Length > 0) return "Silent";
                // Folds CoachingStatus's speech-off and speech-problem steps into one. With speech
                // unusable, earcons decide between Earcons and Silent.
                if (!SpeechEnabled || SpeechProblem.Length > 0) return EarconsEnabled ? "Earcons" : "Silent";
                if (VoiceVolumePct == 0) return "Volume 0";
                if (CoachingAmount == FeedbackVerbosity.KeyCorrections) return "Key only";
                if (CoachingAmount == FeedbackVerbosity.Medium) return "Medium";
                return "On";
            }
        }

        /// <summary>The panel's name for a stored level.</summary>
        public static string CoachingAmountLabel(FeedbackVerbosity amount)
        {
            switch (amount)
            {
                case FeedbackVerbosity.Off: return "Off";
                case FeedbackVerbosity.Medium: return "Medium";
                case FeedbackVerbosity.All: return "All messages";
                // KeyCorrections and any unlisted value land here.
                default: return "Key corrections";
            }
        }

        /// <summary>The panel's description of the level.</summary>
        public static string CoachingAmountHelp(FeedbackVerbosity amount)
        {
            switch (amount)
            {
                case FeedbackVerbosity.Off: return "The coach says nothing. Brake cues still play.";
                // The "three messages" wording matches MaxMessagesPerLap's default of 3 but is
                // fixed text, so it does not follow a changed setting.
                case FeedbackVerbosity.Medium: return "Corrections and advice, without routine results or praise. At most three messages per lap with the default pacing.";
                case FeedbackVerbosity.All: return "Every coaching message, including the less important ones.";
                default: return "Only the corrections that matter most, which the coach rarely has: expect long stretches of silence.";
            }
        }

        /// <summary>The rate as the figure a driver asked for: "faster", "slower" or "normal" beside the number.</summary>
        public static string SpeakingRateLabel(int rate)
        {
            // The format sections give "+3 (faster)", "-2 (slower)" and "0 (normal)". Invariant
            // culture keeps the figure independent of the machine's locale.
            return rate.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture)
                   + (rate == 0 ? " (normal)" : rate > 0 ? " (faster)" : " (slower)");
        }

        public bool Equals(QuickControlState other)
        {
            // Compares every field. Problem texts are compared ordinally, so a difference in case
            // alone makes two states unequal.
            return other != null
                && BrakeCuesMuted == other.BrakeCuesMuted
                && CoachingAvailable == other.CoachingAvailable
                && CoachingMuted == other.CoachingMuted
                && CoachingAmount == other.CoachingAmount
                && SpeakingRate == other.SpeakingRate
                && CueVolumePct == other.CueVolumePct
                && VoiceVolumePct == other.VoiceVolumePct
                && SpeechEnabled == other.SpeechEnabled
                && EarconsEnabled == other.EarconsEnabled
                && string.Equals(SpeechProblem, other.SpeechProblem, StringComparison.Ordinal)
                && string.Equals(OutputProblem, other.OutputProblem, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null or a non-QuickControlState casts to null and compares false.
        /// </summary>
        public override bool Equals(object obj) { return Equals(obj as QuickControlState); }

        public override int GetHashCode()
        {
            // Packs the five flags into bits 0..4 and folds the rest in with 31. Problem texts are
            // left out, which still gives equal states equal hashes. All flags set with the rest
            // zero gives 31, then 28,629,151. Larger values can exceed int and wrap under C#'s
            // default unchecked arithmetic.
            return (((((BrakeCuesMuted ? 1 : 0) | (CoachingAvailable ? 2 : 0) | (CoachingMuted ? 4 : 0) | (SpeechEnabled ? 8 : 0) | (EarconsEnabled ? 16 : 0)) * 31 + (int)CoachingAmount) * 31 + SpeakingRate) * 31 + CueVolumePct) * 31 + VoiceVolumePct;
        }
    }
}
