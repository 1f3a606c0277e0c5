/*
 * Parses and writes the 16-byte little-endian header that precedes each video packet's payload.
 * Read checks the buffer length, decodes each field at a fixed offset (0, 8, 12, 13, 14) and
 * rejects payload sizes above MaxPayloadSize. Write puts the fields back at the same offsets, so a
 * header written and then read comes back equal.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace AndroidCam.Core.Protocol;

/// <summary>
/// Fixed-size header for each video packet in the AndroidCam binary protocol.
/// Layout (Little-Endian):
/// - 8 bytes: PTS_us (unsigned 64-bit microseconds)
/// - 4 bytes: PayloadSize (unsigned 32-bit)
/// - 1 byte: Flags (bit 0: Keyframe, bit 1: ConfigOnly, bit 2: Preview)
/// - 1 byte: CodecId (0=None, 1=H264, 2=HEVC, 3=AV1)
/// - 2 bytes: Reserved (must be zero in Protocol v1, ignored by Windows)
/// </summary>
public readonly record struct VideoPacketHeader(
    ulong PtsUs,
    uint PayloadSize,
    VideoPacketFlags Flags,
    VideoCodecId CodecId,
    ushort Reserved)
{
    /// <summary>
    /// Equals the field widths summed, 8+4+1+1+2; both Read and Write check the buffer length
    /// against it.
    /// </summary>
    public const int Size = 16;

    /// <summary>
    /// Maximum allowed payload size per packet (16 MB) to prevent memory exhaustion.
    /// </summary>
    public const uint MaxPayloadSize = 16 * 1024 * 1024;

    public static VideoPacketHeader Read(ReadOnlySpan<byte> buffer)
    {
        // A longer buffer is accepted, and only its first 16 bytes are used.
        if (buffer.Length < Size)
        {
            throw new ArgumentException($"Header buffer must be at least {Size} bytes.", nameof(buffer));
        }

        ulong ptsUs = BinaryPrimitives.ReadUInt64LittleEndian(buffer[..8]);
        uint payloadSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(8, 4));
        // The flag and codec bytes are cast without a range check, so undefined values pass
        // through as they are.
        VideoPacketFlags flags = (VideoPacketFlags)buffer[12];
        VideoCodecId codecId = (VideoCodecId)buffer[13];
        ushort reserved = BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(14, 2));

        // All fields are decoded before this check. A size of exactly 16,777,216 passes, and
        // 16,777,217 throws.
        if (payloadSize > MaxPayloadSize)
        {
            throw new InvalidDataException($"Video packet payload size {payloadSize} exceeds maximum {MaxPayloadSize} bytes.");
        }

        return new VideoPacketHeader(
            ptsUs,
            payloadSize,
            flags,
            codecId,
            reserved);
    }

    /// <summary>
    /// Bytes past offset 15 are left as they were.
    /// </summary>
    public void Write(Span<byte> buffer)
    {
        if (buffer.Length < Size)
        {
            throw new ArgumentException($"Header buffer must be at least {Size} bytes.", nameof(buffer));
        }

        BinaryPrimitives.WriteUInt64LittleEndian(buffer[..8], PtsUs);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(8, 4), PayloadSize);
        buffer[12] = (byte)Flags;
        buffer[13] = (byte)CodecId;
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.Slice(14, 2), Reserved);
    }
}
