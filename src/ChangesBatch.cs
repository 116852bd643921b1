namespace Awwdio;

/// <summary>
/// Applies changes of one kind on the audio thread
/// </summary>
/// <typeparam name="TChange">The change it applies</typeparam>
public interface IChanges<TChange> where TChange : struct
{
    /// <summary>
    /// Applies the change
    /// </summary>
    static abstract void Apply(in TChange change);
}

/// <summary>
/// Changes gathered by a caller and integrated together at the start of a frame
/// </summary>
public class ChangesBatch
{
    /// <summary>
    /// The simulator's <see cref="AudioSimulator.DSP_Time"/> when the batch was begun
    /// </summary>
    public DateTime Timestamp { get; private set; }

    private readonly List<Action> changes = [];

    internal ChangesBatch(AudioSpace space)
    {
        Timestamp = new DateTime((long)(space.System.DSP_Time * TimeSpan.TicksPerSecond));
    }

    /// <summary>
    /// Adds a change, to be applied by <typeparamref name="TChanges"/> in the order added
    /// </summary>
    public void Add<TChanges, TChange>(TChange change)
        where TChanges : IChanges<TChange>
        where TChange : struct
        => changes.Add(() => TChanges.Apply(change));

    internal void Apply()
    {
        foreach (var change in changes)
            change();
    }
}
