/*
 * A virtual camera output: opened once at a size and rate, fed decoded NV12 frames, switched
 * between its states (which decide the slate it shows) and closed. The state's number is what
 * SharedVideoHeader stores at offset 36.
 */
using AndroidCam.Core.Video;

namespace AndroidCam.Core.Sinks;

public enum VirtualCameraState : uint
{
    Disconnected = 0,
    Streaming = 1,
    PrivacyPaused = 2,
}

public interface IVirtualCameraSink : IAsyncDisposable
{
    string Name { get; }
    Task OpenAsync(int width, int height, int fps, CancellationToken cancellationToken = default);
    ValueTask WriteFrameAsync(DecodedFrame frame, CancellationToken cancellationToken = default);
    Task SetStateAsync(VirtualCameraState state, CancellationToken cancellationToken = default);
    Task CloseAsync(CancellationToken cancellationToken = default);
}
