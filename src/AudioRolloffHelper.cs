/*
 * Extension helpers that map a rolloff curve, a distance and min/max distances to a gain from 0 to
 * 1. The logarithmic curves are built on minDistance / distance.
 */
using Elements.Core;

namespace Awwdio;

public static class AudioRolloffHelper
{
    /// <summary>
    /// The clamped and infinite logarithmic curves never reach zero gain, so they report infinite
    /// range; an unknown curve throws.
    /// </summary>
    public static bool HasInfiniteRange(this AudioRolloffCurve curve) => curve switch
    {
        AudioRolloffCurve.Linear => false,
        AudioRolloffCurve.LogarithmicFadeOff => false,
        AudioRolloffCurve.LogarithmicClamped => true,
        AudioRolloffCurve.LogarithmicInfinite => true,
        _ => throw new ArgumentException("Invalid rolloff curve: " + curve),
    };

    public static float RawLogarithmicFalloff(float distance, float minDistance)
    {
        // Works out to minDistance / distance, e.g. 1 / 4 = 0.25 at distance 4.
        return minDistance / (minDistance + (distance - minDistance));
    }

    public static float ComputeAttenuation(this AudioRolloffCurve curve, float distance, float minDistance, float maxDistance)
    {
        switch (curve)
        {
            case AudioRolloffCurve.Linear:
                // For example, min 2, max 10 and distance 6 map to 0.5, giving a gain of 0.5.
                // Outside the range, the gain clamps to 1 or 0.
                float linearDistanceMapped = MathX.InverseLerp(minDistance, maxDistance, distance);
                linearDistanceMapped = MathX.Clamp01(linearDistanceMapped);
                return 1f - linearDistanceMapped;

            case AudioRolloffCurve.LogarithmicFadeOff:
                // The tiny floor keeps the logarithmic division away from a zero minimum distance.
                minDistance = MathX.Max(minDistance, 0.000001f);

                if (distance <= minDistance) return 1f;
                if (distance >= maxDistance) return 0f;

                float logFalloff = RawLogarithmicFalloff(distance, minDistance);
                float linear = ComputeAttenuation(AudioRolloffCurve.Linear, distance, minDistance, maxDistance);

                // Takes whichever gain is quieter, so the log curve dominates near the source and
                // the linear fade reaches zero at maxDistance. For example, min 1, max 10 and
                // distance 2 give min(0.5, 0.89) = 0.5.
                return MathX.Min(logFalloff, linear);

            case AudioRolloffCurve.LogarithmicClamped:
                minDistance = MathX.Max(minDistance, 0.000001f);
                if (distance <= minDistance) return 1f;

                // Beyond maxDistance, the gain holds at minDistance / maxDistance.
                distance = MathX.Min(maxDistance, distance);

                return RawLogarithmicFalloff(distance, minDistance);

            case AudioRolloffCurve.LogarithmicInfinite:
                minDistance = MathX.Max(minDistance, 0.000001f);
                if (distance <= minDistance) return 1f;

                return RawLogarithmicFalloff(distance, minDistance);

            default:
                return 0;
        }
    }
}
