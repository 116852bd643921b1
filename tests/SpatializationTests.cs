/*
 * Checks spatialized panning. An output at x = 5 should sound mainly on the right until the
 * listener turns. A frame size change should reach both the clip and the bound device.
 */
using Awwdio;
using Elements.Core;

namespace Tests;

public class SpatializationTests
{
    [Fact]
    public void OutputOnTheRightIsLouderOnTheRightUntilTheListenerTurns()
    {
        var scene = new Scene();
        var tone = new Tone(440, 0.25f);
        var output = scene.AddOutput(tone, new float3(5, 0, 0));
        output.Spatialize = true;

        var frame = scene.Render();
        Assert.True(Scene.Rms(frame, 1) > 0.1f && Scene.Rms(frame, 0) < 0.01f);

        // floatQ(0, 1, 0, 0) is a half turn about y, which takes x = 5 to −5, so the two channels
        // swap.
        scene.Change(batch => scene.Listener.UpdateTransform(batch, new RigidTransform(float3.Zero, new floatQ(0, 1, 0, 0))));
        frame = scene.Render();
        Assert.True(Scene.Rms(frame, 0) > 0.1f && Scene.Rms(frame, 1) < 0.01f);

        output.SpatialBlend = 0;
        // With SpatialBlend 0, or with Spatialize off, the tone arrives unpanned at full level in
        // both channels.
        Scene.AssertTone(scene.Render(), tone, scene.Simulator.DSP_Time - scene.Simulator.DeltaTime);
        output.SpatialBlend = 1;
        output.Spatialize = false;
        Scene.AssertTone(scene.Render(), tone, scene.Simulator.DSP_Time - scene.Simulator.DeltaTime);
    }

    [Fact]
    public async Task FrameSizeChangeReachesDeviceAndClip()
    {
        var scene = new Scene();
        var simulator = scene.Simulator;
        int updates = 0;

        var clip = await simulator.RenderAudioClip(0.1f,
            (listener, batch) =>
            {
                listener.BindToDevice(scene.DeviceOutput);
                var output = listener.Space.AddOutput();
                output.Source = new Tone(440, 0.25f);
                output.Spatialize = true;
                output.UpdateTransform(batch, new RigidTransform(new float3(5, 0, 0), floatQ.Identity));
            },
            (listener, batch) =>
            {
                if (++updates == 2)
                    simulator.FrameSize = 512;
            });

        var lengths = scene.Device.Frames.Select(frame => frame.buffer.Length).ToList();
        // The frame size becomes 512 at the second update. 1024 + 8 × 512 = 5120 is the first
        // total to reach 4800, so nine frames are rendered.
        Assert.Equal([2048, 1024, 1024, 1024, 1024, 1024, 1024, 1024, 1024], lengths);
        Assert.Equal(lengths.Sum(), clip.Samples.Count);
        var last = scene.Device.Frames[^1].buffer;
        Assert.True(Scene.Rms(last, 1) > 0.1f && Scene.Rms(last, 0) < 0.01f);
    }
}
