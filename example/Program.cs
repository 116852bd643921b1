// The caller's part: a simulator, a tone source and a device that writes a WAV file, rendered
// offline for 2 s while the tone passes the listener.
using Awwdio;
using Elements.Assets;
using Elements.Core;

var path = args.Length > 0 ? args[0] : "awwdio.wav";
var simulator = new AudioSimulator(48000, 1024);
using var wav = new WavFileDevice(path, simulator.SampleRate);
var deviceOutput = new AudioDeviceOutput(simulator) { Device = wav };
AudioOutput output = null;
var position = new float3(-20f, 0f, 2f);

var clip = await simulator.RenderAudioClip(2f,
    onSetup: (listener, batch) =>
    {
        listener.BindToDevice(deviceOutput);
        output = listener.Space.AddOutput();
        output.Source = new SineSource(440f, 0.5f);
        output.Spatialize = true;
        output.UpdateTransform(batch, new RigidTransform(position, floatQ.Identity));
    },
    onUpdate: (listener, batch) =>
    {
        // Passes the listener from left to right at 20 m/s.
        position += new float3(20f * (float)simulator.DeltaTime, 0f, 0f);
        output.UpdateTransform(batch, new RigidTransform(position, floatQ.Identity));
    });

Console.WriteLine($"clip: {clip.Duration:F3} s, peak {clip.Samples.Max(MathF.Abs):F3}");
Console.WriteLine($"device got {wav.Frames} frames, written to {path}");

/// <summary>
/// A sine tone, the same on every channel.
/// </summary>
class SineSource(float frequency, float amplitude) : IAudioDataSource
{
    private long position;

    public bool IsActive => true;
    public int ChannelCount => 1;

    public void Read<S>(Span<S> buffer, AudioSimulator system) where S : unmanaged, IAudioSample<S>
    {
        for (int i = 0; i < buffer.Length; i++, position++)
            buffer[i] = S.FromMono(amplitude * MathF.Sin(2f * MathF.PI * frequency * position / system.SampleRate));
    }
}

/// <summary>
/// A device that writes every frame it receives to a 16-bit stereo WAV file.
/// </summary>
class WavFileDevice : IAudioDeviceOutput, IDisposable
{
    private readonly BinaryWriter writer;
    private int dataBytes;

    public int Frames { get; private set; }

    public WavFileDevice(string path, int sampleRate)
    {
        writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(0);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 4);
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(0);
    }

    public void AudioFrameRendered(float[] buffer, double dspTime)
    {
        foreach (var sample in buffer)
            writer.Write((short)(Math.Clamp(sample, -1f, 1f) * short.MaxValue));
        dataBytes += buffer.Length * 2;
        Frames++;
    }

    public void Dispose()
    {
        writer.Seek(4, SeekOrigin.Begin);
        writer.Write(36 + dataBytes);
        writer.Seek(40, SeekOrigin.Begin);
        writer.Write(dataBytes);
        writer.Dispose();
    }
}
