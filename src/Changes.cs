using Elements.Core;
using SharpPipe;

namespace Awwdio;

/// <summary>
/// Moves a listener
/// </summary>
public class ListenerChanges : IChanges<ListenerChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The listener to move
        /// </summary>
        public Listener listener;

        /// <summary>
        /// The new transform of the listener, used for attenuation, Doppler and spatialization
        /// </summary>
        public RigidTransform transform;
    }

    public static void Apply(in Change change) => change.listener.Transform = change.transform;
}

/// <summary>
/// Maps an inlet of a listener to a mixer
/// </summary>
public class ListenerMixerChanges : IChanges<ListenerMixerChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The listener whose mapping changes
        /// </summary>
        public Listener listener;

        /// <summary>
        /// The inlet to map
        /// </summary>
        public AudioInlet inlet;

        /// <summary>
        /// The mixer that outputs on the inlet are mixed through for this listener. Null mixes them straight into the listener
        /// </summary>
        public DSP_Mixer mixer;
    }

    public static void Apply(in Change change)
    {
        if (change.mixer is null)
            change.listener.RemoveMixerMapping(change.inlet);
        else
            change.listener.SetMixerMapping(change.inlet, change.mixer);
    }
}

/// <summary>
/// Moves an output
/// </summary>
public class AudioOutputChanges : IChanges<AudioOutputChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The output to move
        /// </summary>
        public AudioOutput output;

        /// <summary>
        /// The new transform of the output. Doppler follows the distance moved between integrated batches
        /// </summary>
        public RigidTransform transform;
    }

    public static void Apply(in Change change) => change.output.Transform = change.transform;
}

/// <summary>
/// Changes the inlet of an output
/// </summary>
public class AudioOutputInletChanges : IChanges<AudioOutputInletChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The output to change
        /// </summary>
        public AudioOutput output;

        /// <summary>
        /// The inlet the output mixes through. Null mixes straight into the listeners
        /// </summary>
        public AudioInlet inlet;
    }

    public static void Apply(in Change change) => change.output.Inlet = change.inlet;
}

/// <summary>
/// Changes the settings of a reverb
/// </summary>
public class ZitaReverbChanges : IChanges<ZitaReverbChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The reverb to change
        /// </summary>
        public ZitaReverbFilter filter;

        /// <summary>
        /// The new settings of the reverb
        /// </summary>
        public ZitaParameters parameters;
    }

    public static void Apply(in Change change) => change.filter.Parameters = change.parameters;
}

/// <summary>
/// Turns a reverb on or off
/// </summary>
public class ZitaReverbEnabledChanges : IChanges<ZitaReverbEnabledChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The reverb to change
        /// </summary>
        public ZitaReverbFilter filter;

        /// <summary>
        /// Whether the reverb is applied
        /// </summary>
        public bool enabled;
    }

    public static void Apply(in Change change) => change.filter.Enabled = change.enabled;
}

/// <summary>
/// Turns a blend wrapper on or off
/// </summary>
public class FilterBlendEnabledChanges : IChanges<FilterBlendEnabledChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The wrapper to change
        /// </summary>
        public FilterBlendWrapper filter;

        /// <summary>
        /// Whether the nested filter and blending are applied
        /// </summary>
        public bool enabled;
    }

    public static void Apply(in Change change) => change.filter.Enabled = change.enabled;
}

/// <summary>
/// Changes how much a blend wrapper blends in its nested filter
/// </summary>
public class FilterBlendWeightChanges : IChanges<FilterBlendWeightChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The wrapper to change
        /// </summary>
        public FilterBlendWrapper filter;

        /// <summary>
        /// The amount to blend between no filter (0) and the nested filter (1)
        /// </summary>
        public float blendWeight;
    }

    public static void Apply(in Change change) => change.filter.BlendWeight = change.blendWeight;
}

/// <summary>
/// Swaps the nested filter of a blend wrapper
/// </summary>
public class FilterBlendFilterChanges : IChanges<FilterBlendFilterChanges.Change>
{
    public struct Change
    {
        /// <summary>
        /// The wrapper to change
        /// </summary>
        public FilterBlendWrapper filter;

        /// <summary>
        /// The new nested filter. One that would make a loop is refused and the old one stays
        /// </summary>
        public IAudioDSP_Filter nestedFilter;
    }

    public static void Apply(in Change change) => change.filter.SetFilter(change.nestedFilter);
}
