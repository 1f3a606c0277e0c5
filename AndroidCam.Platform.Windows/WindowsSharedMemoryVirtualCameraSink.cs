/*
 * Publishes NV12 frames to a memory mapping for a virtual camera reader, and can register the
 * Media Foundation camera that exposes them. OpenAsync must run first: it builds the disconnected
 * and privacy slates, opens the mapping and writes the disconnected slate. WriteFrameAsync and
 * SetStateAsync then pass buffers to WriteBufferLocked, which fills the next slot of a ring and
 * rewrites the 64-byte header at offset zero. Every public write and state change holds
 * _writeLock. CloseAsync leaves the disconnected slate in place before it releases the activator,
 * the view and the mapping.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using AndroidCam.Core.Sinks;
using AndroidCam.Core.Video;

namespace AndroidCam.Platform.Windows
{
    [SupportedOSPlatform("windows")]
    public sealed class WindowsSharedMemoryVirtualCameraSink : IVirtualCameraSink
    {
        private readonly string? _explicitMappingName;
        private readonly int _slotCount;
        private readonly int _slotStride;
        private readonly bool _activateVirtualCamera;

        private WindowsVirtualCameraActivator? _activator;
        private MemoryMappedFile? _mmf;
        private MemoryMappedViewAccessor? _accessor;
        /// <summary>
        /// Number of the last frame written; the next write adds one to it to pick its slot and
        /// stamps that number in the header.
        /// </summary>
        private ulong _frameIndex;
        /// <summary>
        /// Name or file path that the mapping was opened under; until OpenAsync succeeds it holds
        /// the local name.
        /// </summary>
        private string _activeMappingName = SharedVideoLayout.DefaultMappingName;
        private VirtualCameraState _state = VirtualCameraState.Disconnected;

        private int _width = 1920;
        private int _height = 1080;
        private int _fps = 60;

        private byte[] _disconnectedSlate = Array.Empty<byte>();
        private byte[] _privacySlate = Array.Empty<byte>();
        private readonly object _writeLock = new();

        public WindowsSharedMemoryVirtualCameraSink(
            string? mappingName = null,
            int slotCount = SharedVideoLayout.DefaultSlotCount,
            int slotStride = SharedVideoLayout.DefaultSlotStride,
            bool activateVirtualCamera = true)
        {
            _explicitMappingName = mappingName;
            _slotCount = slotCount;
            _slotStride = slotStride;
            _activateVirtualCamera = activateVirtualCamera;
        }

        public string Name
        {
            get
            {
                var activator = _activator;
                var status = activator?.IsActive == true ? "MF Active" : "SharedMem Only";
                return $"Windows Media Foundation ({_activeMappingName}, {status})";
            }
        }

        public string MappingName => _activeMappingName;

        public Task OpenAsync(int width, int height, int fps, CancellationToken cancellationToken = default)
        {
            lock (_writeLock)
            {
                _width = width;
                _height = height;
                // Rates below 1 are stored as 1, so fps 0 becomes 1.
                _fps = Math.Max(fps, 1);
                _disconnectedSlate = Nv12SlateGenerator.CreateSlate(_width, _height, VirtualCameraState.Disconnected);
                _privacySlate = Nv12SlateGenerator.CreateSlate(_width, _height, VirtualCameraState.PrivacyPaused);

                // The size depends only on slot count and stride, not on resolution, so any later
                // frame fits if it is no longer than one stride.
                var mappingSize = SharedVideoLayout.TotalSizeBytes(_slotCount, _slotStride);
                var (mmf, activeName) = OpenMemoryMappedFile(_explicitMappingName, mappingSize);
                _mmf = mmf;
                _activeMappingName = activeName;

                _accessor = _mmf.CreateViewAccessor(
                    0,
                    mappingSize,
                    MemoryMappedFileAccess.ReadWrite);

                // Readers see a placeholder instead of an empty buffer before the first decoded
                // frame arrives.
                WriteBufferLocked(_disconnectedSlate, _width, _height, VirtualCameraState.Disconnected);

                if (_activateVirtualCamera)
                {
                    _activator = new WindowsVirtualCameraActivator();
                    // A failed start only logs; the mapping still works and Name reports SharedMem
                    // Only.
                    if (!_activator.TryStart() && !string.IsNullOrEmpty(_activator.LastStatusMessage))
                    {
                        Console.WriteLine($"[VirtualCam] {_activator.LastStatusMessage}");
                    }
                }
            }
            return Task.CompletedTask;
        }

        public ValueTask WriteFrameAsync(DecodedFrame frame, CancellationToken cancellationToken = default)
        {
            lock (_writeLock)
            {
                if (_accessor == null) return ValueTask.CompletedTask;

                if (_state == VirtualCameraState.PrivacyPaused)
                    return ValueTask.CompletedTask; // Drop frames during privacy

                // Slates are rebuilt at the new size so that later privacy or disconnect
                // placeholders match the stream.
                if (frame.Width != _width || frame.Height != _height)
                {
                    _width = frame.Width;
                    _height = frame.Height;
                    _disconnectedSlate = Nv12SlateGenerator.CreateSlate(_width, _height, VirtualCameraState.Disconnected);
                    _privacySlate = Nv12SlateGenerator.CreateSlate(_width, _height, VirtualCameraState.PrivacyPaused);
                }

                // An accepted frame moves any state other than PrivacyPaused to Streaming, so resuming
                // after Disconnected needs no separate state call.
                _state = VirtualCameraState.Streaming;
                WriteBufferLocked(frame.Data, frame.Width, frame.Height, VirtualCameraState.Streaming);
            }
            return ValueTask.CompletedTask;
        }

        public Task SetStateAsync(VirtualCameraState state, CancellationToken cancellationToken = default)
        {
            lock (_writeLock)
            {
                _state = state;
                if (_accessor == null) return Task.CompletedTask;

                // Streaming writes nothing here; the next frame replaces the slate. Leaving
                // PrivacyPaused needs this call, because WriteFrameAsync drops frames while in PrivacyPaused.
                if (state == VirtualCameraState.PrivacyPaused)
                {
                    WriteBufferLocked(_privacySlate, _width, _height, VirtualCameraState.PrivacyPaused);
                }
                else if (state == VirtualCameraState.Disconnected)
                {
                    WriteBufferLocked(_disconnectedSlate, _width, _height, VirtualCameraState.Disconnected);
                }
            }
            return Task.CompletedTask;
        }

        public Task CloseAsync(CancellationToken cancellationToken = default)
        {
            lock (_writeLock)
            {
                // Readers that are still attached are left on the disconnected placeholder instead
                // of a frozen last frame; this is skipped if the sink was never opened.
                if (_accessor != null && _disconnectedSlate.Length > 0)
                {
                    WriteBufferLocked(_disconnectedSlate, _width, _height, VirtualCameraState.Disconnected);
                }

                // The activator goes first, then the view before the mapping it came from; nulling
                // the fields makes a repeated call, such as the one from DisposeAsync, do nothing
                // more.
                _activator?.Dispose();
                _activator = null;

                _accessor?.Dispose();
                _accessor = null;

                _mmf?.Dispose();
                _mmf = null;
            }
            return Task.CompletedTask;
        }

        public async ValueTask DisposeAsync()
        {
            await CloseAsync();
        }

        /// <summary>
        /// If a name is given, only that name is used. Otherwise it tries a file under ProgramData,
        /// then the Global named mapping, then the Local one, and returns the first that opens
        /// together with the name or path a reader should use.
        /// </summary>
        private static (MemoryMappedFile Mmf, string Name) OpenMemoryMappedFile(string? explicitName, long capacity)
        {
            if (!string.IsNullOrWhiteSpace(explicitName))
            {
                var mmf = MemoryMappedFile.CreateOrOpen(explicitName, capacity, MemoryMappedFileAccess.ReadWrite);
                return (mmf, explicitName);
            }


            try
            {
                var fileMapDir = Path.GetDirectoryName(SharedVideoLayout.DefaultSharedFilePath);
                if (!string.IsNullOrWhiteSpace(fileMapDir))
                {
                    Directory.CreateDirectory(fileMapDir);
                }

                var fs = new FileStream(
                    SharedVideoLayout.DefaultSharedFilePath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                if (fs.Length < capacity)
                    fs.SetLength(capacity);

                // No map name is set, so readers must open this file, whose path is returned as
                // the name; leaveOpen false lets disposing the mapping close the stream.
                var mmf = MemoryMappedFile.CreateFromFile(
                    fs,
                    mapName: null,
                    capacity: capacity,
                    MemoryMappedFileAccess.ReadWrite,
                    HandleInheritability.None,
                    leaveOpen: false);

                return (mmf, SharedVideoLayout.DefaultSharedFilePath);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                // Fall back to a named mapping
            }

            // Creating an object in the Global namespace can be refused for a process that lacks
            // the required privilege, and then the per-session Local name is used.
            try
            {
                var mmf = MemoryMappedFile.CreateOrOpen(SharedVideoLayout.GlobalMappingName, capacity, MemoryMappedFileAccess.ReadWrite);
                return (mmf, SharedVideoLayout.GlobalMappingName);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is IOException)
            {
                var mmf = MemoryMappedFile.CreateOrOpen(SharedVideoLayout.DefaultMappingName, capacity, MemoryMappedFileAccess.ReadWrite);
                return (mmf, SharedVideoLayout.DefaultMappingName);
            }
        }

        private void WriteBufferLocked(byte[] nv12Data, int width, int height, VirtualCameraState state)
        {
            // Empty buffers and frames larger than one slot are skipped without error, which
            // leaves the previous frame in place.
            if (_accessor == null || nv12Data.Length == 0 || nv12Data.Length > _slotStride) return;

            // Slots rotate by frame number: with three slots, frames 1, 2, 3 and 4 land in slots
            // 1, 2, 0 and 1, so with more than one slot the slot being written differs from the
            // one the header currently names.
            var nextFrame = _frameIndex + 1;
            var slotIndex = (int)(nextFrame % (ulong)_slotCount);
            var slotOffset = SharedVideoLayout.GetSlotOffset(slotIndex, _slotStride);

            // The payload is copied before the header, so when the header names a slot, that
            // slot's bytes are already written.
            _accessor.WriteArray(slotOffset, nv12Data, 0, nv12Data.Length);

            // Converts Stopwatch ticks to 100-nanosecond units: at a frequency of 10,000,000 the
            // value is unchanged, and at 1,000,000 each tick becomes 10 units.
            var ticks100Ns = (ulong)(Stopwatch.GetTimestamp() * 10_000_000d / Stopwatch.Frequency);
            var header = new SharedVideoHeader(
                Magic: 0x4D414341,
                Version: SharedVideoLayout.Version,
                Width: (uint)width,
                Height: (uint)height,
                FpsNum: (uint)_fps,
                PixelFormat: SharedVideoLayout.PixelFormatNv12,
                FpsDen: 1,
                SlotCount: (uint)_slotCount,
                SlotStride: (uint)_slotStride,
                State: state,
                FrameIndex: nextFrame,
                TimestampHns: ticks100Ns,
                ActiveDataSize: (uint)nv12Data.Length,
                Reserved: 0);

            var headerBytes = new byte[SharedVideoLayout.HeaderSize];
            header.Write(headerBytes);
            _accessor.WriteArray(0, headerBytes, 0, headerBytes.Length);
            _accessor.Flush();
            _frameIndex = nextFrame;
        }
    }
}
