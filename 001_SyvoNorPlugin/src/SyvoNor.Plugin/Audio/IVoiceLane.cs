/*
 * Declares an audio lane that plays, try-submits or stops voice PCM buffers, reports busy state
 * and device name, and sets beep and voice volumes.
 */
namespace SyvoNor.Plugin
{
    internal interface IVoiceLane
    {
        void PlayVoice(byte[] pcm16Mono44k);
        bool TrySubmitVoice(byte[] pcm16Mono44k);
        void StopVoice();
        bool VoiceBusy { get; }
        string DeviceName { get; }
        void SetVolume(double beepVolume, double voiceVolume);

        double LastBeepSubmitToMixMs { get; }
    }
}
