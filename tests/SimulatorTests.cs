/*
 * Tests the simulator from the device inward: frame timing and volume ramps, clip rendering,
 * Doppler and pitch, attenuation for each listener, rolloff curves, the sanitizer, the buffer pool
 * and mixer preparation. Tone's phase follows DSP_Time, so the expected samples come from tone.At
 * at the start time of each frame.
 */
using Awwdio;
using Elements.Core;

namespace Tests;

public class SimulatorTests
{
    [Fact]
    public void DeviceGetsEachFrameMixedRampedAndStopsWhenUnbound()
    {
        var scene = new Scene();
        var tone = new Tone(440, 0.25f);
        scene.AddOutput(tone);

        var frame = scene.Render();
        Assert.Equal(scene.Simulator.BufferSize, frame.Length);
        Assert.Equal(0, scene.Device.Frames[0].time);
        Scene.AssertTone(frame, tone, 0);

        scene.AddOutput(new Tone(440, 0.25f));
        frame = scene.Render();
        // The second frame starts one DeltaTime later, and the second tone, equal to the first,
        // adds in phase and doubles the level.
        Assert.Equal(scene.Simulator.DeltaTime, scene.Device.Frames[1].time, 9);
        Scene.AssertTone(frame, tone, scene.Simulator.DeltaTime, 2f);

        scene.DeviceOutput.Volume = 0.5f;
        frame = scene.Render();
        var time = scene.Simulator.DeltaTime * 2;
        // Volume 0.5 is expected to ramp across the frame with a factor of 1 − 0.5·i/length. For
        // example, the factor is 0.75 at interleaved index 1024 of 2048.
        for (int i = 0; i < frame.Length; i++)
            Assert.Equal(2f * tone.At(time + i / 2 / 48000.0) * (1f - 0.5f * i / frame.Length), frame[i], 4);

        scene.Listener.BindToDevice(null);
        scene.Render();
        // After unbinding, rendering still runs, but the device gets no fourth frame.
        Assert.Equal(3, scene.Device.Frames.Count);
    }

    [Fact]
    public async Task RenderAudioClipRendersTheSceneUntilLongEnough()
    {
        var simulator = new AudioSimulator(48000, 1024);
        var tone = new Tone(440, 0.25f);
        int updates = 0;

        var clip = await simulator.RenderAudioClip(0.1f,
            (listener, batch) => listener.Space.AddOutput().Source = tone,
            (listener, batch) => updates++);

        Assert.True(clip.Duration >= 0.1);
        // Four frames of 1024 make 4096 samples, which is less than the 4800 that 0.1 s needs, so
        // five frames are rendered and the update callback runs once for each.
        Assert.Equal(5, updates);
        Assert.Equal(5 * simulator.BufferSize, clip.Samples.Count);
        Scene.AssertTone(clip.Samples.ToArray(), tone, 0);
    }

    [Fact]
    public async Task DopplerAndPitchShiftTheTone()
    {
        async Task<double> Frequency(float speed, float pitch)
        {
            var simulator = new AudioSimulator(48000, 1024);
            AudioOutput output = null;
            var position = new float3(0, 0, 100);
            var clip = await simulator.RenderAudioClip(0.6f,
                (listener, batch) =>
                {
                    output = listener.Space.AddOutput();
                    output.Source = new Tone(440, 0.25f);
                    output.Pitch = pitch;
                },
                (listener, batch) =>
                {
                    position -= new float3(0, 0, speed * (float)simulator.DeltaTime);
                    output.UpdateTransform(batch, new RigidTransform(position, floatQ.Identity));
                });
            // The second half of the clip lasts about 0.3 s, so each upward zero crossing is worth
            // about 3 Hz.
            return Scene.Frequency(clip.Samples.Skip(clip.Samples.Count / 2).ToList(), 48000);
        }

        Assert.InRange(await Frequency(0, 1), 437, 443);
        // Approaching at a twentieth of the speed of sound raises the pitch by 5 %.
        Assert.InRange(await Frequency(17.15f, 1), 455, 470);
        // 440 × 0.8 = 352 Hz.
        Assert.InRange(await Frequency(0, 0.8f), 345, 360);
    }

    class DistanceShape(AudioOutput output) : IAudioShape
    {
        public AudioOutput Output => output;
        public BoundingBox Bounds => BoundingBox.Infinite();

        public float ComputeAttenuation(RigidTransform listenerTransform) => AudioRolloffCurve.Linear.ComputeAttenuation(
            MathX.Distance(listenerTransform.position, Output.Transform.position), 1, 10);
    }

