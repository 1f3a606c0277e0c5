/*
 * Flag and codec bytes of VideoPacketHeader, with the values its layout comment gives.
 */
namespace AndroidCam.Core.Protocol;

[Flags]
public enum VideoPacketFlags : byte
{
    None = 0,
    Keyframe = 1,
    Config = 2,
    Preview = 4,
}

public enum VideoCodecId : byte
{
    None = 0,
    H264 = 1,
    Hevc = 2,
    Av1 = 3,
}
