/*
 * One decoded picture in NV12: a full-size luma plane followed by the interleaved half-size chroma
 * plane, Width * Height * 3 / 2 bytes in all.
 */
namespace AndroidCam.Core.Video;

public sealed record DecodedFrame(int Width, int Height, byte[] Data);
