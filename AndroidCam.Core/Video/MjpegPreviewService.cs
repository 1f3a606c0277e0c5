/*
 * Turns raw NV12 frames into a stream of JPEG images and hands each image to every current
 * subscriber. One ffmpeg process runs while at least one subscriber exists. A writer task feeds
 * frames to its stdin, a reader task cuts its stdout into separate JPEGs, and a third task drains
 * stderr. SubmitFrameAsync starts the process lazily, and restarts it when the frame size changes.
 * Unsubscribe stops it when the last subscriber leaves. Process, input channel and cancellation
 * source are created and torn down together under `_sync`.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;

namespace AndroidCam.Core.Video;

public sealed class MjpegPreviewService : IAsyncDisposable
{
    private readonly string _ffmpegPath;
    private Process? _process;
    private Channel<byte[]>? _inputChannel;
    private CancellationTokenSource? _workerCts;
    private Task? _writerTask;
    private Task? _readerTask;
    /// <summary>
    /// Last frame size seen, kept even with no subscribers, so a later Subscribe can start ffmpeg
    /// at once with the right size.
    /// </summary>
    private int _activeWidth;
    private int _activeHeight;
    /// <summary>
    /// Each subscriber holds only its two newest JPEGs. Older ones are dropped rather than blocking
    /// the reader task.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Channel<byte[]>> _subscribers = new();
    private readonly object _sync = new();

    public MjpegPreviewService(string? ffmpegPath = null)
    {
        _ffmpegPath = ffmpegPath ?? FfmpegLocator.FindFfmpegExecutable();
    }

    public bool HasSubscribers => !_subscribers.IsEmpty;

    public (Guid Id, ChannelReader<byte[]> Reader) Subscribe()
    {
        var id = Guid.NewGuid();
        var ch = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        _subscribers[id] = ch;
        // When no frame has arrived yet, the size is still zero and startup waits for the first
        // SubmitFrameAsync.
        if (_activeWidth > 0 && _activeHeight > 0)
            EnsureStarted(_activeWidth, _activeHeight);
        return (id, ch.Reader);
    }

    public void Unsubscribe(Guid id)
    {
        // Completing the writer ends the subscriber's ReadAllAsync loop. When the last subscriber
        // leaves, ffmpeg is stopped.
        if (_subscribers.TryRemove(id, out var ch))
            ch.Writer.TryComplete();
        if (_subscribers.IsEmpty)
            StopProcess();
    }

    public ValueTask SubmitFrameAsync(DecodedFrame frame, CancellationToken cancellationToken = default)
    {
        // With nobody watching, the frame is not encoded at all. Only its size is recorded.
        if (_subscribers.IsEmpty)
        {
            _activeWidth = frame.Width;
            _activeHeight = frame.Height;
            return ValueTask.CompletedTask;
        }

        // The size is passed to ffmpeg on its command line, so a new size requires a new process.
        // The next line starts it.
        if (_activeWidth != frame.Width || _activeHeight != frame.Height)
        {
            _activeWidth = frame.Width;
            _activeHeight = frame.Height;
            StopProcess();
        }

        EnsureStarted(frame.Width, frame.Height);
        // The input channel holds two frames and drops the oldest, so a lagging ffmpeg loses
        // frames instead of stalling the caller.
        _inputChannel?.Writer.TryWrite(frame.Data);
        return ValueTask.CompletedTask;
    }

    public void ResetStream()
    {
        StopProcess();
    }

    public ValueTask DisposeAsync()
    {
        foreach (var (_, ch) in _subscribers)
            ch.Writer.TryComplete();
        _subscribers.Clear();
        StopProcess();
        return ValueTask.CompletedTask;
    }

    private void EnsureStarted(int width, int height)
    {
        lock (_sync)
        {
            // A process that has exited falls through, is torn down with its channel and token,
            // and is replaced by a fresh one.
            if (_process is { HasExited: false })
                return;
            StopProcess();

            var startInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            startInfo.ArgumentList.Add("-hide_banner");
            startInfo.ArgumentList.Add("-loglevel");
            startInfo.ArgumentList.Add("quiet");
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add("rawvideo");
            startInfo.ArgumentList.Add("-pix_fmt");
            startInfo.ArgumentList.Add("nv12");
            startInfo.ArgumentList.Add("-s");
            startInfo.ArgumentList.Add($"{width}x{height}");
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add("pipe:0");
            startInfo.ArgumentList.Add("-vf");
            // Shrinks to fit inside 960x960 with the aspect ratio kept and even sides. For
            // example, 1920x1080 becomes 960x540, and smaller input is left as is.
            startInfo.ArgumentList.Add("scale=w=960:h=960:force_original_aspect_ratio=decrease:force_divisible_by=2");
            startInfo.ArgumentList.Add("-fps_mode");
            startInfo.ArgumentList.Add("passthrough");
            startInfo.ArgumentList.Add("-flush_packets");
            startInfo.ArgumentList.Add("1");
            startInfo.ArgumentList.Add("-q:v");
            startInfo.ArgumentList.Add("7");
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add("mjpeg");
            startInfo.ArgumentList.Add("pipe:1");

            var process = new Process { StartInfo = startInfo };
            process.Start();
            _process = process;

            var ch = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
            });
            _inputChannel = ch;

            _workerCts = new CancellationTokenSource();
            var token = _workerCts.Token;

            // All three tasks share one token, so StopProcess ends them together.
            _writerTask = Task.Run(() => WriteStdinAsync(process, ch.Reader, token), token);
            _readerTask = Task.Run(() => ReadJpegFramesAsync(process.StandardOutput.BaseStream, token), token);
            // Stderr is read and discarded so its pipe buffer cannot fill and block ffmpeg.
            _ = Task.Run(() => DrainStderrAsync(process.StandardError, token), token);
        }
    }

    private void StopProcess()
    {
        lock (_sync)
        {
            // The input channel is completed before cancelling, which ends the writer loop.
            // Subscribers are kept, so the next process keeps feeding them.
            _inputChannel?.Writer.TryComplete();
            _inputChannel = null;
            _workerCts?.Cancel();
            _workerCts?.Dispose();
            _workerCts = null;
            if (_process != null)
            {
                // Exceptions from Kill are swallowed, for example when the process exits between
                // the check and the kill.
                try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
                _process.Dispose();
                _process = null;
            }
        }
    }

    private static async Task WriteStdinAsync(Process process, ChannelReader<byte[]> reader, CancellationToken cancellationToken)
    {
        try
        {
            var stdin = process.StandardInput.BaseStream;
            await foreach (var nv12 in reader.ReadAllAsync(cancellationToken))
            {
                // Each frame is flushed right away so ffmpeg gets whole frames without waiting for
                // more data.
                if (process.HasExited) break;
                await stdin.WriteAsync(nv12, cancellationToken);
                await stdin.FlushAsync(cancellationToken);
            }
        }
        catch { }
    }

    private async Task ReadJpegFramesAsync(Stream stdout, CancellationToken cancellationToken)
    {
        var readBuffer = new byte[32768];
        var frameBuffer = new MemoryStream(131072);
        try
        {
            bool inFrame = false;
            byte prevByte = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                int read = await stdout.ReadAsync(readBuffer, cancellationToken);
                if (read == 0) break;

                // Scans for the JPEG start marker FF D8 and end marker FF D9. `prevByte` carries
                // across reads, so a marker split between two chunks is still found. Bytes outside
                // a frame are skipped.
                for (int i = 0; i < read; i++)
                {
                    var b = readBuffer[i];
                    if (!inFrame)
                    {
                        if (prevByte == 0xFF && b == 0xD8)
                        {
                            // A new start marker resets the buffer and begins a new image.
                            frameBuffer.SetLength(0);
                            frameBuffer.WriteByte(0xFF);
                            frameBuffer.WriteByte(0xD8);
                            inFrame = true;
                        }
                    }
                    else
                    {
                        frameBuffer.WriteByte(b);
                        // The first FF D9 after a start marker ends the image, which is then
                        // copied out and broadcast.
                        if (prevByte == 0xFF && b == 0xD9)
                        {
                            var jpeg = frameBuffer.ToArray();
                            BroadcastFrame(jpeg);
                            inFrame = false;
                        }
                    }
                    prevByte = b;
                }
            }
        }
        catch { }
        finally
        {
            frameBuffer.Dispose();
        }
    }

    private static async Task DrainStderrAsync(StreamReader stderr, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await stderr.ReadLineAsync(cancellationToken);
                if (line == null) break;
            }
        }
        catch { }
    }

    private void BroadcastFrame(byte[] jpeg)
    {
        // Every subscriber receives the same array instance.
        foreach (var (_, ch) in _subscribers)
            ch.Writer.TryWrite(jpeg);
    }
}
