/*
 * Supplies Linux platform settings and a virtual camera sink that writes raw NV12 frames into a
 * v4l2loopback device node. The adapter creates a new sink on each call. The sink opens the
 * device, sets its format by ioctl, then writes either decoded frames or prebuilt placeholder
 * slates. Every public sink method takes the same lock, so the size, slates, state and stream
 * change together. If the device is absent or fails to open, the stream stays null and every later
 * write does nothing.
 */
using AndroidCam.Core.Platform;
using AndroidCam.Core.Sinks;
using AndroidCam.Core.Video;
using System.Runtime.InteropServices;

namespace AndroidCam.Platform.Linux
{
    /// <summary>
    /// Linux implementation of IPlatformAdapter.
    /// Uses v4l2loopback's VIDIOC_S_FMT ioctl to configure output dimensions
    /// before streaming starts.
    ///
    /// Setup: modprobe v4l2loopback video_nr=10 card_label="AndroidCam" exclusive_caps=1
    /// The device name can be overridden via environment variable: ANDROIDCAM_V4L2_DEVICE
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public sealed class LinuxPlatformAdapter : IPlatformAdapter
    {
        public string PlatformName => "Linux";
        public string PreferredHardwareAccel => "vaapi";

        /// <summary>
        /// The path sits under the user's application data folder, and nothing here creates the
        /// folder.
        /// </summary>
        public string PresetsDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AndroidCam", "presets");

        public IVirtualCameraSink CreateVirtualCameraSink() => new LinuxV4l2LoopbackSink();
    }

