namespace Awwdio;

/// <summary>
/// A filter context that applies blending itself instead of the wrapper's dry copy and lerp.
/// </summary>
public interface IAudioDSP_BlendingFilterContext : IAudioDSP_FilterContext
{
    /// <summary>
    /// Applies the filter onto the buffer based on the blend weight
    /// </summary>
    /// <param name="buffer">The buffer to apply the filter onto</param>
    /// <param name="blend">
    /// The amount to blend between the buffer without the filter applied and with the filter applied.
    /// 0f is non existant, 1f is max strength.
    /// </param>
    void Process(AudioBuffer buffer, float blend);
}
