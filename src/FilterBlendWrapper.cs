using Elements.Core;

namespace Awwdio;

/// <summary>
/// An intermediate filter that allows for the filter of the inlet to be swapped without removing and inserting it into the filter chain
/// Also provides a way to blend between two filter states
/// </summary>
public class FilterBlendWrapper : IAudioDSP_Filter
{
    /// <summary>
    /// The owner of this filter
    /// </summary>
    public AudioSimulator Simulator { get; private set; }

    /// <summary>
    /// The nested filter. This wrapper's filter may be swapped between different filters without removing this from the chain
    /// </summary>
    public IAudioDSP_Filter Filter { get; private set; }

    /// <summary>
    /// How much to blend between the nested filter and no filter.
    /// This wrapper filter should be the first in the chain in order to work as intended.
    /// </summary>
    public float BlendWeight { get; internal set; }

    /// <summary>
    /// Whether the nested filter and blending should be active
    /// </summary>
    public bool Enabled { get; internal set; } = true;

    /// <summary>
    /// Creates a filter wrapper.
    /// This wrapper filter should be the first in the chain in order to work as intended.
    /// </summary>
    /// <param name="simulator">The owner of this filter</param>
    public FilterBlendWrapper(AudioSimulator simulator)
    {
        Simulator = simulator;
    }

    /// <summary>
    /// One context exists per filter chain binding; each holds its own nested filter context so the
    /// nested filter can be swapped under it without touching the chain.
    /// </summary>
    private class Context : IAudioDSP_FilterContext
    {
        private readonly FilterBlendWrapper wrapper;

        private IAudioDSP_Filter filter;
        private IAudioDSP_FilterContext context;
        /// <summary>
        /// At most one of context and blendingContext is set; a blending context takes the weight
        /// itself instead of the copy-and-lerp path.
        /// </summary>
        private IAudioDSP_BlendingFilterContext blendingContext;

        public Context(FilterBlendWrapper wrapper)
        {
            this.wrapper = wrapper;
            UpdateContext();
        }

        public void Dispose()
        {
            // Unregisters first so a later SetFilter does not rebuild a context for this disposed
            // instance.
            wrapper.ContextRemoved(this);
            DisposeContext();
        }

        internal void UpdateContext()
        {
            // Reference comparison: only a different filter instance rebuilds the nested context,
            // so repeated calls keep filter state.
            if (filter == wrapper.Filter)
                return;

            DisposeContext();
            filter = wrapper.Filter;

            // A null nested filter leaves both contexts null, and Process then passes the buffer
            // through unchanged.
            var context = filter?.CreateContext();

            if (context is IAudioDSP_BlendingFilterContext blendingContext)
            {
                this.blendingContext = blendingContext;
                return;
            }

            this.context = context;
        }

        private void DisposeContext()
        {
            context?.Dispose();
            blendingContext?.Dispose();

            context = null;
            blendingContext = null;
        }

        public void Process(AudioBuffer buffer)
        {
            if (!wrapper.Enabled)
                return;

            if (blendingContext != null)
            {
                blendingContext.Process(buffer, wrapper.BlendWeight);
                return;
            }

            if (context == null)
                return;

            // At full weight the dry copy is skipped, so the buffer is processed in place with no
            // stack allocation.
            if (MathX.Approximately(wrapper.BlendWeight, 1f))
            {
                context.Process(buffer);
                return;
            }

            // The dry copy lives on the stack, so its size is bounded by the buffer length; the
            // nested filter still runs at weight zero so its internal state keeps advancing.
            Span<float> originBuffer = stackalloc float[buffer.Length];
            buffer.Data.CopyTo(originBuffer);

            context.Process(buffer);

            if (MathX.Approximately(wrapper.BlendWeight, 0f))
            {
                originBuffer.CopyTo(buffer.Data);
                return;
            }


            // Unclamped lerp: weight 0.25 gives dry + 0.25 * (wet - dry), and weights outside 0..1
            // extrapolate past either signal.
            for (int i = 0; i < buffer.Length; i++)
                buffer.Data[i] = MathX.LerpUnclamped(originBuffer[i], buffer.Data[i], wrapper.BlendWeight);
        }
    }


    /// <inheritdoc/>
    public IAudioDSP_FilterContext CreateContext()
    {
        var context = new Context(this);
        // This is a weird hack that is kinda fine since this is only internal
        // We(hopefully) won't expose context directly and rely on external pooling, so this should stay in the existing order
        contexts.Add(context);
        return context;
    }

    /// <summary>
    /// Holds every live context so SetFilter can push the new nested filter to all of them.
    /// </summary>
    private List<Context> contexts = [];

    private void ContextRemoved(Context context)
    {
        contexts.Remove(context);
    }

    internal void SetFilter(IAudioDSP_Filter filter)
    {
        if (filter == Filter)
            return;

        // A filter that would form a wrapper cycle is ignored silently and the old filter stays.
        if (!IsFilterValid(filter))
            return;

        Filter = filter;
        foreach (Context context in contexts)
            context.UpdateContext();
    }

    /// <summary>
    /// Checks if <paramref name="filter"/> would not cause a loop if this filter's nested filter were to be changed to it
    /// </summary>
    /// <param name="filter">The filter to check</param>
    public bool IsFilterValid(IAudioDSP_Filter filter)
    {
        var set = Pool.BorrowHashSet<IAudioDSP_Filter>();
        set.Add(this);

        try
        {
            do
            {
                // Starting with this wrapper in the set catches both self-nesting and a chain that
                // leads back here; a null filter is added once and ends the walk as valid.
                if (!set.Add(filter))
                    return false;

                // Only FilterBlendWrapper nests filters, so any other filter type ends the chain.
                filter = (filter as FilterBlendWrapper)?.Filter;
            } while (filter != null);

            return true;
        }
        finally
        {
            Pool.Return(ref set);
        }
    }

    /// <summary>
    /// Changes this filter's blend weight
    /// </summary>
    /// <param name="batch">The batch to submit the update to</param>
    /// <param name="blendWeight">The amount to blend between the nested filter and no filter</param>
    public void UpdateBlend(ChangesBatch batch, float blendWeight)
    {
        batch.Add<FilterBlendWeightChanges, FilterBlendWeightChanges.Change>(new()
        {
            filter = this,
            blendWeight = blendWeight
        });
    }

    /// <summary>
    /// Changes the nested filter
    /// </summary>
    /// <param name="batch">The batch to submit the update to</param>
    /// <param name="filter">The filter to be changed to</param>
    public void UpdateFilter(ChangesBatch batch, IAudioDSP_Filter filter)
    {
        batch.Add<FilterBlendFilterChanges, FilterBlendFilterChanges.Change>(new()
        {
            filter = this,
            nestedFilter = filter
        });
    }

    /// <summary>
    /// Updates whether the nested filter or blending should take effect
    /// </summary>
    /// <param name="batch">The batch to submit the update to</param>
    /// <param name="enabled">Whether to apply the filter or blending</param>
    public void UpdateEnabled(ChangesBatch batch, bool enabled)
    {
        batch.Add<FilterBlendEnabledChanges, FilterBlendEnabledChanges.Change>(new()
        {
            filter = this,
            enabled = enabled
        });
    }
}
