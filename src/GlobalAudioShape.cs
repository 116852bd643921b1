/*
 * Audio shape covering all space: its bounds are infinite and it gives full gain to any listener
 * transform.
 */
using Elements.Core;

namespace Awwdio;

public class GlobalAudioShape : IAudioShape
{
    public AudioOutput Output { get; private set; }

    public BoundingBox Bounds => BoundingBox.Infinite();

    public float ComputeAttenuation(RigidTransform listenerTransform)
    {
        return 1f;
    }

    public GlobalAudioShape(AudioOutput output)
    {
        Output = output;
    }
}
