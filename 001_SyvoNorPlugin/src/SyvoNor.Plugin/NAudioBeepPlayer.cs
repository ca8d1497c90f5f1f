using System;
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SimHub.Logging;
using SyvoNor.Core;
using Cue = SyvoNor.Core.Cue;

namespace SyvoNor.Plugin
{
    /// <summary>IBeepPlayer over a NAudio WASAPI shared-mode endpoint. The stream format is the one shared by the short and long wav files.</summary>
    public sealed class NAudioBeepPlayer : IBeepPlayer, IDisposable
    {
        const int LatencyMs = 40; // shared-mode stream latency requested from Windows
        readonly MMDevice _device;
        readonly byte[] _short;
        readonly byte[] _long;
        BufferedWaveProvider _buffer;
        WasapiOut _output;

        public string DeviceName { get { return _device.FriendlyName; } }

        /// <summary>Opens and starts playback. If the sounds or the endpoint are unusable, disposes the device and rethrows.</summary>
        public NAudioBeepPlayer(MMDevice device, string soundsDir, double volume)
        {
            // The player owns the device from here on and disposes it on failure or in Dispose.
            _device = device;
            try
            {
                WaveFormat fmt; byte[] sh = LoadPcm(Path.Combine(soundsDir, "short.wav"), out fmt);
                WaveFormat fmt2; byte[] lg = LoadPcm(Path.Combine(soundsDir, "long.wav"), out fmt2);
                // Both files feed one buffer opened in a single format, so a mismatch would play
                // one cue at the wrong rate or channel layout.
                if (!fmt.Equals(fmt2)) throw new InvalidOperationException("short.wav and long.wav must share one wave format");
                _short = sh; _long = lg;
                _buffer = new BufferedWaveProvider(fmt)
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true,
                    ReadFully = true // feed silence instead of stalling the output when no beep is queued
                };
                _output = new WasapiOut(device, AudioClientShareMode.Shared, true, LatencyMs);
                _output.Init(_buffer);
                SetVolume(volume);
                _output.Play();
            }
            catch
            {
                try { if (_output != null) _output.Dispose(); } catch { }
                try { _device.Dispose(); } catch { }
                throw;
            }
        }

        /// <summary>Queues one beep; thread-safe (AddSamples locks).</summary>
        public void Play(Cue cue)
        {
            // Any cue other than Long plays the short sound.
            byte[] pcm = cue == Cue.Long ? _long : _short;
            // Beeps queue back to back rather than mixing, and anything past the two-second buffer
            // is dropped.
            try { _buffer.AddSamples(pcm, 0, pcm.Length); }
            catch (Exception ex) { SimHub.Logging.Current.Warn("SyvoNor beep failed on '" + DeviceName + "': " + ex.Message); }
        }

        public void SetVolume(double volume)
        {
            // Clamped to 0..1; e.g. 1.5 becomes 1.0.
            try { _output.Volume = (float)Math.Max(0.0, Math.Min(1.0, volume)); }
            catch (Exception ex) { SimHub.Logging.Current.Warn("SyvoNor: volume not applied: " + ex.Message); }
        }

        public void Dispose()
        {
            try { _output.Stop(); } catch { }
            _output.Dispose();
            _device.Dispose();
        }

        /// <summary>Reads the raw data of a wav file and returns it with the file's wave format.</summary>
        static byte[] LoadPcm(string path, out WaveFormat format)
        {
            using (var reader = new WaveFileReader(path))
            {
                format = reader.WaveFormat;
                byte[] pcm = new byte[reader.Length];
                int off = 0;
                // Read may return fewer bytes than asked, so keep reading until the array is full;
                // if the file ends early, the remaining bytes stay zero and play as silence.
                while (off < pcm.Length) { int n = reader.Read(pcm, off, pcm.Length - off); if (n <= 0) break; off += n; }
                return pcm;
            }
        }
    }
}
