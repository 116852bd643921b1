/*
 * Pairs a listener with a volume, held per output in AudioRenderJob's listener list.
 */
using Elements.Core;

namespace Awwdio;

internal struct ListenerRenderData
{
    public Listener listener;
    public float volume;

    public ListenerRenderData(Listener listener, float volume)
    {
        this.listener = listener;
        this.volume = volume;
    }
}
