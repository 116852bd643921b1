using Elements.Core;

namespace Awwdio;

public static class BufferSanitizer
{
    /// <summary>
    /// Cleans up degenerate results from the audio mixing process. Values are clamped, and if NaN values are found, we clear the entire buffer.
    /// </summary>
    /// <param name="buffer">The buffer to sanitize</param>
    public static void SanitizeBuffer(float[] buffer)
    {
        bool isDegenerate = false;
        // Every sample is clamped to -4096..4096; a NaN anywhere silences the whole buffer.
        for (int i = 0; i < buffer.Length; i++)
        {
            isDegenerate |= float.IsNaN(buffer[i]);
            buffer[i] = MathX.Clamp(buffer[i], -4096, 4096);
        }

        if (isDegenerate)
            Array.Clear(buffer, 0, buffer.Length);
    }
}
