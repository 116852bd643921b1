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

    /// <inheritdoc/>
    public void Dispose()
    {
        IPL.BinauralEffectRelease(ref effect);
    }
}
