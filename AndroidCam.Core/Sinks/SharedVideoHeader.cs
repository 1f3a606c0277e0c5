/*
 * Converts the 64-byte shared-memory header to and from a record using fixed little-endian
 * offsets, so both processes agree on the layout whatever the host byte order. Read decodes a span
 * into a new record, and Write encodes the record's fields back at the same offsets. The two must
 * keep identical offsets for a round trip to return equal values. Fields fill offsets 0 through 63
 * with no gaps: ten 4-byte values, two 8-byte values at 40 and 48, then two 4-byte values at 56
 * and 60.
 */
using System.Buffers.Binary;

namespace AndroidCam.Core.Sinks;

/// <summary>
/// Little-endian 64-byte header shared by the Windows virtual-camera ring buffers.
/// </summary>
public readonly record struct SharedVideoHeader(
    uint Magic,
    uint Version,
    uint Width,
    uint Height,
    uint FpsNum,
    uint FpsDen,
    uint PixelFormat,
    uint SlotCount,
    uint SlotStride,
    VirtualCameraState State,
    ulong FrameIndex,
    ulong TimestampHns,
    uint ActiveDataSize,
    uint Reserved) {
    /// <summary>
    /// Reads only the first 64 bytes, so a longer buffer is accepted and its extra bytes are
    /// ignored.
    /// </summary>
    public static SharedVideoHeader Read(ReadOnlySpan<byte> buffer) {
        if (buffer.Length < SharedVideoLayout.HeaderSize) {
            throw new ArgumentException($"Buffer must be at least {SharedVideoLayout.HeaderSize} bytes.", nameof(buffer));
        }

        // State is cast from the raw 32-bit value with no check that it names a defined member, so
        // an unknown number becomes an undefined enum value.
        return new SharedVideoHeader(
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(0, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(4, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(8, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(12, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(16, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(20, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(24, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(28, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(32, 4)),
            (VirtualCameraState)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(36, 4)),
            BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(40, 8)),
            BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(48, 8)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(56, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(60, 4)));
    }

    /// <summary>
    /// The length check runs before any write, so a short buffer is left unchanged; bytes past 63
    /// are never touched.
    /// </summary>
    public void Write(Span<byte> buffer) {
        if (buffer.Length < SharedVideoLayout.HeaderSize) {
            throw new ArgumentException($"Buffer must be at least {SharedVideoLayout.HeaderSize} bytes.", nameof(buffer));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(0, 4), Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(4, 4), Version);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(8, 4), Width);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(12, 4), Height);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(16, 4), FpsNum);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(20, 4), FpsDen);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(24, 4), PixelFormat);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(28, 4), SlotCount);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(32, 4), SlotStride);
        // State is stored as its numeric value, mirroring the cast in Read.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(36, 4), (uint)State);
        // FrameIndex and TimestampHns take 8 bytes each, which is why the fields after them start
        // at 56.
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.Slice(40, 8), FrameIndex);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.Slice(48, 8), TimestampHns);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(56, 4), ActiveDataSize);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(60, 4), Reserved);
    }
}
