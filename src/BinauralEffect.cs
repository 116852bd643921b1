using Elements.Core;
using SteamAudio;

namespace Awwdio;

/// <summary>
/// A wrapper class around Steam Audio's binaural effect.
/// Applies spatialization and HRTF onto audio buffers for playback.
/// </summary>
internal class BinauralEffect : IDisposable
{
    /// <summary>
    /// Released in Dispose; the effect is owned by this wrapper once passed in.
    /// </summary>
    private IPL.BinauralEffect effect;

    public SteamAudioContext SteamAudio => System.SteamAudio;
    public AudioSimulator System => ListenerContext.System;
    public AudioOutput Output => ListenerContext.Output;
    public Listener Listener => ListenerContext.Listener;

    /// <summary>
    /// The output listener context this effect belongs to
    /// </summary>
    public AudioOutputListenerContext ListenerContext { get; private set; }
    


    /// <param name="listenerContext">The output listener context to bind the effect to</param>
    /// <param name="effect">The Steam Audio effect</param>
    public BinauralEffect(AudioOutputListenerContext listenerContext, IPL.BinauralEffect effect)
    {
        ListenerContext = listenerContext;
        this.effect = effect;
    }

    /// <summary>
    /// Spatializes the interleaved stereo frame in place, from the direction of the output as the
    /// listener faces. Left as it is while Steam Audio is not ready.
    /// </summary>
    /// <param name="buffer">The frame to spatialize</param>
    public void Spatialize(float[] buffer)
    {
        if (!SteamAudio.IsReady)
            return;

        var pool = SteamAudio.BufferPool;
        var input = pool.BorrowStereoBuffer();
        var mono = pool.BorrowMonoBuffer();
        var output = pool.BorrowStereoBuffer();

        IPL.AudioBufferDeinterleave(SteamAudio.Context, buffer, ref input);
        IPL.AudioBufferDownmix(SteamAudio.Context, ref input, ref mono);

        var offset = Output.Transform.position - Listener.Transform.position;
        // An output at the listener's position counts as straight ahead.
        var direction = offset.Magnitude > 0f
            ? Listener.Transform.rotation.Inverted * offset.Normalized
            : new float3(0f, 0f, 1f);

        var parameters = new IPL.BinauralEffectParams
        {
            Direction = new IPL.Vector3(direction.x, direction.y, direction.z),
            Interpolation = IPL.HrtfInterpolation.Nearest,
            SpatialBlend = Output.SpatialBlend,
            Hrtf = SteamAudio.HRTF
        };

        IPL.BinauralEffectApply(effect, ref parameters, ref mono, ref output);
        IPL.AudioBufferInterleave(SteamAudio.Context, ref output, buffer);

        pool.ReturnStereoBuffer(input);
        pool.ReturnMonoBuffer(mono);
        pool.ReturnStereoBuffer(output);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        IPL.BinauralEffectRelease(ref effect);
    }
}
