using Elements.Assets;

namespace Awwdio;

/// <summary>
/// An object that takes in multiple channels and mixes them together
/// </summary>
public abstract class Mixer
{
    /// <summary>
    /// The system this mixer belongs to
    /// </summary>
    public AudioSimulator Simulator { get; private set; }
    
    private ConcurrentBufferMixer mixer;
    private int remainingTracksToMix;

    /// <summary>
    /// Creates a new mixer
    /// </summary>
    /// <param name="simulator">The system the mixer will belong to</param>
    public Mixer(AudioSimulator simulator)
    {
        Simulator = simulator;
    }
    
    /// <summary>
    /// Must be called before the tracks' ConsumeAndMix calls; starting again while tracks remain
    /// throws.
    /// </summary>
    internal void PrepareMixing(int tracksToMix)
    {
        if (remainingTracksToMix > 0)
            throw new InvalidOperationException("This mixer already has tracks to mix");
        
        // With no tracks nothing would ever reach FinishMix, so a silent buffer finishes the mix
        // right away.
        if (tracksToMix == 0)
        {
            var result = Simulator.BufferPool.BorrowBuffer();
            result.Clear();
            FinishMix(result);
            return;
        }

        remainingTracksToMix = tracksToMix;
        
        // The shared mixer is rebuilt only when the simulator's buffer size has changed.
        if(mixer == null || mixer.Size != Simulator.BufferSize)
            mixer = new ConcurrentBufferMixer(Simulator, Simulator.BufferSize);
    }

    /// <summary>
    /// Consumes the given buffer and mixes it with this mixer's mix everytime <see cref="PrepareMixing"/> is called.
    /// Calls <see cref="FinishMix"/> after all mixing has been completed.
    /// </summary>
    /// <param name="buffer">The buffer to mix into this one</param>
    public void ConsumeAndMix(AudioBuffer buffer)
    {
        mixer.ConsumeAndMix(buffer);

        // Atomic decrement: the last of the concurrent callers alone retrieves the result and
        // calls FinishMix.
        if (Interlocked.Decrement(ref remainingTracksToMix) > 0)
            return;

        var result = mixer.RetrieveResult();
        FinishMix(result);
    }

    /// <summary>
    /// Called after all mixing has been completed
    /// </summary>
    /// <param name="result">The buffer result of the mixing process</param>
    protected abstract void FinishMix(AudioBuffer result);
}
