using System.Collections.Concurrent;
using Elements.Assets;
using Elements.Core;

namespace Awwdio;

/// <summary>
/// Holds the spaces and renders their audio frame by frame on its own audio thread.
/// </summary>
public class AudioSimulator
{
    /// <summary>
    /// Samples per second of every buffer
    /// </summary>
    public int SampleRate { get; private set; }

    /// <summary>
    /// Samples per channel in one frame. A change takes effect at the start of the next frame.
    /// </summary>
    public int FrameSize
    {
        get => frameSize;
        set
        {
            if (value == frameSize)
                return;

            frameSize = value;
            HasChangedFrameSize = true;
        }
    }

    /// <summary>
    /// Whether <see cref="FrameSize"/> was changed since the last frame
    /// </summary>
    public bool HasChangedFrameSize { get; private set; }

    /// <summary>
    /// The length of every <see cref="AudioBuffer"/>: one frame of interleaved stereo
    /// </summary>
    public int BufferSize => FrameSize * 2;

    /// <summary>
    /// The channels of every buffer
    /// </summary>
    public ChannelConfiguration ChannelConfiguration => ChannelConfiguration.Stereo;

    /// <summary>
    /// The seconds one frame lasts
    /// </summary>
    public double DeltaTime => (double)FrameSize / SampleRate;

    /// <summary>
    /// The seconds rendered so far
    /// </summary>
    public double DSP_Time { get; private set; }

    /// <summary>
    /// The pool of buffers of <see cref="BufferSize"/>
    /// </summary>
    public AudioBufferPool BufferPool { get; private set; }

    internal SteamAudioContext SteamAudio { get; private set; }

    /// <summary>
    /// Raised on the audio thread at the start of every frame, before changes are integrated
    /// </summary>
    public event Action<AudioSimulator> RenderStarted;

    /// <summary>
    /// Raised on the audio thread as the very last step of every frame
    /// </summary>
    public event Action<AudioSimulator> RenderFinished;

    private int frameSize;
    private readonly List<AudioSpace> spaces = [];
    private readonly ConcurrentQueue<(Listener listener, AudioDeviceOutput device)> listenerBindings = new();
    private readonly SemaphoreSlim requestedFrames = new(0);

    /// <summary>
    /// Creates the simulator and starts its audio thread
    /// </summary>
    /// <param name="sampleRate">Samples per second</param>
    /// <param name="frameSize">Samples per channel in one frame</param>
    public AudioSimulator(int sampleRate, int frameSize)
    {
        SampleRate = sampleRate;
        this.frameSize = frameSize;
        BufferPool = new(this);
        SteamAudio = new(this);

        new Thread(AudioThread) { IsBackground = true, Name = "Awwdio audio thread" }.Start();
    }

    /// <summary>
    /// Adds a new space to render
    /// </summary>
    public AudioSpace AddSpace()
    {
        var space = new AudioSpace(this);
        lock (spaces)
            spaces.Add(space);
        return space;
    }

    /// <summary>
    /// Stops rendering the space and disposes its output-listener contexts
    /// </summary>
    public void RemoveSpace(AudioSpace space)
    {
        lock (spaces)
            spaces.Remove(space);
        space.DisposeContexts();
    }

    /// <summary>
    /// Binds the listener to the device at the start of the next frame
    /// </summary>
    /// <param name="listener">The listener to bind</param>
    /// <param name="device">The device to bind to. Null to unbind</param>
    public void EnqueueListenerBinding(Listener listener, AudioDeviceOutput device)
        => listenerBindings.Enqueue((listener, device));

    /// <summary>
    /// Asks for one frame to be rendered on the audio thread and returns at once
    /// </summary>
    public void RenderAudio() => requestedFrames.Release();

    private void AudioThread()
    {
        while (true)
        {
            requestedFrames.Wait();
            try
            {
                RenderFrame();
            }
            catch (Exception e)
            {
                UniLog.Error("Audio frame failed: " + e);
            }
        }
    }

