using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GarneVel.Features.Storage;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using Windows.UI.Shell;

namespace GarneVel.Utilities
{
    /// <summary>The memory of the shell process: its size, and handing back what it does not use.</summary>
    public static class MemoryUsageHelper
    {
        private static Process _shellProcess;

        public static void Initialize()
        {
            _shellProcess = Process.GetCurrentProcess();
        }

        /// <summary>The shell process's private memory in bytes.</summary>
        public static long GetVantageShellMemoryUsage()
        {
            var process = _shellProcess ?? Process.GetCurrentProcess();
            process.Refresh();
            return process.PrivateMemorySize64;
        }

        public static void FreeVantageMemory()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("FreeVantageMemory: " + e.Message);
            }
        }

        /// <summary>Lets Windows run the shell process at low power (EcoQoS) while it is in the background.</summary>
        public static void SetVantageShellProcessPowerThrottling(bool enable)
        {
            var state = new ProcessPowerThrottlingState
            {
                Version = 1,
                ControlMask = ProcessPowerThrottlingExecutionSpeed,
                StateMask = enable ? ProcessPowerThrottlingExecutionSpeed : 0
            };
            if (!SetProcessInformation(Process.GetCurrentProcess().Handle, ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf(state)))
            {
                LogUtil.Logger.Warn($"SetVantageShellProcessPowerThrottling failed: {Marshal.GetLastWin32Error()}");
            }
        }

        private const int ProcessPowerThrottling = 4;
        private const uint ProcessPowerThrottlingExecutionSpeed = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessPowerThrottlingState
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumSize, IntPtr maximumSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr process, int informationClass, ref ProcessPowerThrottlingState information, uint size);
    }

    public static class ProcessUtil
    {
        /// <summary>Ends the WebView2 processes of this user's session, so a relaunched app starts them anew.</summary>
        public static void KillVantageWv2Processes()
        {
            var sessionId = Process.GetCurrentProcess().SessionId;
            foreach (var process in Process.GetProcessesByName("msedgewebview2").Where(p => p.SessionId == sessionId))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("KillVantageWv2Processes: " + e.Message);
                }
            }
        }
    }

    public static class WebView2RuntimeDetector
    {
        /// <summary>Whether a WebView2 runtime is installed.</summary>
        public static bool CheckWebView2Runtime()
        {
            try
            {
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info("WebView2 runtime not found: " + e.Message);
                return false;
            }
        }
    }

    public static class AccountsHelper
    {
        private const string AdministratorsSid = "S-1-5-32-544";

        /// <summary>Whether the signed-in account is of the administrator type, elevated or not (its token names the Administrators group, for deny too).</summary>
        public static bool IsCurrentAccountAdministratorType() =>
            WindowsIdentity.GetCurrent().Claims.Any(claim => claim.Value == AdministratorsSid);
    }

    /// <summary>The Feedback Hub app, to report a problem.</summary>
    public static class FeedBackHubHelper
    {
        private static readonly Uri FeedbackHubUri = new Uri("feedback-hub:");

        public static async Task<bool> IsFeedbackHubInstalledAsync() =>
            await Launcher.QueryUriSupportAsync(FeedbackHubUri, LaunchQuerySupportType.Uri) == LaunchQuerySupportStatus.Available;

        public static async Task LaunchMSFeedbackAsync() => await Launcher.LaunchUriAsync(FeedbackHubUri);
    }

    /// <summary>The offer to pin the app to the taskbar: at most three times, a week apart, while the app is not pinned.</summary>
    public static class TaskbarManagerHelper
    {
        private const string Container = "PinToTaskbar";
        private const int MaxPromotionTimes = 3;
        private static readonly TimeSpan PromotionInterval = TimeSpan.FromDays(7);

        public static async Task<bool> IsVantageAlreadyPinnedAsync()
        {
            var taskbar = TaskbarManager.GetDefault();
            return taskbar.IsSupported && await taskbar.IsCurrentAppPinnedAsync();
        }

        public static async Task<bool> IsPinPromotionApplicable()
        {
            try
            {
                if (!AppConfiguration.Instance.PinToTaskbarSupported)
                {
                    return false;
                }

                var taskbar = TaskbarManager.GetDefault();
                if (!taskbar.IsSupported || !taskbar.IsPinningAllowed || await taskbar.IsCurrentAppPinnedAsync())
                {
                    return false;
                }

                var times = SettingsAgent.GetValue(Container, "PromotionTimes") is int count ? count : 0;
                var last = SettingsAgent.GetValue(Container, "PreviousPromotionTime") is long ticks ? new DateTime(ticks) : DateTime.MinValue;
                return times < MaxPromotionTimes && DateTime.Now - last >= PromotionInterval;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("IsPinPromotionApplicable: " + e.Message);
                return false;
            }
        }

        public static void UpdatePreviousPinToTaskbarPromotionTime() =>
            SettingsAgent.SetValue(Container, "PreviousPromotionTime", DateTime.Now.Ticks);

        public static void IncreasePinToTaskbarPromotionTimes() =>
            SettingsAgent.SetValue(Container, "PromotionTimes", (SettingsAgent.GetValue(Container, "PromotionTimes") is int count ? count : 0) + 1);

        public static async Task PinVantage()
        {
            try
            {
                await TaskbarManager.GetDefault().RequestPinCurrentAppAsync();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("PinVantage: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The term id tells apart the app's successive runs for one user: a closing app raises it, so a
    /// new start does not take the closing one's RPC key.
    /// </summary>
    public static class TermIdHelper
    {
        private const string Container = "TermId";

        public static int GetCurrentTermId() => SettingsAgent.GetValue(Container, "Current") is int id ? id : 0;

        public static void IncreaseTermId() => SettingsAgent.SetValue(Container, "Current", GetCurrentTermId() + 1);
    }
}
