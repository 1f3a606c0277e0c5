/*
 * Decodes with an ffmpeg process: packet payloads go to its stdin as a raw elementary stream of the
 * packet's codec, an optional -hwaccel and -vf filter apply, and stdout carries raw NV12 frames
 * scaled to the target size. A reader task cuts stdout into whole frames, hands each to onFrame and
 * reports stats about once a second; a second task drains stderr so its pipe never fills.
 */
using System.Diagnostics;
using AndroidCam.Core.Protocol;

namespace AndroidCam.Core.Video;

public sealed class FfmpegProcessVideoDecoder : IVideoDecoder
{
    private readonly string _ffmpegPath;
    private readonly string? _hardwareAccel;
    private readonly string? _vfExpr;
    private readonly CancellationTokenSource _cts = new();
    private Process? _process;
    private Task? _readerTask;
    private long _totalPackets;

    public FfmpegProcessVideoDecoder(string? ffmpegPath, string? hardwareAccel, string? vfExpr)
    {
        _ffmpegPath = ffmpegPath ?? FfmpegLocator.FindFfmpegExecutable();
        _hardwareAccel = hardwareAccel;
        _vfExpr = vfExpr;
    }

    public Task StartAsync(
        int targetWidth,
        int targetHeight,
        VideoCodecId codecId,
        Func<DecodedFrame, CancellationToken, Task> onFrame,
        Action<DecoderStats> onStats,
        CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = _ffmpegPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-fflags", "nobuffer", "-flags", "low_delay" })
            startInfo.ArgumentList.Add(arg);
        if (!string.IsNullOrEmpty(_hardwareAccel))
        {
            startInfo.ArgumentList.Add("-hwaccel");
            startInfo.ArgumentList.Add(_hardwareAccel);
        }

        startInfo.ArgumentList.Add("-f");
        startInfo.ArgumentList.Add(codecId switch
        {
            VideoCodecId.Hevc => "hevc",
            VideoCodecId.Av1 => "obu",
            _ => "h264",
        });
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add("pipe:0");
        if (!string.IsNullOrEmpty(_vfExpr))
        {
            startInfo.ArgumentList.Add("-vf");
            startInfo.ArgumentList.Add(_vfExpr);
        }

        foreach (var arg in new[] { "-f", "rawvideo", "-pix_fmt", "nv12", "-s", $"{targetWidth}x{targetHeight}", "pipe:1" })
            startInfo.ArgumentList.Add(arg);

        var process = new Process { StartInfo = startInfo };
        process.Start();
        _process = process;

        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token).Token;
        _readerTask = Task.Run(() => ReadFramesAsync(process.StandardOutput.BaseStream, targetWidth, targetHeight, onFrame, onStats, linked), linked);
        _ = Task.Run(async () =>
        {
            try { while (await process.StandardError.ReadLineAsync(linked) is not null) { } } catch { }
        }, linked);
        return Task.CompletedTask;
    }

    public async Task SubmitPacketAsync(VideoPacket packet, CancellationToken ct)
    {
        if (_process is null || _process.HasExited || packet.Payload.Length == 0) return;
        Interlocked.Increment(ref _totalPackets);
        var stdin = _process.StandardInput.BaseStream;
        await stdin.WriteAsync(packet.Payload, ct);
        await stdin.FlushAsync(ct);
    }

    private async Task ReadFramesAsync(
        Stream stdout,
        int width,
        int height,
        Func<DecodedFrame, CancellationToken, Task> onFrame,
        Action<DecoderStats> onStats,
        CancellationToken ct)
    {
        var frameSize = width * height * 3 / 2;
        var statsWatch = Stopwatch.StartNew();
        long intervalFrames = 0;
        long totalFrames = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Each frame gets its own array, since the sink and the preview may keep it.
                var data = new byte[frameSize];
                await stdout.ReadExactlyAsync(data, ct);
                intervalFrames++;
                totalFrames++;
                await onFrame(new DecodedFrame(width, height, data), ct);

                if (statsWatch.ElapsedMilliseconds >= 1000)
                {
                    onStats(new DecoderStats(intervalFrames / statsWatch.Elapsed.TotalSeconds, totalFrames, Interlocked.Read(ref _totalPackets)));
                    intervalFrames = 0;
                    statsWatch.Restart();
                }
            }
        }
        catch
        {
            // The process ended, a partial frame was left at the end, or the session was cancelled.
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_process is not null)
        {
            try { _process.StandardInput.Close(); } catch { }
            try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
        }

        if (_readerTask is not null)
        {
            try { await _readerTask; } catch { }
        }

        _process?.Dispose();
        _cts.Dispose();
    }
}