    [Fact]
    public void VolumeAndShapeSetHowLoudEachListenerHears()
    {
        var scene = new Scene();
        var near = scene.Listener;
        var far = scene.Space.AddListener();
        var output = scene.AddOutput(new Tone(0, 1f));
        output.Volume = 0.5f;
        output.Shape = new DistanceShape(output);
        scene.Change(batch =>
        {
            near.UpdateTransform(batch, new RigidTransform(new float3(5.5f, 0, 0), floatQ.Identity));
            far.UpdateTransform(batch, new RigidTransform(new float3(0, 0, 20), floatQ.Identity));
        });

        scene.Render();

        // Near is 5.5 from the source, which gives an attenuation of 0.5; times Volume 0.5 that is
        // 0.25. Far is 20 away, beyond the maximum of 10, and hears silence.
        Assert.All(near.CurrentBuffer.ToArray(), sample => Assert.Equal(0.25f, sample, 4));
        Assert.All(far.CurrentBuffer.ToArray(), sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void RolloffCurves()
    {
        // (10 − 5.5) / (10 − 1) = 0.5. Below the minimum the value holds at 1, and beyond the
        // maximum it is 0.
        Assert.Equal(0.5f, AudioRolloffCurve.Linear.ComputeAttenuation(5.5f, 1, 10), 5);
        Assert.Equal(1f, AudioRolloffCurve.Linear.ComputeAttenuation(0.5f, 1, 10));
        Assert.Equal(0f, AudioRolloffCurve.Linear.ComputeAttenuation(12, 1, 10));

        // 1 / 4 = 0.25. The clamped curve stops at the maximum of 2, which gives 1 / 2.
        Assert.Equal(0.25f, AudioRolloffCurve.LogarithmicInfinite.ComputeAttenuation(4, 1, 2), 5);
        Assert.Equal(1f, AudioRolloffCurve.LogarithmicInfinite.ComputeAttenuation(0.5f, 1, 2));
        Assert.Equal(0.5f, AudioRolloffCurve.LogarithmicClamped.ComputeAttenuation(4, 1, 2), 5);

        // The lower of the logarithmic and linear curves, reaching 0 at the maximum distance.
        Assert.Equal(0.25f, AudioRolloffCurve.LogarithmicFadeOff.ComputeAttenuation(4, 1, 100), 5);
        // At 2 the logarithmic 1/2 is above the linear (2.5 − 2)/(2.5 − 1) = 1/3, so the result is
        // 1/3.
        Assert.Equal(1f / 3, AudioRolloffCurve.LogarithmicFadeOff.ComputeAttenuation(2, 1, 2.5f), 5);
        Assert.Equal(0f, AudioRolloffCurve.LogarithmicFadeOff.ComputeAttenuation(3, 1, 2.5f));

        Assert.True(AudioRolloffCurve.LogarithmicClamped.HasInfiniteRange());
        Assert.False(AudioRolloffCurve.LogarithmicFadeOff.HasInfiniteRange());
        Assert.Throws<ArgumentException>(() => ((AudioRolloffCurve)17).HasInfiniteRange());
    }

    [Fact]
    public void SanitizerClampsAndSilencesNaN()
    {
        float[] buffer = [5000, -5000, 0.5f];
        BufferSanitizer.SanitizeBuffer(buffer);
        // Samples are clamped to ±4096, and a single NaN zeroes the whole buffer.
        Assert.Equal([4096, -4096, 0.5f], buffer);

        buffer = [0.5f, float.NaN, 0.25f];
        BufferSanitizer.SanitizeBuffer(buffer);
        Assert.Equal([0f, 0f, 0f], buffer);
    }

    [Fact]
    public void PoolKeepsOnlyBuffersOfTheCurrentSize()
    {
        var simulator = new AudioSimulator(48000, 256);
        var pool = simulator.BufferPool;
        var buffer = pool.BorrowBuffer();
        pool.ReturnBuffer(buffer);
        Assert.Same(buffer, pool.BorrowBuffer());

        pool.ReturnBuffer(buffer);
        simulator.FrameSize = 128;
        // At frame size 128 a buffer holds 256 samples, and the 512-sample buffer returned earlier
        // is not kept.
        Assert.Equal(256, pool.BorrowBuffer().Length);

        pool.ReturnBuffer(buffer);
        Assert.NotSame(buffer, pool.BorrowBuffer());
    }

    [Fact]
    public void PreparingAMixerThatStillHasTracksThrows()
    {
        var mixer = new AudioDeviceOutput(new AudioSimulator(48000, 256));
        mixer.PrepareMixing(2);
        // Preparing again while the two tracks are still pending throws.
        Assert.Throws<InvalidOperationException>(() => mixer.PrepareMixing(1));
    }
}
