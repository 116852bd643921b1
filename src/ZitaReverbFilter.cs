using Elements.Assets;
using SharpPipe;

namespace Awwdio;

/// <summary>
/// A global reverb filter with multiple user-exposed parameters
/// </summary>
public class ZitaReverbFilter : IAudioDSP_Filter
{
    /// <summary>
    /// The owner of this filter
    /// </summary>
    public AudioSimulator Simulator { get; private set; }

    /// <summary>
    /// The current settings of this reverb
    /// </summary>
    public ZitaParameters Parameters { get; internal set; }

    /// <summary>
    /// Whether the reverb effect should be applied
    /// </summary>
    public bool Enabled { get; internal set; } = true;

    /// <summary>
    /// Creates the reverb filter
    /// </summary>
    /// <param name="simulator">The owner of this filter</param>
    public ZitaReverbFilter(AudioSimulator simulator)
    {
        Simulator = simulator;
    }

    /// <summary>
    /// One reverb state per context, created at the simulator's sample rate when the context is
    /// made.
    /// </summary>
    private class Context : IAudioDSP_FilterContext
    {
        private readonly ZitaReverbFilter filter;

        private BufferReverber<StereoSample>? reverber;

        public Context(ZitaReverbFilter filter)
        {
            this.filter = filter;
            reverber = new BufferReverber<StereoSample>(filter.Simulator.SampleRate);
        }

        public void Dispose()
        {
            reverber!.Dispose();
            reverber = null;
        }

        public void Process(AudioBuffer buffer)
        {
            if (!filter.Enabled)
                return;

            var samples = SampleHelper.AsStereoBuffer(buffer.Data);
            // Parameters are copied into the reverber on every buffer, so a parameter change takes
            // effect on the next processed buffer.
            ZitaHelpers.FromOther(reverber!, filter.Parameters);
            
            // A zero mix skips the reverb call entirely and leaves the buffer untouched.
            if(reverber.Mix > 0f)
                reverber.ApplyReverb(samples);
        }
    }

    /// <inheritdoc/>
    public IAudioDSP_FilterContext CreateContext() => new Context(this);

    /// <summary>
    /// Updates the settings of the reverb
    /// </summary>
    /// <param name="batch">The batch to submit the update to</param>
    /// <param name="parameters">The new parameters of the reverb</param>
    public void Update(ChangesBatch batch, ZitaParameters parameters)
    {
        batch.Add<ZitaReverbChanges, ZitaReverbChanges.Change>(new()
        {
            filter = this,
            parameters = parameters
        });
    }

    /// <summary>
    /// Sets whether this effect will be applied or not
    /// </summary>
    /// <param name="batch">The batch to submit the update to</param>
    /// <param name="enabled">Whether the effect will be applied</param>
    public void UpdateEnabled(ChangesBatch batch, bool enabled)
    {
        batch.Add<ZitaReverbEnabledChanges, ZitaReverbEnabledChanges.Change>(new()
        {
            filter = this,
            enabled = enabled
        });
    }
}
