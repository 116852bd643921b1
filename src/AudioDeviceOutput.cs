/*
 * Final stage of a mixer that drives an audio device. Each finished mix is auto-ducked and scaled
 * by Volume, then handed to Device together with the simulator's DSP time. The buffer then goes
 * back to the simulator's buffer pool.
 */
using Elements.Assets;
using Elements.Core;

namespace Awwdio;

public class AudioDeviceOutput : Mixer
{
    private float? _lastVolume = null;
    public IAudioDeviceOutput? Device { get; set; }

    public float Volume { get; set; } = 1f;

    AutoDucker<StereoSample> ducker = new();

    public AudioDeviceOutput(AudioSimulator simulator) : base(simulator) { }

    protected override void FinishMix(AudioBuffer buffer)
    {
        ducker.AutoDuck(buffer.Data.AsStereoBuffer());

        float volume = Volume;

        // On the first buffer, or when the volume is unchanged, a flat gain is used. Otherwise the
        // gain ramps across the buffer from the previous buffer's volume toward the new one, so a
        // volume change does not jump in a single sample.
        if (_lastVolume == null || _lastVolume == volume)
        {
            for (int i = 0; i < buffer.Data.Length; i++) buffer.Data[i] *= volume;
        }
        else
        {
            float step = 1f / buffer.Data.Length;
            for (int i = 0; i < buffer.Data.Length; i++)
                buffer.Data[i] *= MathX.LerpUnclamped(_lastVolume.Value, volume, i * step);
        }
        
        _lastVolume = volume;
        
        Device?.AudioFrameRendered(buffer.Data, Simulator.DSP_Time);
        Simulator.BufferPool.ReturnBuffer(buffer);
    }
}
