using Elements.Core;

namespace Awwdio;

public interface IAudioShape
{
    AudioOutput Output { get; }
    
    /// <summary>
    /// The bounds of this shape relative to the output
    /// </summary>
    BoundingBox Bounds { get; }

    /// <summary>
    /// Attenuation for a listener at the given transform.
    /// </summary>
    float ComputeAttenuation(RigidTransform listenerTransform);
}
