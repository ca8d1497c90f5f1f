using System;

namespace SyvoNor.Plugin
{
    /// <summary>Submits one complete phrase to the voice render buffer.</summary>
    internal static class VoiceBufferSubmission
    {
        /// <summary>One integral phrase occupies a sole buffered payload or is rejected without altering
        /// a current payload. Capacity is measured in finished phrase PCM bytes.</summary>
        public static bool TrySubmit(
            byte[] pcm,
            int capacity,
            Action clear,
            Action<byte[]> append,
            out Exception error)
        {
            error = null;
            // Rejects without touching the buffer. Odd byte counts cannot be whole two-byte
            // samples, and an oversized phrase is refused whole rather than truncated.
            if (pcm == null || pcm.Length == 0 || (pcm.Length & 1) != 0 || pcm.Length > capacity)
            {
                return false;
            }
            try
            {
                // Clearing first makes this phrase the only buffered payload.
                clear();
                append(pcm);
                return true;
            }
            catch (Exception e)
            {
                error = e;
                // Clears again so no partial phrase remains. A throw here is swallowed so the
                // original error is reported.
                try { clear(); } catch { }
                return false;
            }
        }
    }
}
