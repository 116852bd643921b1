using Elements.Assets;

namespace Awwdio;

/// <summary>
/// Renders a scripted scene frame by frame into a clip using a temporary space.
/// </summary>
public static class AudioClipRenderHelper
{
    /// <summary>
    /// A simple method to render batches of updates directly to an audio clip
    /// </summary>
    /// <param name="system">The system to render the clip from</param>
    /// <param name="lengthSeconds">The length of the resulting clip</param>
    /// <param name="onSetup">To be called at the beginning to set up all the necessary things in the render space</param>
    /// <param name="onUpdate">To be called every time the render space can update to simulate dynamic changes</param>
    /// <returns>The rendered result</returns>
    public static async Task<AudioX> RenderAudioClip(
        this AudioSimulator system,
        float lengthSeconds,
        Action<Listener, ChangesBatch> onSetup,
        Action<Listener, ChangesBatch> onUpdate)
    {
        var clip = new AudioX(system.ChannelConfiguration, system.SampleRate);

        var space = system.AddSpace();
        var listener = space.AddListener();
        var setupBatch = space.BeginChangesBatch();
        onSetup(listener, setupBatch);

        space.FinishChangesBatch(setupBatch);

        var taskCompletion = new TaskCompletionSource<bool>();

        system.RenderStarted += RenderStarted;
        system.RenderFinished += RenderFinished;

        system.RenderAudio();

        // Rendering continues through the event handlers until the clip is long enough.
        await taskCompletion.Task.ConfigureAwait(false);

        system.RenderStarted -= RenderStarted;
        system.RenderFinished -= RenderFinished;
        system.RemoveSpace(space);

        return clip;

        // Runs before every frame so the scene can change between frames.
        void RenderStarted(AudioSimulator _)
        {
            var batch = space.BeginChangesBatch();
            onUpdate(listener, batch);
            space.FinishChangesBatch(batch);
        }

        void RenderFinished(AudioSimulator _)
        {
            clip.WriteSamples(listener.CurrentBuffer);
            // Whole frames are written, so the clip may run up to one frame past lengthSeconds.
            if (clip.Duration < lengthSeconds)
            {
                system.RenderAudio();
                return;
            }

            taskCompletion.SetResult(true);
        }
    }
}
