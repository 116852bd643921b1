using Elements.Core;

namespace Awwdio;

/// <summary>
/// A sound in a space: its source is read every frame and mixed into each listener that hears it.
/// </summary>
public class AudioOutput
{
    /// <summary>
    /// The space this output is in
    /// </summary>
    public AudioSpace Space { get; private set; }

    /// <summary>
    /// The simulator this output belongs to
    /// </summary>
    public AudioSimulator System => Space.System;

    /// <summary>
    /// The transform of the output
    /// </summary>
    public RigidTransform Transform { get; internal set; }

    /// <summary>
    /// The inlet this output mixes through. Null mixes straight into the listeners
    /// </summary>
    public AudioInlet Inlet { get; internal set; }

    /// <summary>
    /// Where the samples come from. Nothing is heard while it is null or inactive
    /// </summary>
    public IAudioDataSource Source { get; set; }

    /// <summary>
    /// Sets how loud each listener hears this output
    /// </summary>
    public IAudioShape Shape { get; set; }

    /// <summary>
    /// The volume of this output
    /// </summary>
    public float Volume { get; set; } = 1f;

    /// <summary>
    /// The pitch of this output, on top of Doppler
    /// </summary>
    public float Pitch { get; set; } = 1f;

    /// <summary>
    /// How much the Doppler effect shifts this output's pitch
    /// </summary>
    public float DopplerStrength { get; set; } = 1f;

    /// <summary>
    /// How much of the spatialized signal is heard against the unspatialized one
    /// </summary>
    public float SpatialBlend { get; set; } = 1f;

    /// <summary>
    /// Whether this output is spatialized
    /// </summary>
    public bool Spatialize { get; set; }

    private readonly Dictionary<Listener, AudioOutputListenerContext> contexts = [];

    internal AudioOutput(AudioSpace space)
    {
        Space = space;
        Transform = new RigidTransform(float3.Zero, floatQ.Identity);
        Shape = new GlobalAudioShape(this);
    }

    ///<inheritdoc cref="AudioOutputChanges.Change.transform"/>
    public void UpdateTransform(ChangesBatch batch, RigidTransform transform)
    {
        batch.Add<AudioOutputChanges, AudioOutputChanges.Change>(new()
        {
            output = this,
            transform = transform
        });
    }

    ///<inheritdoc cref="AudioOutputInletChanges.Change.inlet"/>
    public void UpdateInlet(ChangesBatch batch, AudioInlet inlet)
    {
        batch.Add<AudioOutputInletChanges, AudioOutputInletChanges.Change>(new()
        {
            output = this,
            inlet = inlet
        });
    }

    /// <summary>
    /// The context of this output for the listener, made on first use
    /// </summary>
    internal AudioOutputListenerContext GetContext(Listener listener)
    {
        lock (contexts)
        {
            if (!contexts.TryGetValue(listener, out var context))
                contexts.Add(listener, context = new(this, listener));
            return context;
        }
    }

    internal void ClearSteamAudioData()
    {
        foreach (var context in contexts.Values)
            context.ClearSteamAudioData();
    }

    internal void DisposeContexts()
    {
        foreach (var context in contexts.Values)
            context.Dispose();
        contexts.Clear();
    }
}