    private void RenderFrame()
    {
        RenderStarted?.Invoke(this);

        if (!SteamAudio.HRTF_Loaded)
            SteamAudio.LoadHRTF();

        AudioSpace[] spaces;
        lock (this.spaces)
            spaces = [.. this.spaces];

        if (HasChangedFrameSize)
        {
            SteamAudio.FrameSizeChanged();
            foreach (var space in spaces)
                foreach (var output in space.Outputs)
                    output.ClearSteamAudioData();
            HasChangedFrameSize = false;
        }

        while (listenerBindings.TryDequeue(out var binding))
            binding.listener.BoundDevice = binding.device;

        foreach (var space in spaces)
            space.IntegrateChanges();

        var listeners = spaces.SelectMany(space => space.Listeners).ToList();
        var renderJobs = new List<AudioRenderJob>();
        var tracks = new Dictionary<(Listener, DSP_Mixer), int>();

        foreach (var output in spaces.SelectMany(space => space.Outputs))
        {
            if (output.Source is not { IsActive: true })
                continue;

            var job = new AudioRenderJob { output = output };
            foreach (var listener in output.Space.Listeners)
            {
                var volume = output.Volume * output.Shape.ComputeAttenuation(listener.Transform);
                if (volume <= 0)
                    continue;

                job.listeners.Add(new(listener, volume));
                // Outputs heard straight count under a null mixer.
                var key = (listener, listener.GetMixer(output.Inlet));
                tracks[key] = tracks.GetValueOrDefault(key) + 1;
            }

            if (job.listeners.Count > 0)
                renderJobs.Add(job);
        }

        // Every count is set before any job runs, devices and spaces first, since a listener with
        // nothing to mix finishes as soon as it is prepared.
        foreach (var device in listeners.Where(l => l.BoundDevice != null).GroupBy(l => l.BoundDevice))
            device.Key.PrepareMixing(device.Count());

        foreach (var space in spaces)
            space.PrepareMixing();

        var emptyMixerJobs = new List<EmptyMixerJob>();
        foreach (var listener in listeners)
        {
            var mixers = listener.MixerMappings.Values.Distinct().ToList();
            listener.PrepareMixing(tracks.GetValueOrDefault((listener, null)) + mixers.Count);

            foreach (var mixer in mixers)
            {
                listener.RegisterActiveMixer(mixer);
                var context = mixer.GetContext(listener);
                var mixerTracks = tracks.GetValueOrDefault((listener, mixer));
                if (mixerTracks == 0)
                    emptyMixerJobs.Add(new() { listener = listener, mixer = mixer });
                else
                    context.PrepareMixing(mixerTracks);
            }
        }

        var mixJobs = new ConcurrentBag<AudioMixJob>();
        Parallel.ForEach(renderJobs, job => RunRenderJob(job, mixJobs));
        Parallel.ForEach(emptyMixerJobs, job => job.mixer.GetContext(job.listener).PrepareMixing(0));
        Parallel.ForEach(mixJobs, RunMixJob);

        foreach (var job in renderJobs)
            job.listeners.Return();

        foreach (var listener in listeners)
            listener.CleanupOldMixers();

        DSP_Time += DeltaTime;
        RenderFinished?.Invoke(this);
    }

    private void RunRenderJob(AudioRenderJob job, ConcurrentBag<AudioMixJob> mixJobs)
    {
        var buffer = BufferPool.BorrowBuffer();
        buffer.Clear();
        job.output.Source.Read(buffer.Data.AsStereoBuffer(), this);

        for (int i = 0; i < job.listeners.Count; i++)
        {
            mixJobs.Add(new()
            {
                output = job.output,
                renderData = job.listeners[i],
                buffer = i == 0 ? buffer : buffer.Clone(this)
            });
        }
    }

    private static void RunMixJob(AudioMixJob job)
    {
        var context = job.output.GetContext(job.renderData.listener);
        context.UpdateParameters();
        context.ConsumeProcessAndMix(job.buffer, job.renderData.volume);
    }
}
