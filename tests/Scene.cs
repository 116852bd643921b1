using Awwdio;
using Elements.Assets;
using Elements.Core;

namespace Tests;

/// <summary>
/// A cosine tone whose phase follows the simulator's clock, so equal tones sum in phase. Frequency 0
/// gives a constant.
/// </summary>
class Tone(double frequency, float amplitude) : IAudioDataSource
{
    public bool IsActive { get; set; } = true;
    public int ChannelCount => 1;

    public float At(double time) => (float)(amplitude * Math.Cos(2 * Math.PI * frequency * time));

    public void Read<S>(Span<S> buffer, AudioSimulator system) where S : unmanaged, IAudioSample<S>
    {
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = S.FromMono(At(system.DSP_Time + (double)i / system.SampleRate));
    }
}

/// <summary>
/// A device that keeps a copy of every frame it gets.
/// </summary>
class Capture : IAudioDeviceOutput
{
    public List<(float[] buffer, double time)> Frames { get; } = [];

    public void AudioFrameRendered(float[] buffer, double dspTime) => Frames.Add((buffer.ToArray(), dspTime));
}

/// <summary>
/// A filter that multiplies by a gain, and counts the disposals of its contexts.
/// </summary>
class Gain(float gain) : IAudioDSP_Filter
{
    public float Value = gain;
    public int Disposed;
    public bool Enabled => true;

    public IAudioDSP_FilterContext CreateContext() => new Context(this);

    public void UpdateEnabled(ChangesBatch batch, bool enabled) => throw new NotSupportedException();

    class Context(Gain filter) : IAudioDSP_FilterContext
    {
        public void Process(AudioBuffer buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
                buffer.Data[i] *= filter.Value;
        }

        public void Dispose() => filter.Disposed++;
    }
}

/// <summary>
/// A simulator at 48 kHz with 1024-sample frames, one space and one listener bound to a captured device.
/// </summary>
class Scene
{
    public AudioSimulator Simulator { get; } = new(48000, 1024);
    public AudioSpace Space { get; }
    public Listener Listener { get; }
    public AudioDeviceOutput DeviceOutput { get; }
    public Capture Device { get; } = new();

    public Scene()
    {
        Space = Simulator.AddSpace();
        Listener = Space.AddListener();
        DeviceOutput = new(Simulator) { Device = Device };
        Listener.BindToDevice(DeviceOutput);
    }

    public AudioOutput AddOutput(IAudioDataSource source, float3 position = default)
    {
        var output = Space.AddOutput();
        output.Source = source;
        Change(batch => output.UpdateTransform(batch, new RigidTransform(position, floatQ.Identity)));
        return output;
    }

    public void Change(Action<ChangesBatch> change)
    {
        var batch = Space.BeginChangesBatch();
        change(batch);
        Space.FinishChangesBatch(batch);
    }

    /// <summary>
    /// Renders frames one by one and returns the device's last frame.
    /// </summary>
    public float[] Render(int frames = 1)
    {
        using var finished = new SemaphoreSlim(0);
        Action<AudioSimulator> onFinished = _ => finished.Release();
        Simulator.RenderFinished += onFinished;
        for (int i = 0; i < frames; i++)
        {
            Simulator.RenderAudio();
            Assert.True(finished.Wait(10000), "the frame did not finish");
        }
        Simulator.RenderFinished -= onFinished;
        return Device.Frames.Count > 0 ? Device.Frames[^1].buffer : null;
    }

    public static float Rms(IReadOnlyList<float> interleaved, int channel)
    {
        double sum = 0;
        for (int i = channel; i < interleaved.Count; i += 2)
            sum += interleaved[i] * interleaved[i];
        return (float)Math.Sqrt(sum / (interleaved.Count / 2));
    }

    /// <summary>
    /// The frequency of the left channel from its upward zero crossings.
    /// </summary>
    public static double Frequency(IReadOnlyList<float> interleaved, int sampleRate)
    {
        int crossings = 0;
        for (int i = 2; i < interleaved.Count; i += 2)
            if (interleaved[i - 2] < 0 && interleaved[i] >= 0)
                crossings++;
        return crossings * sampleRate / (interleaved.Count / 2.0);
    }

    /// <summary>
    /// Checks that both channels hold the tone times the gain, from the given time on.
    /// </summary>
    public static void AssertTone(float[] frame, Tone tone, double time, float gain = 1f)
    {
        for (int i = 0; i < frame.Length; i++)
            Assert.Equal(gain * tone.At(time + i / 2 / 48000.0), frame[i], 4);
    }
}
