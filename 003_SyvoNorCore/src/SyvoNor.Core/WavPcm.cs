/*
 * Pulls the sample rate, bit depth, channel count and raw sample bytes out of a RIFF/WAVE byte
 * array by walking its chunks from offset 12. A fmt chunk must come before the data chunk, and the
 * first data chunk ends the walk with its bytes returned as pcm. Any failure returns false with a
 * reason in error.
 */
using System;
using System.Text;

namespace SyvoNor.Core
{
    // PCM WAV reader for uncompressed clips. It tolerates extra chunks (LIST metadata) before the
    // data chunk.
    public static class WavPcm
    {
        public static bool TryRead(byte[] file, out int sampleRate, out int bits, out int channels,
                                   out byte[] pcm, out String error)
        {
            sampleRate = bits = channels = 0;
            pcm = null;
            error = "";
            // Needs at least the 12-byte RIFF header, with the "WAVE" form type at offset 8.
            if (file == null || file.Length < 12 || Tag(file, 0) != "RIFF" || Tag(file, 8) != "WAVE")
            {
                error = "not a WAV file";
                return false;
            }
            bool haveFmt = false;
            int pos = 12;
            while (pos + 8 <= file.Length)
            {
                String id = Tag(file, pos);
                // The chunk size is read as an unsigned 32-bit value into a long, so sizes above
                // int.MaxValue stay positive in the bounds checks.
                long size = BitConverter.ToUInt32(file, pos + 4);
                long body = pos + 8;
                if (id == "fmt ")
                {
                    if (size < 16 || body + 16 > file.Length)
                    {
                        error = "the WAV format chunk is cut short";
                        return false;
                    }
                    // Standard fmt layout: format tag at offset 0, channels at 2, sample rate at 4
                    // and bits per sample at 14. Tag 1 is uncompressed PCM.
                    ushort format = BitConverter.ToUInt16(file, (int)body);
                    channels = BitConverter.ToUInt16(file, (int)body + 2);
                    sampleRate = BitConverter.ToInt32(file, (int)body + 4);
                    bits = BitConverter.ToUInt16(file, (int)body + 14);
                    if (format != 1)
                    {
                        error = "the WAV file is not uncompressed PCM";
                        return false;
                    }
                    haveFmt = true;
                }
                else if (id == "data")
                {
                    if (!haveFmt)
                    {
                        error = "the WAV data comes before its format";
                        return false;
                    }
                    if (body + size > file.Length)
                    {
                        error = "the WAV data is cut short";
                        return false;
                    }
                    pcm = new byte[size];
                    Buffer.BlockCopy(file, (int)body, pcm, 0, (int)size);
                    return true;
                }
                // An odd-sized chunk is followed by one pad byte, so a size of 7 advances 8 + 7 +
                // 1 = 16 bytes. Clamping to int.MaxValue lets an oversized chunk end the loop
                // instead of wrapping.
                pos = (int)Math.Min(int.MaxValue, body + size + (size & 1));   // RIFF chunks are word aligned
            }
            error = "the WAV file has no data";
            return false;
        }

        private static String Tag(byte[] file, int pos)
        {
            return Encoding.ASCII.GetString(file, pos, 4);
        }
    }
}
