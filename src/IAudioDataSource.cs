/*
 * Sources report whether active and their channel count, and fill generic sample spans.
 */
using Elements.Assets;

namespace Awwdio;

public interface IAudioDataSource
{
    bool IsActive { get; }
    int ChannelCount { get; }

    void Read<S>(Span<S> buffer, AudioSimulator system) where S : unmanaged, IAudioSample<S>;
}
