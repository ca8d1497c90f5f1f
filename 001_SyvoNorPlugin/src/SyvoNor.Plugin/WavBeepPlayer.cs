using System;
using System.IO;
using System.Media;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    public sealed class WavBeepPlayer : IBeepPlayer, IDisposable
    {
        private readonly SoundPlayer _short;
        private readonly SoundPlayer _long;

        // volume 0..1 is applied per sample when the files load, so changing it means
        // constructing a new player; a plain SoundPlayer has no gain control of its
        // own.
        public WavBeepPlayer(string soundsDir, double volume)
        {
            _short = Load(Path.Combine(soundsDir, "short.wav"), volume);
            _long = Load(Path.Combine(soundsDir, "long.wav"), volume);
        }

        // One shot per cue, never loops.
        public void Play(Cue cue)
        {
            SoundPlayer player = cue == Cue.Long ? _long : _short;
            // Failures are logged, not rethrown, so a failed beep never reaches the caller.
            try { player.Play(); }
            catch (Exception ex) { SimHub.Logging.Current.Warn("SyvoNor beep failed: " + ex.Message); }
        }

        public void Dispose()
        {
            _short.Dispose();
            _long.Dispose();
        }

        private static SoundPlayer Load(string path, double volume)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Volume at or above 0.999 leaves the file bytes untouched, and negatives clamp to 0.
            // Values above 1 never amplify.
            if (volume < 0.999) { Pcm16.ScaleWav(bytes, Math.Max(0.0, volume)); }
            SoundPlayer player = new SoundPlayer(new MemoryStream(bytes));
            // Loading here means a bad file throws from the constructor rather than when a cue
            // plays.
            player.Load();
            return player;
        }
    }
}
