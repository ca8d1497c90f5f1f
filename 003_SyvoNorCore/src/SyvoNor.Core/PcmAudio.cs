/*
 * Handles 16-bit little-endian mono PCM held as raw byte arrays. RateOfFormat reads a sample rate
 * out of a format string, Resample converts samples between rates by linear interpolation, and
 * ToWav wraps them in a 44-byte RIFF/WAVE header. The private Sample helper decodes one signed
 * sample for Resample. The methods share no state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>16-bit mono PCM clips: the provider's output format, rate conversion and WAV files (WavPcm reads them back).</summary>
    public static class PcmAudio
    {
        /// <summary>The sample rate of a raw PCM output format such as "pcm_24000"; 0 for anything else.</summary>
        public static int RateOfFormat(string format)
        {
            if (format == null || !format.StartsWith("pcm_", StringComparison.Ordinal)) return 0;
            int rate;
            // NumberStyles.None rejects signs, spaces and separators, so "pcm_24000" gives 24000,
            // while "pcm_-1", "pcm_" or a zero rate give 0.
            return int.TryParse(format.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out rate) && rate > 0 ? rate : 0;
        }

        /// <summary>Converts 16-bit little-endian mono samples between rates by linear interpolation.</summary>
        public static byte[] Resample(byte[] pcm, int fromRate, int toRate)
        {
            // A matching rate or fewer than two bytes returns the input array itself; an odd
            // trailing byte is otherwise dropped by the halving below.
            if (fromRate == toRate || pcm.Length < 2) return pcm;
            int count = pcm.Length / 2;
            // The sample count is scaled in double, so count times toRate cannot overflow, and at
            // least one sample is kept: 1000 samples from 24000 to 16000 give round(666.67) = 667.
            int outCount = (int)Math.Max(1L, (long)Math.Round((double)count * toRate / fromRate));
            byte[] result = new byte[outCount * 2];
            // Source samples advanced per output sample: from 24000 to 16000 this is 1.5, so
            // output 3 reads position 4.5, halfway between source samples 4 and 5.
            double step = (double)fromRate / toRate;
            for (int i = 0; i < outCount; i++)
            {
                double pos = i * step;
                // Clamping to the last sample makes positions at or past the end repeat it instead
                // of reading outside the array.
                int a = Math.Min((int)pos, count - 1);
                int b = Math.Min(a + 1, count - 1);
                double s = Sample(pcm, a) + (Sample(pcm, b) - Sample(pcm, a)) * (pos - a);
                short v = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(s)));
                // Written low byte first, matching the little-endian input.
                result[2 * i] = (byte)v;
                result[2 * i + 1] = (byte)(v >> 8);
            }
            return result;
        }

        /// <summary>A complete RIFF/WAVE file around 16-bit mono samples.</summary>
        public static byte[] ToWav(byte[] pcm, int rate)
        {
            using (MemoryStream m = new MemoryStream(44 + pcm.Length))
            using (BinaryWriter w = new BinaryWriter(m, Encoding.ASCII))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: the 36 remaining header bytes
                // plus the data. BinaryWriter writes integers little-endian, as WAV requires.
                w.Write(36 + pcm.Length);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                // Byte rate is two bytes per mono 16-bit sample; block align 2 and 16 bits per
                // sample follow.
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(pcm.Length);
                w.Write(pcm);
                w.Flush();
                // Flushing first pushes any bytes the writer still holds into the stream before it
                // is copied out.
                return m.ToArray();
            }
        }

        /// <summary>
        /// The cast to short makes values above 0x7FFF negative: bytes 0xFF, 0xFF give -1.
        /// </summary>
        private static int Sample(byte[] pcm, int index) { return (short)(pcm[2 * index] | (pcm[2 * index + 1] << 8)); }
    }
}
