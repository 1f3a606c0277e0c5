/*
 * Callers must give the camera, size and frame rate, while the encoding settings have defaults.
 */
namespace AndroidCam.Core.Protocol;

public sealed record ConfigureStreamRequest(
    string CameraId,
    int Width,
    int Height,
    int Fps,
    string Codec = "h264",
    int BitrateBps = 18_000_000,
    int KeyframeIntervalSec = 2);
