using System.Collections.Concurrent;
using Elements.Core;

namespace Awwdio;

/// <summary>
/// A simple pool to avoid re-allocating buffers all the time
/// </summary>
public class AudioBufferPool
{
    /// <summary>
    /// The system this pool belongs to
    /// </summary>
    public AudioSimulator Simulator { get; private set; }

    /// <summary>
    /// The length of each buffer. Will match <see cref="AudioSimulator.BufferSize"/>
    /// </summary>
    public int BufferSize => Simulator.BufferSize;

    /// <summary>
    /// Concurrent stack, so buffers may be borrowed and returned from several mix threads.
    /// </summary>
    private ConcurrentStack<AudioBuffer> _buffers = new();

    /// <summary>
    /// Creates a new pool
    /// </summary>
    /// <param name="simulator">The system this pool will belong to</param>
    public AudioBufferPool(AudioSimulator simulator)
    {
        Simulator = simulator;
    }

    /// <summary>
    /// Takes a buffer with length <see cref="BufferSize"/> from the pool. If none are available, allocates a new one.
    /// </summary>
    /// <returns>The buffer</returns>
    public AudioBuffer BorrowBuffer()
    {
        if (_buffers.TryPop(out var buffer))
        {
            // Buffers left over from before a buffer-size change are dropped here instead of being
            // returned.
            if (buffer.Length == BufferSize)
                return buffer;
        }

        // New buffers are not cleared again by callers that need silence; a fresh array is already
        // zeroed but a pooled one is not.
        return new AudioBuffer(new float[BufferSize]);
    }

    /// <summary>
    /// Returns the given buffer back to the pool. If the length does not match, the buffer is ignored.
    /// </summary>
    /// <param name="buffer">The buffer to return</param>
    public void ReturnBuffer(AudioBuffer buffer)
    {
        if (buffer.Length != BufferSize)
            return;

        _buffers.Push(buffer);
    }
}
