/*
 * Keeps separate concurrent stacks of reusable Steam Audio mono and stereo buffers. Borrowing pops
 * one or allocates a new one. A buffer whose sample count no longer matches the system frame size
 * is freed on borrow or on return rather than reused, so old buffers drain away after the frame
 * size changes.
 */
using System.Collections.Concurrent;
using SteamAudio;

namespace Awwdio;

internal class SteamAudioBufferPool
{
    public AudioSimulator System => SteamAudio.System;
    public SteamAudioContext SteamAudio { get; private set; }


    private ConcurrentStack<IPL.AudioBuffer> monoBuffers = new();
    private ConcurrentStack<IPL.AudioBuffer> stereoBuffers = new();

    public SteamAudioBufferPool(SteamAudioContext steamAudio)
    {
        SteamAudio = steamAudio;
    }

    public IPL.AudioBuffer BorrowMonoBuffer() => BorrowBuffer(monoBuffers, 1);
    public IPL.AudioBuffer BorrowStereoBuffer() => BorrowBuffer(stereoBuffers, 2);

    public void ReturnMonoBuffer(IPL.AudioBuffer buffer) => ReturnBuffer(monoBuffers, buffer);
    public void ReturnStereoBuffer(IPL.AudioBuffer buffer) => ReturnBuffer(stereoBuffers, buffer);

    private IPL.AudioBuffer BorrowBuffer(ConcurrentStack<IPL.AudioBuffer> pool, int channels)
    {
        if (pool.TryPop(out var buffer))
        {
            // A stale buffer is freed and reset to default, so the check below allocates a
            // replacement.
            if (buffer.NumSamples != System.FrameSize)
            {
                IPL.AudioBufferFree(SteamAudio.Context, ref buffer);
                buffer = default;
            }
        }

        // A zero data pointer means the pop failed or the buffer was freed, so one is allocated
        // with this pool's channel count.
        if (buffer.Data == 0)
            IPL.AudioBufferAllocate(SteamAudio.Context, channels, System.FrameSize, ref buffer);

        return buffer;
    }

    private void ReturnBuffer(ConcurrentStack<IPL.AudioBuffer> pool, IPL.AudioBuffer buffer)
    {
        if (buffer.NumSamples != System.FrameSize)
        {
            IPL.AudioBufferFree(SteamAudio.Context, ref buffer);
            return;
        }

        pool.Push(buffer);
    }
}
