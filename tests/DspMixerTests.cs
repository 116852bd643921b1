/*
 * Checks DSP mixers mapped to an inlet. Each test sends a tone through an AudioInlet whose mixer
 * the listener maps, changes it in batches and reads the device's last frame. Gain counts the
 * disposals of its contexts, which shows when a mixer lets one go.
 */
using Awwdio;
using SharpPipe;

namespace Tests;

public class DspMixerTests
{
    [Fact]
    public void ReverbTailRingsOutAndUnmappingGoesStraightAgain()
    {
        var scene = new Scene();
        var inlet = new AudioInlet(scene.Space);
        var reverb = new ZitaReverbFilter(scene.Simulator);
        var half = new Gain(0.5f);
        var mixer = new DSP_Mixer(scene.Simulator, reverb, half);
        var tone = new Tone(440, 0.25f);
        var output = scene.AddOutput(tone);
        scene.Change(batch =>
        {
            output.UpdateInlet(batch, inlet);
            scene.Listener.MapMixer(batch, inlet, mixer);
            reverb.Update(batch, new ZitaParameters { Mix = 0.5f, RT60Mid = 2f });
        });
        // Five frames of 1024 samples, about 0.1 s at 48 kHz, reach the reverb before the tone
        // stops.
        scene.Render(5);

        tone.IsActive = false;
        // RT60Mid is 2 s, so each of these five frames must keep a left RMS above 0.01 even though
        // the tone is off.
        for (int i = 0; i < 5; i++)
            Assert.True(Scene.Rms(scene.Render(), 0) > 0.01f, "the tail stopped");

        tone.IsActive = true;
        scene.Change(batch => reverb.UpdateEnabled(batch, false));
        // DSP_Time has already moved past the frame just rendered, so that frame began one
        // DeltaTime earlier. Only the 0.5 gain is expected, with no reverb tail left.
        Scene.AssertTone(scene.Render(), tone, scene.Simulator.DSP_Time - scene.Simulator.DeltaTime, 0.5f);
        Assert.Equal(0, half.Disposed);

        scene.Change(batch => scene.Listener.MapMixer(batch, inlet, null));
        Scene.AssertTone(scene.Render(), tone, scene.Simulator.DSP_Time - scene.Simulator.DeltaTime);
        // Unmapping with null lets the tone through at gain 1 and disposes the Gain context
        // exactly once.
        Assert.Equal(1, half.Disposed);
    }

    [Fact]
    public void BlendWrapperSwapsBlendsAndRefusesLoops()
    {
        var scene = new Scene();
        var inlet = new AudioInlet(scene.Space);
        var wrapper = new FilterBlendWrapper(scene.Simulator);
        var output = scene.AddOutput(new Tone(0, 0.5f));
        scene.Change(batch =>
        {
            output.UpdateInlet(batch, inlet);
            scene.Listener.MapMixer(batch, inlet, new DSP_Mixer(scene.Simulator, wrapper));
        });
        Assert.Equal(0.5f, scene.Render()[0], 5);

        var half = new Gain(0.5f);
        scene.Change(batch =>
        {
            wrapper.UpdateFilter(batch, half);
            wrapper.UpdateBlend(batch, 1f);
        });
        Assert.Equal(0.25f, scene.Render()[^1], 5);

        scene.Change(batch => wrapper.UpdateBlend(batch, 0.5f));
        // With a blend of 0.5 the result is half dry and half filtered: 0.5·0.5 + 0.5·0.25 =
        // 0.375; with gain 1.5 it is 0.25 + 0.375 = 0.625.
        Assert.Equal(0.375f, scene.Render()[^1], 5);

        var louder = new Gain(1.5f);
        scene.Change(batch => wrapper.UpdateFilter(batch, louder));
        Assert.Equal(0.625f, scene.Render()[^1], 5);
        Assert.Equal(1, half.Disposed);

        scene.Change(batch => wrapper.UpdateEnabled(batch, false));
        Assert.Equal(0.5f, scene.Render()[^1], 5);

        var outer = new FilterBlendWrapper(scene.Simulator);
        scene.Change(batch => outer.UpdateFilter(batch, wrapper));
        scene.Render();
        // The wrapper may take neither itself nor outer, which already holds it, so the loop is
        // refused and Filter stays louder.
        Assert.False(wrapper.IsFilterValid(wrapper));
        Assert.False(wrapper.IsFilterValid(outer));
        scene.Change(batch => wrapper.UpdateFilter(batch, outer));
        scene.Render();
        Assert.Same(louder, wrapper.Filter);
    }
}
