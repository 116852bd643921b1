namespace Awwdio;

/// <summary>
/// Implemented by a class that is capable of being bound to a <see cref="Listener"/>
/// </summary>
public interface IAudioDeviceOutput
{
    /// <summary>
    /// Called after an audio frame was rendered
    /// </summary>
    /// <param name="buffer">The buffer for the frame</param>
    /// <param name="dspTime">The AudioSystem provided time to sync against</param>
    void AudioFrameRendered(float[] buffer, double dspTime);
}
