namespace AndroidCam.Core.Protocol;

/// <summary>
/// Represents a complete video packet consisting of a header and an encoded NAL payload.
/// </summary>
public sealed record VideoPacket(
    VideoPacketHeader Header,
    byte[] Payload,
    long ReceivedTimestampTicks);
