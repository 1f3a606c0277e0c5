/*
 * Immutable record for one frame size and its highest frame rate, compared by value.
 */
namespace AndroidCam.Core.Protocol;

public sealed record ResolutionCapability(
    int Width,
    int Height,
    int MaxFps);
