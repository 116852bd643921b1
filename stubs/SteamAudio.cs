// Stand-in for Steam Audio's IPL binding, which no registry here serves. Steam Audio's HRTF
// renderer is not rebuilt: buffers are real memory (one block of floats, channel after channel),
// and BinauralEffectApply pans the mono input by the direction's x with equal-power gains, blended
// with the unpanned input by SpatialBlend.
using System.Runtime.InteropServices;

namespace SteamAudio;

public static unsafe class IPL
{
    private static long lastHandle;

    private static nint NewHandle() => (nint)Interlocked.Increment(ref lastHandle);

    public readonly record struct Context(nint Handle);
    public readonly record struct Hrtf(nint Handle);
    /// <summary>
    /// An effect renders frames of the size it was made for only.
    /// </summary>
    public readonly record struct BinauralEffect(nint Handle, int FrameSize);

    public enum LogLevel { Info, Warning, Error, Debug }
    public enum HrtfType { Default }
    public enum HrtfNormType { Rms }
    public enum HrtfInterpolation { Nearest }

    public delegate void LogCallback(LogLevel level, string message);

    public struct ContextSettings
    {
        public uint Version;
        public LogCallback LogCallback;
    }

    public struct AudioSettings
    {
        public int SamplingRate;
        public int FrameSize;
    }

    public struct HrtfSettings
    {
        public HrtfType Type;
        public float Volume;
        public HrtfNormType NormType;
    }

    public struct BinauralEffectSettings
    {
        public Hrtf Hrtf;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float X = x, Y = y, Z = z;
    }

    public struct BinauralEffectParams
    {
        public Vector3 Direction;
        public HrtfInterpolation Interpolation;
        public float SpatialBlend;
        public Hrtf Hrtf;
    }

    public struct AudioBuffer
    {
        public int NumChannels;
        public int NumSamples;
        public nint Data;

        internal readonly Span<float> Channel(int channel) => new((float*)Data + channel * NumSamples, NumSamples);
    }

    public static void ContextCreate(ref ContextSettings settings, ref Context context)
    {
        context = new(NewHandle());
        settings.LogCallback?.Invoke(LogLevel.Info, $"Context created (stand-in, version {settings.Version})");
    }

    public static void HrtfCreate(Context context, ref AudioSettings audioSettings, ref HrtfSettings settings, ref Hrtf hrtf)
        => hrtf = new(NewHandle());

    public static void HrtfRelease(ref Hrtf hrtf) => hrtf = default;

    public static void BinauralEffectCreate(Context context, ref AudioSettings audioSettings, ref BinauralEffectSettings settings, ref BinauralEffect effect)
        => effect = new(NewHandle(), audioSettings.FrameSize);

    public static void BinauralEffectRelease(ref BinauralEffect effect) => effect = default;

    public static void AudioBufferAllocate(Context context, int numChannels, int numSamples, ref AudioBuffer buffer)
    {
        buffer.NumChannels = numChannels;
        buffer.NumSamples = numSamples;
        buffer.Data = (nint)NativeMemory.AllocZeroed((nuint)(numChannels * numSamples), sizeof(float));
    }

    public static void AudioBufferFree(Context context, ref AudioBuffer buffer)
    {
        NativeMemory.Free((void*)buffer.Data);
        buffer = default;
    }

    /// <summary>
    /// Splits interleaved samples into the buffer's channels.
    /// </summary>
    public static void AudioBufferDeinterleave(Context context, float[] source, ref AudioBuffer destination)
    {
        for (int c = 0; c < destination.NumChannels; c++)
        {
            var channel = destination.Channel(c);
            for (int i = 0; i < destination.NumSamples; i++)
                channel[i] = source[i * destination.NumChannels + c];
        }
    }

    /// <summary>
    /// Weaves the buffer's channels into interleaved samples.
    /// </summary>
    public static void AudioBufferInterleave(Context context, ref AudioBuffer source, float[] destination)
    {
        for (int c = 0; c < source.NumChannels; c++)
        {
            var channel = source.Channel(c);
            for (int i = 0; i < source.NumSamples; i++)
                destination[i * source.NumChannels + c] = channel[i];
        }
    }

    /// <summary>
    /// Averages the input's channels into the mono output.
    /// </summary>
    public static void AudioBufferDownmix(Context context, ref AudioBuffer input, ref AudioBuffer output)
    {
        var mono = output.Channel(0);
        mono.Clear();
        for (int c = 0; c < input.NumChannels; c++)
        {
            var channel = input.Channel(c);
            for (int i = 0; i < input.NumSamples; i++)
                mono[i] += channel[i] / input.NumChannels;
        }
    }

    /// <summary>
    /// Pans the mono input into the stereo output by the direction's x: -1 left, 1 right. A frame of
    /// another size than the effect's comes out silent.
    /// </summary>
    public static void BinauralEffectApply(BinauralEffect effect, ref BinauralEffectParams parameters, ref AudioBuffer input, ref AudioBuffer output)
    {
        float angle = (Math.Clamp(parameters.Direction.X, -1f, 1f) + 1f) * MathF.PI / 4f;
        float blend = parameters.SpatialBlend;
        float level = input.NumSamples == effect.FrameSize ? 1f : 0f;
        float left = level * (1f - blend + blend * MathF.Cos(angle));
        float right = level * (1f - blend + blend * MathF.Sin(angle));

        var mono = input.Channel(0);
        var outLeft = output.Channel(0);
        var outRight = output.Channel(1);
        for (int i = 0; i < input.NumSamples; i++)
        {
            outLeft[i] = mono[i] * left;
            outRight[i] = mono[i] * right;
        }
    }
}
