/*
 * Creates an invisible window on a dedicated background thread and registers it for three power
 * settings, device-interface changes of all classes and session changes. It then pumps messages
 * until GetMessage stops, and every message the window receives passes through the caller's
 * handler. AutoRelease pairs a native handle with its release function.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Evritra.Modern.Utilities.Services.Logging;
using static Evritra.Modern.Plugins.GamingUtilities.Win32;

namespace Evritra.Modern.Plugins.GamingUtilities
{
    /// <summary>
    /// A hidden window on its own thread that receives power-setting, device-interface and session
    /// messages and hands each to the handler (msg, wParam, lParam); a message the handler answers
    /// true for goes on to the default window procedure.
    /// </summary>
    public class WindowsMessageWatcher
    {
        private const int DeviceNotifyAllInterfaceClasses = 4;
        private const int DbtDevtypDeviceInterface = 5;
        private readonly Func<int, int, IntPtr, bool> _handler;
        /// <summary>
        /// Kept in a field so the delegate marshalled into WNDCLASS outlives the window; a delegate
        /// held only by a local could be collected while Windows still calls it.
        /// </summary>
        private readonly WndProc _wndProc;
        private Thread _pump;

        public WindowsMessageWatcher(Func<int, int, IntPtr, bool> handler)
        {
            _handler = handler;
            _wndProc = WindowProcedure;
        }

        public void StartMessagePump()
        {
            // The thread is a background thread, so it does not keep the process alive. The window
            // is created on this thread because Windows queues a window's messages to the thread
            // that created it.
            _pump = new Thread(Pump) { IsBackground = true, Name = "WindowsMessageWatcher" };
            _pump.Start();
        }

        private IntPtr WindowProcedure(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            return _handler(msg, wParam.ToInt32(), lParam) ? DefWindowProc(hWnd, msg, wParam, lParam) : IntPtr.Zero;
        }

        private void Pump()
        {
            try
            {
                // GetHashCode gives each watcher a different class name, since registering a
                // second class under a name already in use fails.
                var wndClass = new WNDCLASS { lpfnWndProc = _wndProc, lpszClassName = "GamingPluginMessageWatcher" + GetHashCode() };
                RegisterClass(ref wndClass);
                IntPtr window = CreateWindowEx(0, wndClass.lpszClassName, string.Empty, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                foreach (var setting in new[] { GUID_ACDC_POWER_SOURCE, GUID_ACTIVE_POWERSCHEME, GUID_MONITOR_POWER_ON })
                {
                    // A foreach iteration variable cannot be passed by ref, hence the copy.
                    var guid = setting;
                    RegisterPowerSettingNotification(window, ref guid, 0);
                }
                var filter = new DEV_BROADCAST_DEVICEINTERFACE_FILTER { dbcc_devicetype = DbtDevtypDeviceInterface };
                filter.dbcc_size = (uint)Marshal.SizeOf(filter);
                RegisterDeviceNotification(window, ref filter, DeviceNotifyAllInterfaceClasses);
                WTSRegisterSessionNotification(window, 0);
                // A zero window handle takes the messages of every window on this thread.
                // GetMessage returns 0 on WM_QUIT and -1 on error, and both end the loop.
                while (GetMessage(out MSG msg, IntPtr.Zero, 0, 0) > 0)
                {
                    DispatchMessage(ref msg);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "WindowsMessageWatcher message pump failed: " + e.Message);
            }
        }
    }

    /// <summary>Holds a native handle and releases it once through the given function.</summary>
    public class AutoRelease
    {
        private readonly Func<IntPtr, bool> _release;

        public AutoRelease(Func<IntPtr, bool> release)
        {
            _release = release;
        }

        public IntPtr Handle { get; set; }

        public void Release()
        {
            // Handle is cleared only when the release function reports success, so a failed
            // release can be tried again, and a second Release after success does nothing.
            if (Handle != IntPtr.Zero && _release(Handle))
            {
                Handle = IntPtr.Zero;
            }
        }
    }
}