    /// <summary>
    /// V4L2 loopback sink for Linux.
    ///
    ///   1. Uses VIDIOC_S_FMT ioctl to set output dimensions BEFORE streaming,
    ///      and again whenever the incoming frame size changes.
    ///   2. Manages the stream handle lifetime through IAsyncDisposable.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public sealed class LinuxV4l2LoopbackSink : IVirtualCameraSink, IAsyncDisposable
    {
        private readonly string _devicePath;
        private FileStream? _deviceStream;
        private readonly object _writeLock = new();
        /// <summary>
        /// These defaults hold only until OpenAsync or a frame of another size replaces them.
        /// </summary>
        private int _width = 1920;
        private int _height = 1080;
        /// <summary>
        /// Slates stay empty until OpenAsync builds them, and WriteBytesLocked skips empty arrays,
        /// so a state change before opening writes nothing.
        /// </summary>
        private byte[] _disconnectedSlate = Array.Empty<byte>();
        private byte[] _privacySlate = Array.Empty<byte>();
        /// <summary>
        /// WriteFrameAsync sets this to Streaming and SetStateAsync sets it to whatever is passed;
        /// PrivacyPaused stops frames from being written.
        /// </summary>
        private VirtualCameraState _state;

        // V4L2 ioctl constants
        private const uint V4l2BufTypeVideoOutput = 2;
        private const uint V4l2PixFmtNv12 = 0x3231564e; // 'NV12'
        private const uint V4l2FieldNone = 1;
        private const ulong VidiocSFmt = 0xC0D05605; // VIDIOC_S_FMT (64-bit)

        /// <summary>
        /// Mirrors the kernel's v4l2_format: the type word, then the format union at offset 8,
        /// filled here only with its pixel fields. The full 208 bytes are reserved so the ioctl
        /// stays within the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 208)]
        private struct V4l2Format
        {
            [FieldOffset(0)] public uint Type;
            [FieldOffset(8)] public uint Width;
            [FieldOffset(12)] public uint Height;
            [FieldOffset(16)] public uint PixelFormat;
            [FieldOffset(20)] public uint Field;
            [FieldOffset(24)] public uint BytesPerLine;
            [FieldOffset(28)] public uint SizeImage;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, ulong request, ref V4l2Format format);

        public LinuxV4l2LoopbackSink(string? devicePath = null)
        {
            // An explicit path wins, then the environment variable, then /dev/video10, which
            // matches video_nr=10 in the modprobe hint.
            _devicePath = devicePath
                ?? Environment.GetEnvironmentVariable("ANDROIDCAM_V4L2_DEVICE")
                ?? "/dev/video10";
        }

        /// <summary>
        /// Reports inactive whenever no stream is open, including after a failed open or a close.
        /// </summary>
        public string Name => _deviceStream is not null
            ? $"Linux v4l2loopback ({_devicePath})"
            : $"Linux v4l2loopback ({_devicePath}, inactive)";

        public Task OpenAsync(int width, int height, int fps, CancellationToken cancellationToken = default)
        {
            lock (_writeLock)
            {
                _width = width;
                _height = height;
                _disconnectedSlate = Nv12SlateGenerator.CreateSlate(_width, _height, VirtualCameraState.Disconnected);
                _privacySlate = Nv12SlateGenerator.CreateSlate(_width, _height, VirtualCameraState.PrivacyPaused);

                // A missing device is not an error: the sink stays inactive and later calls do
                // nothing.
                if (!File.Exists(_devicePath))
                {
                    Console.WriteLine($"[VirtualCam] Linux v4l2loopback device '{_devicePath}' not found. " +
                        $"Load with: sudo modprobe v4l2loopback video_nr=10 card_label=\"AndroidCam\" exclusive_caps=1");
                    return Task.CompletedTask;
                }

                try
                {
                    // ReadWrite sharing takes no exclusive lock, so other processes can keep the
                    // node open at the same time.
                    _deviceStream = new FileStream(
                        _devicePath,
                        FileMode.Open,
                        FileAccess.ReadWrite,
                        FileShare.ReadWrite);

                    // The format is set before the first write so readers see NV12 at this size,
                    // and the disconnected slate gives them a picture at once. A device that
                    // refuses the format is not opened.
                    if (!ConfigureFormatLocked(_width, _height))
                        throw new IOException("The device refused the NV12 format.");
                    WriteBytesLocked(_disconnectedSlate);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[VirtualCam] Could not open '{_devicePath}': {ex.Message}");
                    // Clearing a partly opened stream returns the sink to the inactive state that
                    // every other method checks.
                    _deviceStream?.Dispose();
                    _deviceStream = null;
                }
            }
            return Task.CompletedTask;
        }

        public ValueTask WriteFrameAsync(DecodedFrame frame, CancellationToken cancellationToken = default)
        {
            lock (_writeLock)
            {
                // In privacy mode frames are dropped, so the privacy slate written by
                // SetStateAsync stays shown.
                if (_deviceStream is null || _state == VirtualCameraState.PrivacyPaused)
                    return ValueTask.CompletedTask;

                // A size change, for example from 1920x1080 to 1280x720, rebuilds both slates and
                // resets the device format before the new frame is written. A size the driver
                // refuses, for example while a reader holds the device, drops the frame and is
                // tried again with the next one, so no frame is written under the old format.
                if (frame.Width != _width || frame.Height != _height)
                {
                    if (!ConfigureFormatLocked(frame.Width, frame.Height))
                        return ValueTask.CompletedTask;
                    _width = frame.Width;
                    _height = frame.Height;
                    _disconnectedSlate = Nv12SlateGenerator.CreateSlate(_width, _height, VirtualCameraState.Disconnected);
                    _privacySlate = Nv12SlateGenerator.CreateSlate(_width, _height, VirtualCameraState.PrivacyPaused);
                }

                _state = VirtualCameraState.Streaming;
                WriteBytesLocked(frame.Data);
            }

            return ValueTask.CompletedTask;
        }

        public Task SetStateAsync(VirtualCameraState state, CancellationToken cancellationToken = default)
        {
            lock (_writeLock)
            {
                // The state is kept even when no stream is open, so privacy mode still blocks
                // frames if a stream is opened later.
                _state = state;
                if (_deviceStream is null) return Task.CompletedTask;

                // Only these two states draw a slate; other states, such as Streaming, wait for
                // the next frame.
                if (state == VirtualCameraState.PrivacyPaused)
                    WriteBytesLocked(_privacySlate);
                else if (state == VirtualCameraState.Disconnected)
                    WriteBytesLocked(_disconnectedSlate);
            }
            return Task.CompletedTask;
        }

        public Task CloseAsync(CancellationToken cancellationToken = default)
        {
            lock (_writeLock)
            {
                // The device's last picture becomes the placeholder rather than a live frame. This
                // is skipped if OpenAsync never built the slates.
                if (_deviceStream is not null && _disconnectedSlate.Length > 0)
                    WriteBytesLocked(_disconnectedSlate);

                _deviceStream?.Dispose();
                _deviceStream = null;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A repeated close finds a null stream and does nothing more.
        /// </summary>
        public async ValueTask DisposeAsync() => await CloseAsync();

        private bool ConfigureFormatLocked(int width, int height)
        {
            if (_deviceStream is null) return false;

            // NV12 has a full-size luma plane of width bytes per row and a half-size interleaved
            // chroma plane. For 1920x1080 this gives BytesPerLine 1920 and SizeImage 1920*1080*3/2
            // = 3,110,400.
            var fmt = new V4l2Format
            {
                Type = V4l2BufTypeVideoOutput,
                Width = (uint)width,
                Height = (uint)height,
                PixelFormat = V4l2PixFmtNv12,
                Field = V4l2FieldNone,
                BytesPerLine = (uint)width,
                SizeImage = (uint)(width * height * 3 / 2),
            };

            // Uses the FileStream's own descriptor, so the format applies to the same open handle
            // that frames are written through. A plain file (ENOTTY, 25) has no format to set.
            return ioctl((int)_deviceStream.SafeFileHandle.DangerousGetHandle(), VidiocSFmt, ref fmt) == 0
                || Marshal.GetLastPInvokeError() == 25;
        }

        private void WriteBytesLocked(byte[] data)
        {
            // Callers already hold _writeLock. Empty data, such as a slate not yet built, writes
            // nothing.
            if (_deviceStream is null || data.Length == 0) return;
            try
            {
                _deviceStream.Write(data, 0, data.Length);
                // Flushing leaves no bytes of this image in the FileStream buffer before the next
                // call.
                _deviceStream.Flush();
            }
            catch (Exception ex)
            {
                // A failed write or flush, for example once the module is unloaded, leaves the
                // sink inactive instead of writing on into a broken stream.
                Console.WriteLine($"[VirtualCam] Writing to '{_devicePath}' failed: {ex.Message}");
                try { _deviceStream.Dispose(); } catch { }
                _deviceStream = null;
            }
        }
    }
}
