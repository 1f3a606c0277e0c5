/*
 * Runs a hidden Win32 window with its own message loop on a dedicated STA background thread, and
 * attaches a notification-area icon whose mouse events arrive there as a private message.
 * Double-clicking opens the control UI address through the shell. Right-clicking builds a menu
 * whose checkmarks are read fresh from the privacy callback and the registry. Menu choices come
 * back as WM_COMMAND to the same window procedure, which calls the host's callbacks or flips the
 * per-user Run entry. Dispose posts WM_QUIT (the tray thread does when Dispose came before its
 * window), and the loop's cleanup then removes the icon and destroys the window on that thread.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;

namespace AndroidCam.Platform.Windows
{
    [SupportedOSPlatform("windows")]
    public sealed class WindowsTrayHost : IDisposable
    {
        // ── Win32 constants ───────────────────────────────────────────────────
        private const uint WmUser          = 0x0400;
        /// <summary>
        /// Private callback message id handed to Shell_NotifyIconW; the shell sends it with the
        /// mouse event in the low word of lParam.
        /// </summary>
        private const uint WmTrayIcon      = WmUser + 1;
        private const uint WmDestroy       = 0x0002;
        private const uint WmCommand       = 0x0111;
        private const uint WmLButtonDblClk = 0x0203;
        private const uint WmRButtonUp     = 0x0205;
        private const uint WmQuit          = 0x0012;

        private const uint NimAdd    = 0x00000000;
        private const uint NimDelete = 0x00000002;
        private const uint NifMessage = 0x00000001;
        private const uint NifIcon    = 0x00000002;
        private const uint NifTip     = 0x00000004;

        private const uint MfString    = 0x00000000;
        private const uint MfChecked   = 0x00000008;
        private const uint MfSeparator = 0x00000800;
        private const uint TpmRightButton = 0x0002;

        /// <summary>
        /// Menu item ids; TrackPopupMenu reports the chosen one in the low word of the WM_COMMAND
        /// wParam.
        /// </summary>
        private const int CmdOpenUi        = 1001;
        private const int CmdTogglePrivacy = 1002;
        private const int CmdToggleAutoStart = 1003;
        private const int CmdExit          = 1004;

        /// <summary>
        /// Per-user Run key; a value here makes Windows launch the stored command at sign-in.
        /// </summary>
        private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValueName    = "AndroidCam";

        // ── Fields ────────────────────────────────────────────────────────────
        private readonly string                _uiUrl;
        /// <summary>
        /// Queried on the tray thread each time the menu opens, so the checkmark shows the host's
        /// current privacy state.
        /// </summary>
        private readonly Func<bool>            _isPrivacyPaused;
        private readonly Action                _onTogglePrivacy;
        /// <summary>
        /// Called on the tray thread before the loop is asked to quit.
        /// </summary>
        private readonly Action                _onExit;
        private          Thread?               _thread;
        /// <summary>
        /// Written by the tray thread and read by Dispose from another thread; zero means no window
        /// exists yet or any longer.
        /// </summary>
        private          nint                  _hwnd;
        /// <summary>
        /// Holding the delegate in a field keeps it from being collected while native code still
        /// calls the function pointer made from it.
        /// </summary>
        private          WndProcDelegate?      _wndProc;
        private          bool                  _disposed;

        // ── Constructor ───────────────────────────────────────────────────────
        public WindowsTrayHost(
            string   uiUrl,
            Func<bool> isPrivacyPaused,
            Action   onTogglePrivacy,
            Action   onExit)
        {
            _uiUrl           = uiUrl;
            _isPrivacyPaused = isPrivacyPaused;
            _onTogglePrivacy = onTogglePrivacy;
            _onExit          = onExit;
        }

        // ── Public API ────────────────────────────────────────────────────────

        public void Start()
        {
            // The window, the icon and the pump all live on this thread. As a background thread it
            // does not keep the process alive, and the apartment must be set before Start because
            // it cannot change once the thread runs.
            _thread = new Thread(RunMessageLoop) { IsBackground = true, Name = "WindowsTrayThread" };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// Any non-blank string in the value counts as enabled; a missing key, a missing value, a
        /// value that is not a string, or any exception reports false.
        /// </summary>
        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: false);
                var value = key?.GetValue(RunValueName) as string;
                return value is not null && !string.IsNullOrWhiteSpace(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enabling writes the quoted executable path followed by --tray, as "&lt;exe path&gt;"
        /// --tray, so a path with spaces stays one argument. Disabling deletes the value and
        /// tolerates its absence. Nothing is written when the process path is unknown, and every
        /// exception is swallowed.
        /// </summary>
        public static void SetAutoStart(bool enabled)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunRegistryPath, writable: true);
                if (key is null) return;

                if (enabled)
                {
                    var exePath = Environment.ProcessPath;
                    if (!string.IsNullOrWhiteSpace(exePath))
                        key.SetValue(RunValueName, $"\"{exePath}\" --tray");
                }
                else
                {
                    key.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
            }
            catch
            {
                // Non-fatal
            }
        }

        // ── IDisposable ───────────────────────────────────────────────────────
        public void Dispose()
        {
            // Only the first call acts.
            if (_disposed) return;
            _disposed = true;
            // WM_QUIT makes GetMessageW return 0, which ends the loop; if the window does not
            // exist yet, the tray thread posts it once the window is made.
            if (_hwnd != 0)
                PostMessageW(_hwnd, WmQuit, 0, 0);
        }

        // ── Hidden message window & message loop ─────────────────────────────
        private void RunMessageLoop()
        {
            // Including the process id gives each process its own window class name.
            var className = $"AndroidCamTray_{Environment.ProcessId}";

            _wndProc = WindowProc;
            var wndClass = new WNDCLASSW
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance   = GetModuleHandleW(null),
                lpszClassName = className
            };

            RegisterClassW(ref wndClass);

            // Hidden tool window — never visible
            _hwnd = CreateWindowExW(
                dwExStyle:  0,
                lpClassName: className,
                lpWindowName: RunValueName,
                dwStyle:    0,
                x: 0, y: 0, nWidth: 0, nHeight: 0,
                hWndParent: 0,
                hMenu: 0,
                hInstance: wndClass.hInstance,
                lpParam: 0);

            // Without a window nothing could receive icon callbacks, so the thread ends without
            // adding an icon.
            if (_hwnd == 0) return;

            // Add tray icon (using the built-in application icon)
            var nid = new NOTIFYICONDATAW
            {
                cbSize       = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
                hWnd         = _hwnd,
                uID          = 1,
                uFlags       = NifMessage | NifIcon | NifTip,
                uCallbackMessage = WmTrayIcon,
                hIcon        = LoadIconW(0, 32512), // IDI_APPLICATION
                szTip        = "AndroidCam Host"
            };
            // nid is kept for the NimDelete in the finally block, which identifies the icon by the
            // same window and uID 1.
            Shell_NotifyIconW(NimAdd, ref nid);
            if (_disposed)
                PostMessageW(_hwnd, WmQuit, 0, 0);

            // Win32 message pump
            try
            {
                // GetMessageW returns 0 for WM_QUIT and -1 on error; the > 0 test stops on both.
                while (GetMessageW(out var msg, 0, 0, 0) > 0)
                {
                    TranslateMessage(ref msg);
                    DispatchMessageW(ref msg);
                }
            }
            finally
            {
                // Cleanup runs on the thread that created the window, which DestroyWindow
                // requires; _hwnd is then zeroed so a later Dispose posts nothing.
                Shell_NotifyIconW(NimDelete, ref nid);
                DestroyWindow(_hwnd);
                _hwnd = 0;
            }
        }

        private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
        {
            if (msg == WmTrayIcon)
            {
                // The low word of lParam is the mouse message, such as 0x0205 for right-button up;
                // other tray mouse events fall through to DefWindowProcW.
                var mouseMsg = (uint)(lParam & 0xFFFF);

                if (mouseMsg == WmLButtonDblClk)
                {
                    OpenControlUi();
                    return 0;
                }
                else if (mouseMsg == WmRButtonUp)
                {
                    ShowContextMenu(hwnd);
                    return 0;
                }
            }
            else if (msg == WmCommand)
            {
                // The low word of wParam is the menu id; unknown ids are ignored but still
                // reported as handled.
                var cmd = (int)(wParam & 0xFFFF);
                switch (cmd)
                {
                    case CmdOpenUi:        OpenControlUi(); break;
                    case CmdTogglePrivacy: _onTogglePrivacy(); break;
                    case CmdToggleAutoStart:
                        // Reads the current registry state and writes the opposite, so the toggle
                        // follows the registry rather than a cached flag.
                        SetAutoStart(!IsAutoStartEnabled());
                        break;
                    case CmdExit:
                        // The host callback runs first, then the loop is asked to end, which
                        // triggers the icon cleanup in RunMessageLoop.
                        _onExit();
                        PostQuitMessage(0);
                        break;
                }
                return 0;
            }
            else if (msg == WmDestroy)
            {
                PostQuitMessage(0);
                return 0;
            }

            return DefWindowProcW(hwnd, msg, wParam, lParam);
        }

        private void ShowContextMenu(nint hwnd)
        {
            // The menu is built anew on each right-click so both checkmarks reflect current state,
            // and it is destroyed in finally once TrackPopupMenu returns.
            var hMenu = CreatePopupMenu();
            if (hMenu == 0) return;

            try
            {
                AppendMenuW(hMenu, MfString, CmdOpenUi,        "Open Control UI");
                AppendMenuW(hMenu, MfString | (_isPrivacyPaused() ? MfChecked : 0), CmdTogglePrivacy,  "Privacy Pause");
                AppendMenuW(hMenu, MfString | (IsAutoStartEnabled() ? MfChecked : 0), CmdToggleAutoStart, "Start with Windows");
                // Separator items take no id and no text.
                AppendMenuW(hMenu, MfSeparator, 0, string.Empty);
                AppendMenuW(hMenu, MfString, CmdExit,          "Exit AndroidCam");

                GetCursorPos(out var pt);
                // The owner window must be in the foreground for the popup to close when the user
                // clicks elsewhere.
                SetForegroundWindow(hwnd);
                // Without TPM_RETURNCMD the choice comes back as a WM_COMMAND posted to hwnd,
                // which WindowProc handles.
                TrackPopupMenu(hMenu, TpmRightButton, pt.X, pt.Y, 0, hwnd, 0);
            }
            finally
            {
                DestroyMenu(hMenu);
            }
        }

        private void OpenControlUi()
        {
            try
            {
                // Shell execution hands the URL to the default browser or handler; any failure to
                // start is ignored.
                Process.Start(new ProcessStartInfo { FileName = _uiUrl, UseShellExecute = true });
            }
            catch
            {
                // Non-fatal: server may not be running
            }
        }

        // ── Win32 P/Invoke ────────────────────────────────────────────────────

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandleW(string? lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassW(ref WNDCLASSW lpWndClass);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint CreateWindowExW(
            uint dwExStyle, string lpClassName, string lpWindowName,
            uint dwStyle, int x, int y, int nWidth, int nHeight,
            nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(nint hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);

        /// <summary>
        /// Declared as int because GetMessageW can return -1.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMessageW(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint DispatchMessageW(ref MSG lpMsg);

        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(int nExitCode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint LoadIconW(nint hInstance, nint lpIconName);

        [DllImport("user32.dll")]
        private static extern nint CreatePopupMenu();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenuW(nint hMenu, uint uFlags, nuint uIDNewItem, string lpNewItem);

        [DllImport("user32.dll")]
        private static extern bool DestroyMenu(nint hMenu);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool TrackPopupMenu(nint hMenu, uint uFlags, int x, int y, int nReserved, nint hWnd, nint prcRect);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIconW(uint dwMessage, ref NOTIFYICONDATAW lpData);

        // ── Win32 structs / delegates ─────────────────────────────────────────

        private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public nint hwnd;
            public uint message;
            public nint wParam;
            public nint lParam;
            public uint time;
            public POINT pt;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSW
        {
            public uint      style;
            public nint      lpfnWndProc;
            public int       cbClsExtra, cbWndExtra;
            public nint      hInstance;
            public nint      hIcon, hCursor, hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? lpszClassName;
        }

        /// <summary>
        /// Only the fields up to szTip are declared; cbSize is computed from this shorter struct,
        /// so the shell reads just these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATAW
        {
            public uint   cbSize;
            public nint   hWnd;
            public uint   uID;
            public uint   uFlags;
            public uint   uCallbackMessage;
            public nint   hIcon;
            /// <summary>
            /// Inline fixed buffer of 128 UTF-16 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        }
    }
}
