/*
 * Turns encoded video packets into decoded NV12 frames of a target size. StartAsync is called once,
 * with the codec taken from the first packet; every packet is then handed to SubmitPacketAsync.
 */
using AndroidCam.Core.Protocol;

namespace AndroidCam.Core.Video;

/// <summary>
/// Fps covers the last interval of about one second; the totals count since the start.
/// </summary>
public sealed record DecoderStats(double Fps, long TotalFrames, long TotalPackets);

public interface IVideoDecoder : IAsyncDisposable
{
    Task StartAsync(
        int targetWidth,
        int targetHeight,
        VideoCodecId codecId,
        Func<DecodedFrame, CancellationToken, Task> onFrame,
        Action<DecoderStats> onStats,
        CancellationToken ct);

    Task SubmitPacketAsync(VideoPacket packet, CancellationToken ct);
}
