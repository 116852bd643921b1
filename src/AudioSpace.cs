using System.Collections.Concurrent;

namespace Awwdio;

/// <summary>
/// A space of listeners and the outputs they hear. Changes reach it through <see cref="ChangesBatch"/>es.
/// </summary>
public class AudioSpace
{
    /// <summary>
    /// The simulator this space belongs to
    /// </summary>
    public AudioSimulator System { get; private set; }

    /// <summary>
    /// The inverse of the speed of sound, 343 m/s
    /// </summary>
    public float InverseSpeedOfSound => 1f / 343f;

    /// <summary>
    /// The timestamp of the newest batch integrated
    /// </summary>
    public DateTime LatestIntegratedChangeTimestamp { get; private set; }

    internal List<Listener> Listeners { get; } = [];
    internal List<AudioOutput> Outputs { get; } = [];

    private readonly ConcurrentQueue<Listener> addedListeners = new();
    private readonly ConcurrentQueue<AudioOutput> addedOutputs = new();
    private readonly ConcurrentQueue<ChangesBatch> finishedBatches = new();
    private int remainingListeners;

    internal AudioSpace(AudioSimulator system)
    {
        System = system;
    }

    /// <summary>
    /// Adds a listener, which joins the space at the start of the next frame
    /// </summary>
    public Listener AddListener()
    {
        var listener = new Listener(this);
        addedListeners.Enqueue(listener);
        return listener;
    }

    /// <summary>
    /// Adds an output, which joins the space at the start of the next frame
    /// </summary>
    public AudioOutput AddOutput()
    {
        var output = new AudioOutput(this);
        addedOutputs.Enqueue(output);
        return output;
    }

    /// <summary>
    /// Begins a batch of changes, stamped with the simulator's clock
    /// </summary>
    public ChangesBatch BeginChangesBatch() => new(this);

    /// <summary>
    /// Hands the batch to the space, which integrates it at the start of the next frame
    /// </summary>
    public void FinishChangesBatch(ChangesBatch batch) => finishedBatches.Enqueue(batch);

    /// <summary>
    /// Lets new listeners and outputs join, then applies the finished batches in the order finished
    /// </summary>
    internal void IntegrateChanges()
    {
        while (addedListeners.TryDequeue(out var listener))
            Listeners.Add(listener);

        while (addedOutputs.TryDequeue(out var output))
            Outputs.Add(output);

        while (finishedBatches.TryDequeue(out var batch))
        {
            batch.Apply();
            LatestIntegratedChangeTimestamp = batch.Timestamp;
        }
    }

    internal void PrepareMixing() => remainingListeners = Listeners.Count;

    /// <summary>
    /// Counts a listener's mix down; the last one commits every listener's staged buffer
    /// </summary>
    internal void ListenerFinished()
    {
        if (Interlocked.Decrement(ref remainingListeners) > 0)
            return;

        foreach (var listener in Listeners)
            listener.CommitStagedBuffer();
    }

    internal void DisposeContexts()
    {
        foreach (var output in Outputs)
            output.DisposeContexts();
    }
}
