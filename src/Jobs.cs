using Elements.Core;
namespace Awwdio;

/// <summary>
/// One output's render work, covering every listener it is heard by.
/// </summary>
internal struct AudioRenderJob
{
    public AudioOutput output;
    public SlimPoolList<ListenerRenderData> listeners;
}

internal struct EmptyMixerJob
{
    /// <summary>
    /// The listener this empty mix is for
    /// </summary>
    public Listener listener;
    /// <summary>
    /// The mixer to produce an empty result for
    /// </summary>
    public DSP_Mixer mixer;
}

/// <summary>
/// Mixing of one output's buffer into one listener.
/// </summary>
internal struct AudioMixJob
{
    public AudioOutput output;
    public ListenerRenderData renderData;
    public AudioBuffer buffer;
}
