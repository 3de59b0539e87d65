/*
 * Runs a remote support session from a six-digit PIN. StartSession validates the PIN, sets the
 * per-user registry value, removes leftover downloads, downloads and launches the signed applet,
 * and then polls for a running session process. GetCurrentSession and StopSession find the session
 * by process name, so they keep no state from StartSession and work from any later call. Each
 * method returns an int that is either a process id or an ErrorCode cast to int.
 */
namespace GarneVel.VirtualExpertAddin.RemoteDesktop
{
    using System.Diagnostics;
    using System.Threading;
    using GarneVel.VirtualExpertAddin.Common;
    using GarneVel.VirtualExpertAddin.RemoteDesktop.Utils;

    public class Rescue
    {
        private const string RescueProcessName = "LMI_Rescue";

        public int StartSession(string pin)
        {
            var checkPinResult = PinCodeValidator.ValidatePin(pin);
            if (checkPinResult != ErrorCode.Sucessful)
            {
                return (int)checkPinResult;
            }

            var isRescueRegistryValid = RescueRegistryManager.EnsureRescueRegistry();
            if (!isRescueRegistryValid)
            {
                // Failed to modify registry value
                return (int)ErrorCode.InvalidRegistry;
            }

            // Removes folders left by earlier downloads before DownloadAndLaunchRescue creates a
            // new one.
            RescueLauncher.ClearDownloadFiles();
            var launchResult = RescueLauncher.DownloadAndLaunchRescue(pin, out int pid);
            if (launchResult != ErrorCode.Sucessful)
            {
                // Failed to download Rescue applet or launch this applet
                return (int)launchResult;
            }
            else
            {
                // Polls up to 10 times at 1 s intervals, so it waits about 10 s at most. The
                // session is matched by process name, and the first value above zero from
                // GetCurrentSession is returned as its id.
                for (int i = 0; i < 10; i++)
                {
                    int currentPid = GetCurrentSession();
                    if (currentPid > 0)
                    {
                        return currentPid;
                    }

                    Thread.Sleep(1000);
                }

                return (int)ErrorCode.TimeOut;
            }
        }

        public int GetCurrentSession()
        {
            var rescueProcesses = Process.GetProcessesByName(RescueProcessName);
            if (rescueProcesses.Length == 0)
            {
                return (int)ErrorCode.InvalidSession;
            }

            foreach (var process in rescueProcesses)
            {
                try
                {
                    // HasExited can throw Win32Exception when the process cannot be opened, for
                    // example one run by another user. Such a process is logged and skipped, and
                    // the next match is tried.
                    if (!process.HasExited)
                    {
                        // found the running session
                        return process.Id;
                    }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Access denied
                    VantageService.Utilities.LogUtil.Logger.Warn(ex.Message);
                }
            }

            return (int)ErrorCode.InvalidSession;
        }

        public int StopSession()
        {
            var rescueProcesses = Process.GetProcessesByName(RescueProcessName);
            foreach (var process in rescueProcesses)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // CloseMainWindow only asks the window to close and does not wait. Its
                        // result is ignored, and the method reports Sucessful even when no
                        // matching process exists.
                        process.CloseMainWindow();
                    }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Access denied
                    VantageService.Utilities.LogUtil.Logger.Warn(ex.Message);
                }
            }

            RescueLauncher.ClearDownloadFiles();
            return (int)ErrorCode.Sucessful;
        }
    }
}
