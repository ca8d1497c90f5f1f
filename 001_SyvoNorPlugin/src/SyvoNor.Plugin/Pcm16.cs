using System;
using System.Text;

namespace SyvoNor.Plugin
{
    /// <summary>Minimal helpers for 16-bit PCM wav data.</summary>
    internal static class Pcm16
    {
        /// <summary>Scales every int16 sample of a PCM wav in place, locating the data chunk by RIFF tag. Payloads without a data chunk are left untouched.</summary>
        public static void ScaleWav(byte[] wav, double gain)
        {
            int off = 12;
            while (off + 8 <= wav.Length)
            {
                string tag = Encoding.ASCII.GetString(wav, off, 4);
                int size = BitConverter.ToInt32(wav, off + 4);
                if (size < 0) return;
                if (tag == "data") { ScaleRange(wav, off + 8, Math.Min(wav.Length, off + 8 + size), gain); return; }
                off += 8 + size + (size & 1);
            }
        }

        /// <summary>Scales the little-endian int16 words in buf[start,end) by gain, clamping to the int16 range.</summary>
        static void ScaleRange(byte[] buf, int start, int end, double gain)
        {
            for (int i = start; i + 1 < end; i += 2)
            {
                int s = (int)Math.Round(BitConverter.ToInt16(buf, i) * gain);
                if (s > 32767) s = 32767; if (s < -32768) s = -32768;
                buf[i] = (byte)(s & 0xFF);
                buf[i + 1] = (byte)((s >> 8) & 0xFF);
            }
        }
    }
}
