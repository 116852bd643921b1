// Stub of SharpPipe, which no registry here serves: the Zita reverb parameters that Awwdio and the
// reverb stand-in (Elements.Assets.BufferReverber) use.
namespace SharpPipe;

/// <summary>
/// The settings of a Zita reverb.
/// </summary>
public interface IZitaFilter
{
    /// <summary>
    /// Wet against dry, 0 dry to 1 wet.
    /// </summary>
    float Mix { get; set; }

    /// <summary>
    /// Seconds the mid frequencies take to fall 60 dB.
    /// </summary>
    float RT60Mid { get; set; }
}

public struct ZitaParameters : IZitaFilter
{
    public float Mix { get; set; }
    public float RT60Mid { get; set; }
}

public static class ZitaHelpers
{
    public static void FromOther(this IZitaFilter target, IZitaFilter source)
    {
        target.Mix = source.Mix;
        target.RT60Mid = source.RT60Mid;
    }
}
