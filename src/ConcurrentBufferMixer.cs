namespace Awwdio;

/// <summary>
/// Sums buffers into one mix, from several threads at once
/// </summary>
internal class ConcurrentBufferMixer
{
    public AudioSimulator Simulator { get; private set; }

    /// <summary>
    /// The length of the mix
    /// </summary>
    public int Size { get; private set; }

    private AudioBuffer mix;

    public ConcurrentBufferMixer(AudioSimulator simulator, int size)
    {
        Simulator = simulator;
        Size = size;
    }

    /// <summary>
    /// Sums the buffer into the mix and gives it back to the pool
    /// </summary>
    public void ConsumeAndMix(AudioBuffer buffer)
    {
        lock (this)
        {
            if (mix == null)
            {
                mix = buffer;
                return;
            }

            for (int i = 0; i < Size; i++)
                mix.Data[i] += buffer.Data[i];
        }

        Simulator.BufferPool.ReturnBuffer(buffer);
    }

    /// <summary>
    /// Hands over the mix and starts the next one empty
    /// </summary>
    public AudioBuffer RetrieveResult()
    {
        lock (this)
        {
            var result = mix;
            mix = null;
            return result;
        }
    }
}
