/*
 * Supplies defaults for systems with no dedicated adapter, checking the running OS each time a
 * property is read: a display name, a hardware-acceleration name, a presets folder under the
 * user's application-data folder, and a virtual camera sink.
 */
using System.Runtime.InteropServices;
using AndroidCam.Core.Sinks;

namespace AndroidCam.Core.Platform;

/// <summary>
/// Fallback adapter used on platforms where no dedicated adapter exists. Provides sensible
/// defaults but no virtual camera output.
/// </summary>
public sealed class GenericPlatformAdapter : IPlatformAdapter
{
    public string PlatformName
    {
        get
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "Linux";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "macOS";
            }

            // Systems other than Linux and macOS report the runtime's own OS description.
            return RuntimeInformation.OSDescription;
        }
    }

    public string? PreferredHardwareAccel
    {
        get
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "videotoolbox";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "vaapi";
            }

            // On other systems no acceleration name is offered.
            return null;
        }
    }

    public string PresetsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AndroidCam",
        "presets");

    public IVirtualCameraSink CreateVirtualCameraSink() => new NullVirtualCameraSink();
}
