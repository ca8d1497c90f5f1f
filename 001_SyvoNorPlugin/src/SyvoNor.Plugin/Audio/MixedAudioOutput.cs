using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SyvoNor.Core;
using Cue = SyvoNor.Core.Cue;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SyvoNor.Plugin
{
    /// <summary>Mixing output for builds of the plugin that load NAudio.WasapiOut. It keeps the cue and the
    /// spoken voice on one WasapiOut, which is what lets the voice be audibly ducked against the beep; see
    /// <see cref="MixerSupport"/> and <see cref="SyvoNorPlugin.ApplyAudioSettings"/> for when the plugin uses this and what it falls back to.</summary>
    public sealed class MixedAudioOutput : IBeepPlayer, IDisposable, IVoiceLane
    {
        /// <summary>
        /// Must equal the rate of short.wav, long.wav and the rendered speech. LoadPcm rejects
        /// anything else rather than playing it at the wrong pitch.
        /// </summary>
        private const int SampleRate = 44100;
        /// <summary>Matches SimHub's own output, so the two streams land on the device together.</summary>
        private const int LatencyMs = 40;
        private static readonly WaveFormat Pcm16Mono = new WaveFormat(SampleRate, 16, 1);

        private readonly MMDevice _device;
        private readonly string _deviceName;
        private readonly byte[] _short;
        private readonly byte[] _long;
        private readonly BufferedWaveProvider _beepBuffer;
        private readonly BufferedWaveProvider _voiceBuffer;
        private readonly BeepProbe _probe;
        private readonly VolumeSampleProvider _beepGain;
        private readonly VolumeSampleProvider _voiceGain;
        private readonly WasapiOut _output;
        private bool _disposed;
        private readonly object _voiceGate = new object();

        public MixedAudioOutput(MMDevice device, string soundsDir, double beepVolume, double voiceVolume)
        {
            // The output owns the device from here. It is disposed both when construction fails
            // and in Dispose, so the caller must not dispose it.
            _device = device;
            try
            {
                _deviceName = device.FriendlyName;
                _short = LoadPcm(Path.Combine(soundsDir, "short.wav"));
                _long = LoadPcm(Path.Combine(soundsDir, "long.wav"));

                // The cue and the voice are decoded separately and summed, so the voice can be held back
                // while the cue plays and released after. One float run at the end rather than 16-bit
                // sample conversion on the way, because mixing in float is what keeps the two from
                // wrapping into each other near full scale.
                _beepBuffer = new BufferedWaveProvider(Pcm16Mono)
                {
                    BufferDuration = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true,
                    ReadFully = true,
                };
                // A whole phrase has to fit; up to 30 s of it buffered ahead of the playhead. The
                // FeedbackQueue drops a message that waits past its deadline, and TrySubmitVoice takes no
                // phrase while one is still buffered, so a backlog never plays minutes late.
                _voiceBuffer = new BufferedWaveProvider(Pcm16Mono)
                {
                    BufferDuration = TimeSpan.FromSeconds(30),
                    DiscardOnBufferOverflow = false,
                    ReadFully = true,
                };
                // The probe reads before the beep gain, so the onset threshold applies to the
                // unscaled cue and a low beep volume does not delay or hide the reading.
                _probe = new BeepProbe(new Pcm16BitToSampleProvider(_beepBuffer));
                _beepGain = new VolumeSampleProvider(_probe);
                _voiceGain = new VolumeSampleProvider(new Pcm16BitToSampleProvider(_voiceBuffer));

                // ReadFully keeps the device going through the silence between syllables and the long
                // gap between warnings, so the queue never runs dry and underruns mid-phrase.
                var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1)) { ReadFully = true };
                mixer.AddMixerInput(_beepGain);
                mixer.AddMixerInput(_voiceGain);
                // A NaN passed in leaves that gain at VolumeSampleProvider's default.
                SetVolume(beepVolume, voiceVolume);

                _output = new WasapiOut(device, AudioClientShareMode.Shared, true, LatencyMs);
                // The float mix is converted back to 16-bit only here, at the device boundary.
                _output.Init(new SampleToWaveProvider16(mixer));
                _output.Play();
            }
            catch
            {
                // SimHub's playback lane is the supported fallback, so whatever went wrong here should
                // cost only this output rather than taking the whole plugin offline.
                try { _output?.Dispose(); } catch { }
                try { _device.Dispose(); } catch { }
                throw;
            }
        }

        public string DeviceName
        {
            get { return _deviceName; }
        }

        /// <summary>Submitted from the render thread once the match has moved on. AddSamples copies the
        /// bytes and does not wait for playback, which is what keeps it safe to call there.</summary>
        public void Play(Cue cue)
        {
            // Every cue other than Long plays the short tone.
            byte[] pcm = cue == Cue.Long ? _long : _short;
            try
            {
                // The timestamp is taken before the samples are queued. Otherwise the audio thread
                // could read the new samples while the probe is still disarmed, and the onset
                // would be missed.
                _probe.MarkSubmitted();
                // The beep buffer discards on overflow, so beyond its 2 s a cue is cut rather than
                // raising an exception.
                _beepBuffer.AddSamples(pcm, 0, pcm.Length);
            }
            catch (Exception e)
            {
                SimHub.Logging.Current.Warn("SyvoNor beep failed on '" + _deviceName + "': " + e.Message);
            }
        }

        public void PlayVoice(byte[] pcm16Mono44k)
        {
            TrySubmitVoice(pcm16Mono44k);
        }

        public bool TrySubmitVoice(byte[] pcm16Mono44k)
        {
            // The busy check, the clear and the add must be one step relative to StopVoice, otherwise a
            // clear that lands between them throws away the phrase currently playing.
            lock (_voiceGate)
            {
                // A phrase is refused, not queued, while anything is still buffered. Once
                // _disposed is set under this lock, no later submission gets in.
                if (_disposed || _voiceBuffer.BufferedBytes > 0)
                {
                    return false;
                }
                Exception error;
                bool accepted = VoiceBufferSubmission.TrySubmit(
                    pcm16Mono44k,
                    _voiceBuffer.BufferLength,
                    _voiceBuffer.ClearBuffer,
                    (pcm) => _voiceBuffer.AddSamples(pcm, 0, pcm.Length),
                    out error);
                if (error != null)
                {
                    SimHub.Logging.Current.Warn("SyvoNor voice failed on '" + _deviceName + "': " + error.Message);
                }
                return accepted;
            }
        }

        public void StopVoice()
        {
            lock (_voiceGate)
            {
                try { _voiceBuffer.ClearBuffer(); }
                catch (Exception e)
                {
                    SimHub.Logging.Current.Warn("SyvoNor: voice stop failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// This is read without _voiceGate, so it is only a snapshot. An exception reads as idle.
        /// </summary>
        public bool VoiceBusy
        {
            get
            {
                try { return _voiceBuffer.BufferedBytes > 0; }
                catch { return false; }
            }
        }

        /// <summary>How long the last beep spent queued ahead of the cable. This one is observable on this
        /// output, so the controller can prove the two outputs did not differ (it reads NaN on SimHub's).</summary>
        public double LastBeepSubmitToMixMs
        {
            // NaN until the first cue has actually reached the mixer.
            get { return _probe.LastDelayMs; }
        }

        /// <summary>Applied to both gains. A NaN leaves that gain as it is; other values are clamped to
        /// 0..1.</summary>
        public void SetVolume(double beepVolume, double voiceVolume)
        {
            if (!double.IsNaN(beepVolume))
            {
                // Example: 1.5 becomes 1.0 and -0.2 becomes 0.0.
                _beepGain.Volume = (float)Math.Max(0.0, Math.Min(1.0, beepVolume));
            }
            if (!double.IsNaN(voiceVolume))
            {
                _voiceGain.Volume = (float)Math.Max(0.0, Math.Min(1.0, voiceVolume));
            }
        }

        public void Dispose()
        {
            // _disposed is set under the same lock TrySubmitVoice checks it in. The output is then
            // stopped outside the lock, so a submitter is never held while the device shuts down.
            lock (_voiceGate)
            {
                _disposed = true;
                try { _voiceBuffer.ClearBuffer(); } catch { }
            }
            try { _output.Stop(); } catch { }
            try { _output.Dispose(); } catch { }
            try { _device.Dispose(); } catch { }
        }

        private static byte[] LoadPcm(string path)
        {
            // Unlike the earcons, a wrong or missing cue file throws. The constructor then
            // releases the device and rethrows.
            using (var reader = new WaveFileReader(path))
            {
                WaveFormat f = reader.WaveFormat;
                if (f.Encoding != WaveFormatEncoding.Pcm || f.SampleRate != SampleRate || f.BitsPerSample != 16 || f.Channels != 1)
                {
                    throw new InvalidOperationException(
                        Path.GetFileName(path) + " must be 44.1 kHz 16-bit mono PCM for the mixer");
                }
                var pcm = new byte[reader.Length];
                int offset = 0;
                while (offset < pcm.Length)
                {
                    int n = reader.Read(pcm, offset, pcm.Length - offset);
                    if (n <= 0)
                    {
                        break;
                    }
                    offset += n;
                }
                return pcm;
            }
        }

        /// <summary>Sits between the beep buffer and the mixer, remembers when a cue was submitted, and
        /// notices the first sample the cable actually sees. Checking for a non zero sample means the
        /// reading appears only once a cue really starts, rather than on silence.</summary>
        private sealed class BeepProbe : ISampleProvider
        {
            /// <summary>
            /// About 0.0005 * 32768 ≈ 16 steps of 16-bit audio, above dither-level noise but below
            /// any real cue onset.
            /// </summary>
            private const float Threshold = 0.0005f;
            private readonly ISampleProvider _source;
            private long _submittedTicks;
            private double _lastDelayMs = double.NaN;

            public BeepProbe(ISampleProvider source) { _source = source; }

            public WaveFormat WaveFormat
            {
                get { return _source.WaveFormat; }
            }

            public double LastDelayMs
            {
                get { return Volatile.Read(ref _lastDelayMs); }
            }

            public void MarkSubmitted()
            {
                Interlocked.Exchange(ref _submittedTicks, Stopwatch.GetTimestamp());
            }

            public int Read(float[] buffer, int offset, int count)
            {
                int read = _source.Read(buffer, offset, count);
                long submitted = Interlocked.Read(ref _submittedTicks);
                // Zero means disarmed: there has been no cue yet, or the last one has already been
                // measured.
                if (submitted == 0)
                {
                    return read;
                }
                for (int i = 0; i < read; i++)
                {
                    float sample = buffer[offset + i];
                    if (sample > Threshold || sample < -Threshold)
                    {
                        // This is the time from submission to this mixer read, plus the sample's
                        // position in the block. Example: i = 441 adds 10 ms. Device latency after
                        // the mixer is not included.
                        double ms = (Stopwatch.GetTimestamp() - submitted) * 1000.0 / Stopwatch.Frequency
                                    + i * 1000.0 / SampleRate;
                        Volatile.Write(ref _lastDelayMs, ms);
                        // Disarm so a click between cues is not counted as an onset, and so the reading
                        // keeps the last real cue rather than being overwritten by noise.
                        Interlocked.CompareExchange(ref _submittedTicks, 0, submitted);
                        break;
                    }
                }
                return read;
            }
        }
    }
}
