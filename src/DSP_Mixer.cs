namespace Awwdio;

/// <summary>
/// Mixes the outputs on the inlets mapped to it, for each listener apart, and runs the mix through
/// its filter chain before it reaches the listener.
/// </summary>
public class DSP_Mixer
{
    /// <summary>
    /// The system this mixer belongs to
    /// </summary>
    public AudioSimulator Simulator { get; private set; }

    /// <summary>
    /// The filters, applied in order
    /// </summary>
    public IReadOnlyList<IAudioDSP_Filter> Filters { get; private set; }

    private readonly Dictionary<Listener, Context> contexts = [];

    /// <summary>
    /// Creates a mixer with its filter chain
    /// </summary>
    /// <param name="simulator">The system the mixer will belong to</param>
    /// <param name="filters">The filters, applied in order</param>
    public DSP_Mixer(AudioSimulator simulator, params IAudioDSP_Filter[] filters)
    {
        Simulator = simulator;
        Filters = filters;
    }

    /// <summary>
    /// The mix for one listener, with a context of each filter
    /// </summary>
    private class Context : Mixer
    {
        private readonly Listener listener;

        public IAudioDSP_FilterContext[] FilterContexts { get; }

        public Context(DSP_Mixer mixer, Listener listener) : base(mixer.Simulator)
        {
            this.listener = listener;
            FilterContexts = mixer.Filters.Select(filter => filter.CreateContext()).ToArray();
        }

        protected override void FinishMix(AudioBuffer result)
        {
            foreach (var context in FilterContexts)
                context.Process(result);

            listener.ConsumeAndMix(result);
        }
    }

    /// <summary>
    /// The listener's mix, made on first use. Made before the frame's jobs run, since filters may
    /// make their contexts from one thread only
    /// </summary>
    internal Mixer GetContext(Listener listener)
    {
        if (!contexts.TryGetValue(listener, out var context))
            contexts.Add(listener, context = new(this, listener));

        return context;
    }

    internal void ConsumeAndMix(Listener listener, AudioBuffer buffer) => contexts[listener].ConsumeAndMix(buffer);

    /// <summary>
    /// Disposes the listener's filter contexts and forgets its context
    /// </summary>
    internal void RemoveContext(Listener listener)
    {
        if (!contexts.Remove(listener, out var context))
            return;

        foreach (var filterContext in context.FilterContexts)
            filterContext.Dispose();
    }
}
