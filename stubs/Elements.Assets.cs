// Stub of the Elements.Assets library, which no registry here serves: the sample types, clip and
// buffer processors that Awwdio calls, written from its callers. BufferPitcher hands the pitch
// shifting on to NWaves; BufferReverber is a plain stand-in for the Zita reverb (a decaying
// feedback delay), not Zita-rev1 itself.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Elements.Core;
using NWaves.Effects;
using SharpPipe;

namespace Elements.Assets;

/// <summary>
/// A sample of one or more interleaved float channels.
/// </summary>
public interface IAudioSample<S> where S : unmanaged, IAudioSample<S>
{
    /// <summary>
    /// The same value on every channel.
    /// </summary>
    static abstract S FromMono(float value);
}

[StructLayout(LayoutKind.Sequential)]
public struct StereoSample(float left, float right) : IAudioSample<StereoSample>
{
    public float left = left;
    public float right = right;

    public static StereoSample FromMono(float value) => new(value, value);

    public readonly StereoSample LerpTo(StereoSample other, float t)
        => new(MathX.LerpUnclamped(left, other.left, t), MathX.LerpUnclamped(right, other.right, t));
}

public static class SampleHelper
{
    /// <summary>
    /// The interleaved array seen as stereo samples, over the same memory.
    /// </summary>
    public static Span<StereoSample> AsStereoBuffer(this float[] buffer) => MemoryMarshal.Cast<float, StereoSample>(buffer.AsSpan());

    internal static Span<float> AsFloats<S>(Span<S> buffer) where S : unmanaged => MemoryMarshal.Cast<S, float>(buffer);

    internal static int ChannelCount<S>() where S : unmanaged => Unsafe.SizeOf<S>() / sizeof(float);
}

public enum ChannelConfiguration
{
    Mono = 1,
    Stereo = 2,
}

/// <summary>
/// An audio clip in memory, interleaved.
/// </summary>
public class AudioX(ChannelConfiguration channels, int sampleRate)
{
    private readonly List<float> samples = [];

    public ChannelConfiguration Channels { get; } = channels;
    public int SampleRate { get; } = sampleRate;

    public IReadOnlyList<float> Samples => samples;

    public double Duration => (double)samples.Count / (int)Channels / SampleRate;

    public void WriteSamples(Span<float> data) => samples.AddRange(data);
}

/// <summary>
/// Keeps a buffer's peak within ±1: the gain drops at once to what the peak needs and recovers
/// toward 1 over the following buffers.
/// </summary>
public class AutoDucker<S> where S : unmanaged
{
    private float gain = 1f;

    public void AutoDuck(Span<S> buffer)
    {
        var samples = SampleHelper.AsFloats(buffer);
        float peak = 0f;
        foreach (var sample in samples)
            peak = MathX.Max(peak, MathX.Abs(sample));

        gain = MathX.Min(1f, gain + (1f - gain) * 0.25f + 0.001f);
        if (peak * gain > 1f)
            gain = 1f / peak;

        if (gain < 1f)
            foreach (ref var sample in samples)
                sample *= gain;
    }
}

/// <summary>
/// Shifts the pitch by <see cref="RelativeSpeed"/> keeping length and level, through NWaves' phase
/// vocoder, one per channel.
/// </summary>
public class BufferPitcher<S>(int sampleRate) where S : unmanaged
{
    // NWaves' vocoder with FFT 1024 and hop 256 gives about 4.19 times its input's level.
    private const float VocoderGain = 1f / 4.19f;

    private readonly PitchShiftVocoderEffect[] channels = Enumerable.Range(0, SampleHelper.ChannelCount<S>())
        .Select(_ => new PitchShiftVocoderEffect(sampleRate, 1.0, 1024, 256)).ToArray();

    public float WindowSize { get; set; }
    public float CrossfadeSamples { get; set; }
    public float RelativeSpeed { get; set; } = 1f;

    public void ApplyShift(Span<S> buffer)
    {
        var samples = SampleHelper.AsFloats(buffer);
        foreach (var channel in channels)
            channel.Shift = RelativeSpeed;

        for (int i = 0; i < samples.Length; i++)
            samples[i] = channels[i % channels.Length].Process(samples[i]) * VocoderGain;
    }
}

/// <summary>
/// Stand-in for the Zita reverb: a feedback delay per channel whose tail falls 60 dB in
/// <see cref="RT60Mid"/> seconds, mixed against the dry signal by <see cref="Mix"/>.
/// </summary>
public class BufferReverber<S> : IZitaFilter, IDisposable where S : unmanaged
{
    private readonly int channelCount = SampleHelper.ChannelCount<S>();
    private readonly float delaySeconds = 0.05f;
    private float[] delay;
    private int position;

    public float Mix { get; set; }
    public float RT60Mid { get; set; }

    public BufferReverber(int sampleRate)
    {
        delay = new float[(int)(sampleRate * delaySeconds) * channelCount];
    }

    public void ApplyReverb(Span<S> buffer)
    {
        var samples = SampleHelper.AsFloats(buffer);
        float feedback = RT60Mid > 0f ? MathF.Pow(10f, -3f * delaySeconds / RT60Mid) : 0f;

        for (int i = 0; i < samples.Length; i++)
        {
            float wet = delay[position];
            delay[position] = samples[i] + wet * feedback;
            position = (position + 1) % delay.Length;
            samples[i] = MathX.LerpUnclamped(samples[i], wet, Mix);
        }
    }

    public void Dispose() => delay = null;
}
