/*
 * Round-trips a SharedVideoHeader through a 64-byte buffer. It also checks the raw value stored at
 * byte 36, so the byte layout is fixed and not only self-consistent.
 */
using AndroidCam.Core.Sinks;
using Xunit;

namespace AndroidCam.Tests;

public class SharedVideoHeaderTests
{
    [Fact]
    public void WriteThenRead_ReturnsEqualHeader()
    {
        // 1382400 matches 1280 × 720 × 3 / 2, one NV12 frame at this size.
        var header = new SharedVideoHeader(0x4D414341, 1, 1280, 720, 30, 1, 1, 3, 1382400,
            VirtualCameraState.PrivacyPaused, 42, 123456789, 1382400, 0);
        var buffer = new byte[64];
        header.Write(buffer);
        Assert.Equal(header, SharedVideoHeader.Read(buffer));
        Assert.Equal(2u, BitConverter.ToUInt32(buffer, 36));
    }
}
