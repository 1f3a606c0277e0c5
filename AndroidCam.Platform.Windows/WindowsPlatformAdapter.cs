/*
 * Supplies the Windows settings that the core code asks for: a platform name, the d3d11va
 * hardware-acceleration hint, a presets folder under the user's roaming application data, and a
 * shared-memory virtual camera sink.
 */
using System;
using System.Runtime.Versioning;
using AndroidCam.Core.Platform;
using AndroidCam.Core.Sinks;

namespace AndroidCam.Platform.Windows
{
    [SupportedOSPlatform("windows")]
    public sealed class WindowsPlatformAdapter : IPlatformAdapter
    {
        public string PlatformName => "Windows";
        
        public string PreferredHardwareAccel => "d3d11va"; 

        public string PresetsDirectory => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "AndroidCam", "presets");

        /// <summary>
        /// Each call builds a new sink; nothing is cached here.
        /// </summary>
        public IVirtualCameraSink CreateVirtualCameraSink()
        {
            // Use Windows Media Foundation (Windows 11 24H2+). Set to false for testing without an installed COM DLL.
            
            return new WindowsSharedMemoryVirtualCameraSink(activateVirtualCamera: true);
        }
    }
}
