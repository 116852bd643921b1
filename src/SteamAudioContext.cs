using Elements.Core;
using SteamAudio;

namespace Awwdio;

/// <summary>
/// A wrapper around Steam Audio's context and HRTF.
/// Normally main system operations would go here, but in our case this mostly contains only context and HRTF setup.
/// </summary>
internal class SteamAudioContext
{
    /// <summary>
    /// The audio system this Steam Audio context is running on
    /// </summary>
    public AudioSimulator System { get; private set; }

    private IPL.Context context;
    private IPL.Hrtf hrtf;
    private IPL.AudioSettings audioSettings;

    /// <summary>
    /// Effects need both the context and the HRTF; the HRTF is loaded separately from construction.
    /// </summary>
    public bool IsReady => context != default && HRTF_Loaded;
    public bool HRTF_Loaded => hrtf != default;

    public int InitializedSampleRate { get; private set; }
    public int InitializedFrameSize { get; private set; }

    internal SteamAudioBufferPool BufferPool { get; private set; }
    internal IPL.Context Context => context;

    /// <summary>
    /// The current HRTF
    /// </summary>
    internal IPL.Hrtf HRTF => hrtf;


    /// <param name="system">The audio system this context is running on</param>
    public SteamAudioContext(AudioSimulator system)
    {
        System = system;

        Initialize();
        BufferPool = new(this);
    }

    private void Initialize()
    {
        var settings = new IPL.ContextSettings()
        {
            Version = 263427u,
            LogCallback = OnLog
        };

        IPL.ContextCreate(ref settings, ref context);
    }

    /// <summary>
    /// Notify Steam Audio that the target frame size was changed for proper HRTF reloading.
    /// Should only be called from the audio thread when <see cref="AudioSimulator.HasChangedFrameSize"/> is initially set.
    /// </summary>
    internal void FrameSizeChanged()
    {
        // The HRTF is built for a fixed sample rate and frame size, so it is released and rebuilt
        // after a frame-size change.
        IPL.HrtfRelease(ref hrtf);
        LoadHRTF();
    }

    /// <summary>
    /// Loads a default HRTF from Steam Audio.
    /// </summary>
    internal void LoadHRTF()
    {
        // These settings are also reused by CreateBinauralEffect, so effects match the last loaded
        // HRTF.
        audioSettings = new IPL.AudioSettings()
        {
            SamplingRate = System.SampleRate,
            FrameSize = System.FrameSize
        };

        var hrtfSettings = new IPL.HrtfSettings()
        {
            Type = IPL.HrtfType.Default,
            Volume = 1f,
            NormType = IPL.HrtfNormType.Rms
        };

        IPL.HrtfCreate(context, ref audioSettings, ref hrtfSettings, ref hrtf);
    }

    /// <summary>
    /// Creates a Steam Audio binaural effect that will bind to the given output listener context
    /// </summary>
    /// <param name="listenerContext">The output listener context to link to</param>
    /// <returns>The created binaural effect</returns>
    public BinauralEffect CreateBinauralEffect(AudioOutputListenerContext listenerContext)
    {
        // Uses the HRTF current at creation; effects made before a reload keep their settings.
        var param = new IPL.BinauralEffectSettings
        {
            Hrtf = hrtf, // HRTF that will be used on the effect
        };

        IPL.BinauralEffect effect = default;
        IPL.BinauralEffectCreate(context, ref audioSettings, ref param, ref effect);

        return new BinauralEffect(listenerContext, effect);
    }

    private void OnLog(IPL.LogLevel level, string message)
    {
        // Log levels other than these three are dropped.
        switch (level)
        {
            case IPL.LogLevel.Info:
                UniLog.Log("[SteamAudio] " + message);
                break;
            case IPL.LogLevel.Warning:
                UniLog.Warning("[SteamAudio] " + message);
                break;
            case IPL.LogLevel.Error:
                UniLog.Error("[SteamAudio] " + message);
                break;
        }
    }
}
