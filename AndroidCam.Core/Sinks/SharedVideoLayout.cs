/*
 * Describes shared memory for video frames: a 64-byte header followed by fixed-size slots, three
 * by default.
 */
namespace AndroidCam.Core.Sinks;

public static class SharedVideoLayout
{
    public const uint Magic = 0x4D41_4343; // 'CCAM' LE
    public const uint Version = 1;
    public const uint PixelFormatNv12 = 1;

    public const int HeaderSize = 64;
    public const int DefaultSlotCount = 3;
    public const int MaxSupportedWidth = 3840;
    public const int MaxSupportedHeight = 2160;
    /// <summary>
    /// NV12 uses 1.5 bytes per pixel, so one slot fits a 3840x2160 frame: 12,441,600 bytes.
    /// </summary>
    public const int DefaultSlotStride = MaxSupportedWidth * MaxSupportedHeight * 3 / 2;

    public const string DefaultMappingName = @"Local\AndroidCam_SharedVideo_v1";
    public const string GlobalMappingName = @"Global\AndroidCam_SharedVideo_v1";
    public const string DefaultSharedFilePath = @"C:\ProgramData\AndroidCam\shared_video.bin";

    /// <summary>
    /// Computed in long so that large slot counts or indexes do not overflow int. With the
    /// defaults, the total is 37,324,864 bytes and slot 1 starts at 12,441,664.
    /// </summary>
    public static long TotalSizeBytes(int slotCount = DefaultSlotCount, int slotStride = DefaultSlotStride)
        => HeaderSize + (long)slotCount * slotStride;

    public static long GetSlotOffset(int slotIndex, int slotStride = DefaultSlotStride)
        => HeaderSize + (long)slotIndex * slotStride;
}
