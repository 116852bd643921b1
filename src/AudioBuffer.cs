using Elements.Core;

namespace Awwdio;

/// <summary>
/// Wraps a float array; the array is used directly, not copied.
/// </summary>
public class AudioBuffer
{
    /// <summary>
    /// The data of the buffer
    /// </summary>
    public float[] Data { get; private set; }

    /// <summary>
    /// The length of the buffer. Will match <see cref="AudioSimulator.BufferSize"/>
    /// </summary>
    public int Length => Data.Length;

    public AudioBuffer(float[] buffer)
    {
        Data = buffer;
    }

    /// <summary>
    /// Borrows a buffer from the system and copies this one into it
    /// </summary>
    /// <param name="simulator">The system to borrow from</param>
    /// <returns>The clone</returns>
    public AudioBuffer Clone(AudioSimulator simulator)
    {
        var buffer = simulator.BufferPool.BorrowBuffer();
        // The source length must not exceed the pool's buffer size or CopyTo throws.
        Data.CopyTo(buffer.Data, 0);
        return buffer;
    }
    
    /// <summary>
    /// Clears the buffer
    /// </summary>
    public void Clear() => Array.Clear(Data, 0, Length);
}
