/*
 * Creates a software virtual camera with session lifetime for the current user, bound to the media
 * source CLSID, and starts it. TryStart returns true at once when the camera is already active,
 * and it never throws. Each failure, including a missing DLL or entry point, ends as false plus a
 * reason in LastStatusMessage. On success the COM object is held until Stop, which stops and
 * removes the camera, releases it and shuts Media Foundation down; Dispose just calls Stop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace AndroidCam.Platform.Windows;

/// <summary>
/// Registers and starts the AndroidCam media foundation virtual camera (Windows 11 24H2+).
/// Binds to mfsensorgroup.dll at run time, so the host still loads on older Windows versions.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsVirtualCameraActivator : IDisposable
{
    public const string FriendlyName = "AndroidCam";
    /// <summary>
    /// Passed as the source id to MFCreateVirtualCamera; the camera is backed by the media source
    /// registered under this CLSID.
    /// </summary>
    public const string MediaSourceClsid = "{7E4A2F91-6C5B-4B8D-9A1E-3F8C2D1E5A90}";

    /// <summary>
    /// Enum values passed to MFCreateVirtualCamera for type, lifetime and access.
    /// </summary>
    private const int MFVirtualCameraTypeSoftwareCameraSource = 0;
    private const int MFVirtualCameraLifetimeSession = 0;
    private const int MFVirtualCameraAccessCurrentUser = 0;

    private IMFVirtualCamera? _virtualCamera;
    private bool _started;

    /// <summary>
    /// True only after Start has succeeded and while the COM object is still held.
    /// </summary>
    public bool IsActive => _started && _virtualCamera != null;

    /// <summary>
    /// Describes the result of the last attempt; the early return for an already active camera
    /// leaves it unchanged.
    /// </summary>
    public string? LastStatusMessage { get; private set; }

    public bool TryStart()
    {
        if (IsActive)
        {
            return true;
        }

        int startupHr = -1;
        try
        {
            // The HRESULT from MFStartup only tells whether an MFShutdown is owed; the calls that
            // follow decide success.
            startupHr = MFStartup(0x00020070, 0); // MF_VERSION, MFSTARTUP_FULL

            var hr = MFCreateVirtualCamera(
                MFVirtualCameraTypeSoftwareCameraSource,
                MFVirtualCameraLifetimeSession,
                MFVirtualCameraAccessCurrentUser,
                FriendlyName,
                MediaSourceClsid,
                categories: IntPtr.Zero,
                categoryCount: 0,
                out var camera);

            // A negative HRESULT means failure; the value is printed as eight hex digits, so -1
            // becomes 0xFFFFFFFF.
            if (hr < 0 || camera == null)
            {
                LastStatusMessage = $"MFCreateVirtualCamera returned 0x{hr:X8} (is AndroidCamVirtualCam.dll registered?)";
                return false;
            }

            hr = camera.Start(IntPtr.Zero);
            if (hr < 0)
            {
                // The camera that was created but not started is released here so no reference
                // outlives the failed attempt, and _started stays false.
                Marshal.ReleaseComObject(camera);
                LastStatusMessage = $"IMFVirtualCamera.Start returned 0x{hr:X8}";
                return false;
            }

            _virtualCamera = camera;
            _started = true;
            LastStatusMessage = $"Virtual camera '{FriendlyName}' active";
            return true;
        }
        catch (DllNotFoundException)
        {
            // Raised on this first call into the DLL, not when the class loads.
            LastStatusMessage = "mfsensorgroup.dll not found (Windows 11 required)";
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            LastStatusMessage = "MFCreateVirtualCamera entry point not found (Windows 11 required)";
            return false;
        }
        catch (Exception ex)
        {
            LastStatusMessage = $"Virtual camera activation skipped: {ex.Message}";
            return false;
        }
        finally
        {
            // Each successful MFStartup is paired with one MFShutdown: here when no camera
            // started, in Stop once the started camera is released.
            if (startupHr >= 0 && !_started) MFShutdown();
        }
    }

    public void Stop()
    {
        if (_virtualCamera == null)
        {
            return;
        }

        try
        {
            // Stop and Remove are sent only to a camera that started; any failure is swallowed so
            // the release still happens.
            if (_started)
            {
                _virtualCamera.Stop();
                _virtualCamera.Remove();
            }
        }
        catch
        {
            // Best-effort teardown
        }
        finally
        {
            // The finally block always releases and clears the reference, so a second Stop returns
            // at the null check.
            try
            {
                Marshal.ReleaseComObject(_virtualCamera);
            }
            catch
            {
                // Ignore release errors during disposal
            }

            _virtualCamera = null;
            _started = false;
            MFShutdown();
        }
    }

    public void Dispose() => Stop();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();

    /// <summary>
    /// PreserveSig returns the HRESULT that TryStart checks instead of throwing, and the camera
    /// comes back through the out parameter as a COM interface.
    /// </summary>
    [DllImport("mfsensorgroup.dll", ExactSpelling = true, PreserveSig = true, CharSet = CharSet.Unicode)]
    private static extern int MFCreateVirtualCamera(
        int type,
        int lifetime,
        int access,
        [MarshalAs(UnmanagedType.LPWStr)] string friendlyName,
        [MarshalAs(UnmanagedType.LPWStr)] string sourceId,
        IntPtr categories,
        uint categoryCount,
        [MarshalAs(UnmanagedType.Interface)] out IMFVirtualCamera? virtualCamera);

    /// <summary>
    /// Minimal IMFVirtualCamera vtable: inherited attribute-store methods occupy slots 3–32;
    /// AddDeviceSourceInfo (33), AddProperty (34), AddRegistryEntry (35), Start (36), Stop (37), Remove (38), GetMediaSource (39).
    /// </summary>
    [ComImport]
    [Guid("1C08A864-EF6C-4C75-AF59-5F2D68DA9563")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFVirtualCamera
    {
        // Inherited IMFAttributes (30 methods) — must not be invoked; order matches mfobjects.idl
        void GetItem();
        void GetItemType();
        void CompareItem();
        void Compare();
        void GetUINT32();
        void GetUINT64();
        void GetDouble();
        void GetGUID();
        void GetStringLength();
        void GetString();
        void GetAllocatedString();
        void GetBlobSize();
        void GetBlob();
        void GetAllocatedBlob();
        void GetUnknown();
        void SetItem();
        void DeleteItem();
        void DeleteAllItems();
        void SetUINT32();
        void SetUINT64();
        void SetDouble();
        void SetGUID();
        void SetString();
        void SetBlob();
        void SetUnknown();
        void LockStore();
        void UnlockStore();
        void GetCount();
        void GetItemByIndex();
        void CopyAllItems();

        /// <summary>
        /// PreserveSig makes each method return its HRESULT rather than throw; only Start, Stop and
        /// Remove are called in this file.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AddDeviceSourceInfo([MarshalAs(UnmanagedType.LPWStr)] string deviceSourceInfo);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AddProperty();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AddRegistryEntry();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Start(IntPtr pCallback);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Remove();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetMediaSource(out IntPtr ppMediaSource);

        /// <summary>
        /// Declared after GetMediaSource to complete the interface; unused here.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SendCameraProperty();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateSyncEvent();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateSyncSemaphore();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Shutdown();
    }
}
