/*
 * Binds an inlet to one AudioSpace, which is fixed at construction.
 */
using Elements.Core;

namespace Awwdio;

public class AudioInlet
{
    public AudioSpace Space { get; private set; }

    public AudioInlet(AudioSpace space)
    {
        Space = space;
    }
}
