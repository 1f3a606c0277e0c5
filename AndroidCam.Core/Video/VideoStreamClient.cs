/*
 * Connects to a TCP video source and reads packets made of a 16-byte header and a payload. Each
 * packet is passed to a callback, and roughly once per second frame rate, bitrate and arrival gaps
 * are reported. Reading stops cleanly on cancellation or when the peer closes the connection.
 */
using System.Diagnostics;
using System.Net.Sockets;
using AndroidCam.Core.Protocol;
using AndroidCam.Core.Sinks;

namespace AndroidCam.Core.Video;

public sealed record VideoReceiveStats(
    double Fps,
    double BitrateMbps,
    long TotalFrames,
    double AverageInterArrivalMs);

public sealed class VideoStreamClient
{
    public async Task ReceiveAsync(
        string host,
        int port,
        Func<VideoPacket, CancellationToken, ValueTask> onPacket,
        Action<VideoReceiveStats>? onStats = null,
        CancellationToken cancellationToken = default)
    {
        using var client = new TcpClient { NoDelay = true, ReceiveBufferSize = 262_144 };
        await client.ConnectAsync(host, port, cancellationToken);
        using var stream = client.GetStream();

        var headerBuffer = new byte[VideoPacketHeader.Size];
        var statsWatch = Stopwatch.StartNew();
        long intervalFrames = 0;
        long intervalBytes = 0;
        long totalFrames = 0;
        long lastFrameTicks = 0;
        double interArrivalSumMs = 0;
        long interArrivalSamples = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            if (!await ReadExactAsync(stream, headerBuffer, cancellationToken))
                break;

            var header = VideoPacketHeader.Read(headerBuffer);
            // The payload is capped at one shared-memory slot, 12,441,600 bytes. A larger size
            // ends the receive loop with an exception.
            if (header.PayloadSize > (uint)SharedVideoLayout.DefaultSlotStride)
                throw new InvalidDataException($"Video packet payload size {header.PayloadSize} exceeds the supported maximum of {SharedVideoLayout.DefaultSlotStride} bytes.");

            var payload = new byte[(int)header.PayloadSize];
            if (header.PayloadSize > 0)
            {
                if (!await ReadExactAsync(stream, payload, cancellationToken))
                    break;
            }

            var nowTicks = Stopwatch.GetTimestamp();
            var packet = new VideoPacket(header, payload, nowTicks);
            // The callback is awaited before the next read, so a slow consumer slows down reading
            // from the socket.
            await onPacket(packet, cancellationToken);

            // Config packets count toward bytes but not frames. A `lastFrameTicks` of zero means
            // no earlier frame to measure a gap from.
            if ((header.Flags & VideoPacketFlags.Config) == 0)
            {
                intervalFrames++;
                totalFrames++;
                if (lastFrameTicks > 0)
                {
                    var deltaMs = (nowTicks - lastFrameTicks) * 1000.0 / Stopwatch.Frequency;
                    interArrivalSumMs += deltaMs;
                    interArrivalSamples++;
                }

                lastFrameTicks = nowTicks;
            }

            intervalBytes += VideoPacketHeader.Size + header.PayloadSize;

            if (statsWatch.ElapsedMilliseconds >= 1000)
            {
                // Example: 30 frames and 500,000 bytes in 1.0 s give 30 fps and 4.0 Mbps.
                // `TotalFrames` is cumulative, while the other values cover only the last
                // interval.
                var seconds = statsWatch.Elapsed.TotalSeconds;
                var fps = intervalFrames / seconds;
                var mbps = (intervalBytes * 8.0) / (seconds * 1_000_000.0);
                var avgMs = interArrivalSamples > 0 ? interArrivalSumMs / interArrivalSamples : 0;
                onStats?.Invoke(new VideoReceiveStats(fps, mbps, totalFrames, avgMs));
                intervalFrames = 0;
                intervalBytes = 0;
                interArrivalSumMs = 0;
                interArrivalSamples = 0;
                statsWatch.Restart();
            }
        }
    }

    private static async Task<bool> ReadExactAsync(NetworkStream stream, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < destination.Length)
        {
            // Returns false when the stream ends before the buffer is full, including partway
            // through a header or payload.
            var current = await stream.ReadAsync(destination[totalRead..], cancellationToken);
            if (current == 0)
                return false;
            totalRead += current;
        }

        return true;
    }
}
