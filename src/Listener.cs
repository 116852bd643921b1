using Elements.Assets;
using Elements.Core;

namespace Awwdio;

/// <summary>
/// A mixer that ends in one space's output, sanitizing and ducking the result before passing it to
/// a bound device.
/// </summary>
public class Listener : Mixer
{
    /// <summary>
    /// The space this listener is creating audio for
    /// </summary>
    public AudioSpace Space { get; private set; }

    /// <summary>
    /// The transform of the listener. Used to compute audio shape attenuation
    /// </summary>
    public RigidTransform Transform { get; internal set; }

    /// <summary>
    /// The device currently bound to this listener. Will receive final audio packets after the mix is done
    /// </summary>
    public AudioDeviceOutput BoundDevice { get; internal set; }

    /// <summary>
    /// The final result of the last mixing process. Not valid after the call to <see cref="AudioDeviceOutput.AudioFrameRendered"/>.
    /// </summary>
    public Span<float> CurrentBuffer => currentBuffer.Data;

    /// <summary>
    /// The read-only dictionary of mixer mappings this listener has created
    /// </summary>
    public IReadOnlyDictionary<AudioInlet, DSP_Mixer> MixerMappings => mixerMapping;

    private Dictionary<AudioInlet, DSP_Mixer> mixerMapping = [];

    /// <summary>
    /// Two sets swapped each cycle: a mixer active last cycle but not this one loses its context
    /// for this listener.
    /// </summary>
    private HashSet<DSP_Mixer> activeMixers = [];
    private HashSet<DSP_Mixer> lastActiveMixers = [];

    private AutoDucker<StereoSample> ducker = new();

    /// <summary>
    /// The audio buffer that will be processed out to the <see cref="BoundDevice"/>, if any
    /// </summary>
    private AudioBuffer currentBuffer;

    /// <summary>
    /// The audio buffer that will become the new <see cref="currentBuffer"/>
    /// </summary>
    private AudioBuffer stagedBuffer;

    /// <summary>
    /// Creates a new listener in the space
    /// </summary>
    /// <param name="space">The space to create the listener in</param>
    public Listener(AudioSpace space) : base(space.System)
    {
        Space = space;
        Transform = new RigidTransform(float3.Zero, floatQ.Identity);
        currentBuffer = Simulator.BufferPool.BorrowBuffer();
        currentBuffer.Clear();
    }

    internal void SetMixerMapping(AudioInlet inlet, DSP_Mixer mixer) => mixerMapping[inlet] = mixer;
    internal void RemoveMixerMapping(AudioInlet inlet) => mixerMapping.Remove(inlet);

    internal DSP_Mixer GetMixer(AudioInlet inlet)
    {
        if (inlet == null)
            return null;

        if (mixerMapping.TryGetValue(inlet, out var mixer))
            return mixer;

        return null;
    }

    internal void RegisterActiveMixer(DSP_Mixer mixer)
        => activeMixers.Add(mixer);

    internal void CleanupOldMixers()
    {
        foreach (var mixer in lastActiveMixers)
        {
            if (!activeMixers.Contains(mixer))
                mixer.RemoveContext(this);
        }

        lastActiveMixers.Clear();
        (activeMixers, lastActiveMixers) = (lastActiveMixers, activeMixers);
    }

    ///<inheritdoc cref="ListenerChanges.Change.transform"/>
    public void UpdateTransform(ChangesBatch batch, RigidTransform transform)
    {
        batch.Add<ListenerChanges, ListenerChanges.Change>(new()
        {
            listener = this,
            transform = transform
        });
    }

    ///<inheritdoc cref="ListenerMixerChanges.Change.mixer"/>
    public void MapMixer(ChangesBatch batch, AudioInlet inlet, DSP_Mixer mixer)
    {
        batch.Add<ListenerMixerChanges, ListenerMixerChanges.Change>(new()
        {
            listener = this,
            inlet = inlet,
            mixer = mixer
        });
    }

    /// <summary>
    /// Binds this listener to the given device
    /// </summary>
    /// <param name="output">The device to bind the listener to. Null to unbind from current device.</param>
    public void BindToDevice(AudioDeviceOutput output) => Simulator.EnqueueListenerBinding(this, output);

    protected override void FinishMix(AudioBuffer result)
    {
        // The mixing process can produce degenerate data. Sanitize the result here
        BufferSanitizer.SanitizeBuffer(result.Data);


        ducker.AutoDuck(result.Data.AsStereoBuffer());
        // The result is only staged here; CurrentBuffer keeps the previous mix until
        // CommitStagedBuffer runs.
        stagedBuffer = result;

        // The device gets its own pooled copy, since the result itself becomes the staged buffer.
        BoundDevice?.ConsumeAndMix(result.Clone(Simulator));
        Space.ListenerFinished();
    }

    /// <summary>
    /// Commits the staged buffer from <see cref="FinishMix"/>
    /// </summary>
    internal void CommitStagedBuffer()
    {
        // Each commit must follow exactly one FinishMix; a second commit with nothing staged
        // throws.
        if (stagedBuffer == null)
            throw new InvalidOperationException("No staged buffer to commit");

        if (currentBuffer != null)
            Simulator.BufferPool.ReturnBuffer(currentBuffer);

        currentBuffer = stagedBuffer;
        stagedBuffer = null;
    }
}
