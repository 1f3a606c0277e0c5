/*
 * Immutable record pairing a message type and protocol version with the sender's identity.
 */
namespace AndroidCam.Core.Protocol;

public sealed record HelloMessage(
    string Type,
    int ProtocolVersion,
    DeviceIdentity Device);
