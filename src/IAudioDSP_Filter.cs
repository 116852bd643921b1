namespace Awwdio;

/// <summary>
/// A filter for a specific inlet across all outputs in the world
/// </summary>
public interface IAudioDSP_Filter
{
    /// <summary>
    /// Whether this filter's effect should be applied
    /// </summary>
    bool Enabled { get; }

    /// <summary>
    /// Creates a context for this filter
    /// </summary>
    /// <returns>The context. Should be managed externally</returns>
    IAudioDSP_FilterContext CreateContext();

    /// <summary>
    /// Enables or disables this filter's effect
    /// </summary>
    /// <param name="batch">The batch to send the update to</param>
    /// <param name="enabled">Whether to apply the filter or not</param>
    public void UpdateEnabled(ChangesBatch batch, bool enabled);
}

/// <summary>
/// A context for a filter. Represents the binding between a mixer and a filter
/// </summary>
public interface IAudioDSP_FilterContext : IDisposable
{
    /// <summary>
    /// Applies the filter onto the buffer
    /// </summary>
    /// <param name="buffer">The buffer to apply the filter onto</param>
    void Process(AudioBuffer buffer);
}
