using System;
using System.Globalization;
using System.IO;
using SyvoNor.Core;
using NAudio.Wave;

namespace SyvoNor.Plugin
{
    /// <summary>The three spoken-free feedback tones, decoded once at start-up.
    ///
    /// They are separate files on purpose rather than one mix: the target cue has to fire on its crossing
    /// and never again, and that is a question of playing three independent files when three independent
    /// crossings happen.
    ///
    /// A file that is missing, or is not the 44.1 kHz 16-bit mono this pipeline renders at, is loaded as
    /// nothing (Get returns null) and says so in the log once. The cue still fires, silently, so a bad file
    /// is visible in the log rather than as a plugin that stops refreshing.</summary>
    public sealed class EarconBank
    {
        // PCM is 44100 * 16 / 8 = 88200 bytes a second at the mixer's format.
        private const double BytesPerMs = 88.2;
        /// <summary>
        /// Slot 0 is never loaded. The constructor starts at 1 and Get returns null for index 0, so
        /// the array can be indexed directly by the Earcon value.
        /// </summary>
        private static readonly string[] FileNames = { "", "earcon_on_target.wav", "earcon_target_moved.wav",
                                                      "earcon_attention.wav" };

        private readonly byte[][] _pcm = new byte[FileNames.Length][];

        /// <summary>Loads from <paramref name="soundsDir"/>, the install's sounds directory.</summary>
        public EarconBank(string soundsDir, CoachLog log)
        {
            log = log ?? CoachLog.Null;
            for (int i = 1; i < FileNames.Length; i++)
            {
                // A null directory is treated as "", so the bare file name is looked up on its
                // own.
                _pcm[i] = TryLoad(Path.Combine(soundsDir ?? "", FileNames[i]), log);
            }
            log.Info(LoadedCount.ToString(CultureInfo.InvariantCulture) + " of 3 earcons loaded");
        }

        public int LoadedCount
        {
            get
            {
                int loaded = 0;
                for (int i = 1; i < _pcm.Length; i++)
                {
                    if (_pcm[i] != null)
                    {
                        loaded++;
                    }
                }
                return loaded;
            }
        }

        /// <summary>The earcon's PCM, or null if it did not load. Real-time safe: no IO, no allocation.</summary>
        public byte[] Get(Earcon earcon)
        {
            int index = (int)earcon;
            if (index <= 0 || index >= _pcm.Length)
            {
                return null;
            }
            return _pcm[index];
        }

        /// <summary>The length of the tone, in milliseconds. 0 for a missing file.</summary>
        public double DurationMs(Earcon earcon)
        {
            byte[] pcm = Get(earcon);
            // The result follows the byte count, so a file that read short reports a
            // correspondingly shorter tone.
            return pcm == null ? 0.0 : pcm.Length / BytesPerMs;
        }

        private static byte[] TryLoad(string path, CoachLog log)
        {
            if (!File.Exists(path))
            {
                log.Info("earcon " + Path.GetFileName(path) + " not found, it stays silent");
                return null;
            }
            try
            {
                using (var reader = new WaveFileReader(path))
                {
                    WaveFormat f = reader.WaveFormat;
                    // The format must match SpeechRenderer.SampleRate, because the bytes are
                    // handed on as they are, with no resampling or channel conversion.
                    if (f.Encoding != WaveFormatEncoding.Pcm || f.SampleRate != SpeechRenderer.SampleRate ||
                        f.BitsPerSample != 16 || f.Channels != 1)
                    {
                        log.Warn("earcon " + Path.GetFileName(path) +
                                 " is not 44.1 kHz 16-bit mono, it stays silent");
                        return null;
                    }
                    // Read may return less than asked, so the loop keeps reading. If the data ends
                    // early, the rest of the array stays zero, which plays as silence.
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
            catch (Exception e)
            {
                // Any read error becomes a null slot, so the constructor never throws because of a
                // bad file.
                log.Warn("earcon " + Path.GetFileName(path) + " could not be read (" + e.Message +
                         "), it stays silent");
                return null;
            }
        }
    }
}
