/*
 * What a platform supplies to the host: its display name, the ffmpeg hardware acceleration it
 * prefers (null for software), the folder that keeps presets, and a virtual camera sink.
 */
using AndroidCam.Core.Sinks;

namespace AndroidCam.Core.Platform;

public interface IPlatformAdapter
{
    string PlatformName { get; }
    string? PreferredHardwareAccel { get; }
    string PresetsDirectory { get; }
    IVirtualCameraSink CreateVirtualCameraSink();
}
