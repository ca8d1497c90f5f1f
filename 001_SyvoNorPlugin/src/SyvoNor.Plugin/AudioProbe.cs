/*
 * Runs a one-shot audio diagnostic on a background thread. It first checks that the NAudio mixer
 * type loads. It then renders a fixed phrase twice with System.Speech to time cold and warm
 * synthesis. Finally it mixes that speech with a generated tone and plays the result through
 * WASAPI on a resolved device. Each stage reports a line through the caller's callback as soon as
 * it finishes, and a failing stage is reported and skipped rather than ending the run. Playback is
 * attempted only when both the mixer check and speech rendering succeeded.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Diagnostic playback harness. It exercises the pieces the cue path uses — MixingSampleProvider,
    /// System.Speech rendering, and WasapiOut init/play — and reports what happened through a callback.
    ///
    /// Output is reported as it happens, not at the end: a class that reads a dependency's own types
    /// (NAudio.Wave.SampleProviders.MixingSampleProvider) will throw TypeLoadException on a mismatched
    /// assembly at class-load time, before the first statement runs. The load-sensitive steps are given
    /// their own NoInlining methods so a failure in one still leaves the earlier lines reported.
    /// </summary>
    internal static class AudioProbe
    {
        private const string Phrase = "Turn five, brake later, about ten metres";

        /// <summary>
        /// Returns immediately. Because the thread is a background thread, it does not keep the
        /// process alive, and report is invoked on that thread rather than the caller's.
        /// </summary>
        public static void RunAsync(string deviceName, Action<string> report)
        {
            var thread = new Thread(() => Run(deviceName, report))
            {
                IsBackground = true,
                Name = "SyvoNor.AudioProbe",
            };
            thread.Start();
        }

        private static void Run(string deviceName, Action<string> report)
        {
            report("audio check: start (device '" + (string.IsNullOrWhiteSpace(deviceName)
                ? "(System default)"
                : deviceName) + "')");

            // Set only after CheckMixer returns, so a load failure there leaves it false and
            // playback is skipped.
            var mixerAvailable = false;
            try
            {
                report(CheckMixer());
                mixerAvailable = true;
            }
            catch (Exception ex)
            {
                report("audio check: mixer unavailable: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Stays null if rendering throws, which also skips playback below.
            byte[] speechPcm = null;
            try
            {
                speechPcm = RenderSpeech(report);
            }
            catch (Exception ex)
            {
                report("audio check: speech unavailable: " + ex.GetType().Name + ": " + ex.Message);
            }

            if (mixerAvailable && speechPcm != null)
            {
                try
                {
                    report(PlayMixed(deviceName, speechPcm));
                }
                catch (Exception ex)
                {
                    report("audio check: mixed playback failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            report("audio check: done");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string CheckMixer()
        {
            // Constructing the mixer forces its type to load here, and the assembly name and
            // version then show which build was bound.
            var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 1));
            return "audio check: MixingSampleProvider available in " +
                typeof(MixingSampleProvider).Assembly.GetName().Name + " " +
                typeof(MixingSampleProvider).Assembly.GetName().Version +
                " (inputs " + mixer.MixerInputs.GetType().Name + ")";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] RenderSpeech(Action<string> report)
        {
            // The clock starts before the synthesizer is constructed, so createMs covers creation,
            // and coldMs subtracts it to isolate the first Speak.
            var clock = Stopwatch.StartNew();
            using (var synth = new SpeechSynthesizer())
            {
                var createMs = clock.ElapsedMilliseconds;
                var cold = Render(synth);
                var coldMs = clock.ElapsedMilliseconds - createMs;

                // The second render reuses the same synthesizer, so its timing shows the warm cost
                // separately from the first call.
                var warmClock = Stopwatch.StartNew();
                var warm = Render(synth);
                var warmMs = warmClock.ElapsedMilliseconds;

                var voice = synth.Voice != null
                    ? synth.Voice.Name + " (" + synth.Voice.Culture + ")"
                    : "unknown voice";
                // 44.1 kHz 16-bit mono is 88,200 bytes per second, or 88.2 bytes per millisecond.
                // For example, 176,400 bytes prints as 2000 ms.
                report("audio check: speech ok, voice " + voice
                    + ", create " + createMs.ToString(CultureInfo.InvariantCulture) + " ms"
                    + ", first synthesis " + coldMs.ToString(CultureInfo.InvariantCulture) + " ms"
                    + ", second " + warmMs.ToString(CultureInfo.InvariantCulture) + " ms"
                    + ", " + cold.Length.ToString(CultureInfo.InvariantCulture) +
                    " bytes of 44.1 kHz 16-bit mono (" +
                    (cold.Length / 88.2).ToString("0", CultureInfo.InvariantCulture) + " ms of audio)");
                // Prefers the warm render and falls back to the cold one only if the warm render
                // came back empty.
                return warm.Length > 0 ? warm : cold;
            }
        }

        private static byte[] Render(SpeechSynthesizer synth)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                // The format matches the 44100 Hz 16-bit mono BufferedWaveProvider that PlayMixed
                // feeds these bytes into.
                synth.SetOutputToAudioStream(stream, new SpeechAudioFormatInfo(
                    44100, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                synth.Speak(Phrase);
                // Detaches the synthesizer from the stream before the stream is read and disposed.
                synth.SetOutputToNull();
                return stream.ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string PlayMixed(string deviceName, byte[] speechPcm)
        {
            bool matched;
            using (var device = AudioDevices.Resolve(deviceName, out matched))
            {
                // ReadFully makes the mixer pad with silence instead of ending when its inputs
                // drain, so output continues until Stop.
                var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 1))
                {
                    ReadFully = true,
                };

                // One second of a 440 Hz sine at amplitude 0.2, one float per sample at 44100
                // samples per second.
                var tone = new float[44100];
                for (var i = 0; i < tone.Length; i++)
                {
                    tone[i] = (float)(0.2 * Math.Sin(2 * Math.PI * 440 * i / 44100.0));
                }

                var toneProvider = new BufferedWaveProvider(new WaveFormat(44100, 16, 1))
                {
                    BufferDuration = TimeSpan.FromSeconds(3),
                };
                // Converts to 16-bit little-endian PCM. For example, the 0.2 peak becomes the
                // short 6553, written low byte first.
                var pcm = new byte[tone.Length * 2];
                for (var i = 0; i < tone.Length; i++)
                {
                    var value = (short)(tone[i] * 32767f);
                    pcm[2 * i] = (byte)(value & 0xFF);
                    pcm[2 * i + 1] = (byte)((value >> 8) & 0xFF);
                }
                toneProvider.AddSamples(pcm, 0, pcm.Length);

                var speechProvider = new BufferedWaveProvider(new WaveFormat(44100, 16, 1))
                {
                    BufferDuration = TimeSpan.FromSeconds(10),
                };
                // Caps speech at 9 seconds (44100 × 2 × 9 = 793,800 bytes) so it fits within the
                // 10-second buffer.
                speechProvider.AddSamples(speechPcm, 0, Math.Min(speechPcm.Length, 44100 * 2 * 9));

                // Both inputs convert 16-bit PCM to 44100 Hz mono float, which matches the mixer's
                // format.
                mixer.AddMixerInput(toneProvider.ToSampleProvider());
                mixer.AddMixerInput(speechProvider.ToSampleProvider());

                // Shared mode with event-driven callbacks and 40 ms latency. Init and Play are
                // timed separately.
                using (var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 40))
                {
                    var clock = Stopwatch.StartNew();
                    output.Init(mixer);
                    var initMs = clock.ElapsedMilliseconds;
                    output.Play();
                    var playMs = clock.ElapsedMilliseconds - initMs;
                    // Four seconds covers the 1-second tone and the start of the speech. Any
                    // speech beyond that is cut off by Stop.
                    Thread.Sleep(4000);
                    output.Stop();
                    return "audio check: mixed a 1 s 440 Hz tone with the phrase on '" +
                        device.FriendlyName + "' (matched=" + matched + "), init " +
                        initMs.ToString(CultureInfo.InvariantCulture) + " ms, play call " +
                        playMs.ToString(CultureInfo.InvariantCulture) + " ms. " +
                        "You should have heard both at once.";
                }
            }
        }
    }
}
