/*
 * A camera sink whose every member completes at once and does nothing, so callers can open, write,
 * change state and close without producing output.
 */
using AndroidCam.Core.Video;

namespace AndroidCam.Core.Sinks;

public sealed class NullVirtualCameraSink : IVirtualCameraSink
{
    public string Name => "NullSink";

    public Task OpenAsync(int width, int height, int fps, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public ValueTask WriteFrameAsync(DecodedFrame frame, CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;

    public Task SetStateAsync(VirtualCameraState state, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task CloseAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
