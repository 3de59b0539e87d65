/*
 * Counts fixed intervals since OOBE completed in a registry value and uses that count to answer
 * whether the machine is still in a quiet period. StartCounting runs its body at most once per
 * process on a background task: it writes the interval and quiet-period length to the registry,
 * then a timer calls CountOobeTime every interval. Each tick increments the count once OOBE is
 * complete, and signals the waiting task to dispose the timer once the count reaches quietMinutes
 * / intervalMinutes. IsQuietPeriod needs a new-enough OS, boot under an hour ago and the count
 * below that limit; past the hour it writes the limit directly. Settings come from cloud settings,
 * with fallbacks.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GarneVel.CoreAddin.ContractHandlers.OOBEContract
{
    public class OOBETimeCountAgent
    {
        /// <summary>
        /// Guards _countStarted so concurrent StartCounting calls start only one counting loop.
        /// </summary>
        private static readonly object Locker = new object();

        /// <summary>
        /// Milliseconds per minute; turns the interval setting into a Timer period.
        /// </summary>
        private const int OneMinutes = 60 * 1000;
        private const string QuietPeriodMinutesKey = "QuietPeriodMinutes";
        private const string OobeTimeCountIntervalMinutesKey = "OobeTimeCountIntervalMinutes";

        private const string OobeTimeCountKey = "OobeTimeCount";
        private const string OobeTimeCountIntervalKey = "OobeTimeCountInterval";
        /// <summary>
        /// Holds the count, interval and quiet-period minutes, each as a string value.
        /// </summary>
        private const string OobeTimeCountRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\OOBE";
        private const string NewWindowsMinVersionKey = "NewWindowsMinVersion";
        /// <summary>
        /// Set once and never reset, so a process counts at most once however often StartCounting
        /// is called.
        /// </summary>
        private static bool _countStarted;

        /// <summary>
        /// Kernel32 export; false means the call itself failed, and isOobeComplete reports whether
        /// OOBE has finished.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool OOBEComplete(out bool isOobeComplete);

        /// <summary>
        /// Returns at once; the once-only check, the registry writes and the timer all run on a
        /// thread-pool task.
        /// </summary>
        public static void StartCounting()
        {
            Task.Run(() =>
            {
                lock (Locker)
                {
                    if (_countStarted)
                    {
                        return;
                    }

                    _countStarted = true;
                }

                Logger.Info("Enter StartCounting");
                // Records the interval and quiet period used for this run next to the count they
                // apply to.
                WriteOobeTimeCountIntervalToReg();
                WriteQuietPeriodMinutesToReg();
                using (var countCompleteEvent = new AutoResetEvent(false))
                {
                    // With the fallback interval of 1 minute this is 60000 ms, used as both the
                    // first delay and the period.
                    var duration = GetOobeTimeCountIntervalMinutes() * OneMinutes;
                    // The timer lives only inside this block; the task blocks on the event so
                    // ticks continue until CountOobeTime sets it, after which timer and event are
                    // disposed.
                    using (new Timer(CountOobeTime, countCompleteEvent, duration, duration))
                    {
                        countCompleteEvent.WaitOne();
                    }
                }
            });
        }

        /// <summary>
        /// True only when the OS is at least the configured minimum version, boot was under an hour
        /// ago, and fewer than quietMinutes / intervalMinutes intervals have been counted.
        /// </summary>
        public static bool IsQuietPeriod()
        {
            // Starts counting if nothing has yet, so the count read below can still be 0 on an
            // early call.
            StartCounting(); // may not ready yet.

            if (!IsNewWindows())
            {
                Logger.Error("IsQuietPeriod: False since it is not next windows system.");
                return false;
            }

            // not quiet period
            if (DateTime.Now - GetSystemStartupTime() > TimeSpan.FromHours(1))
            {
                // More than an hour since boot ends the quiet period whatever the count says.
                Logger.Error("IsQuietPeriod: False since system startup more than 1 hour");
                // Stores the count at its limit so the next timer tick signals the counting loop
                // to stop.
                CompleteCountingOobeTime();
                return false;
            }

            // we will treat system boot up earlier, then install new windows. we don't consider this case.

            return GetOobeTimeCount() < GetQuietPeriodMinutes() / GetOobeTimeCountIntervalMinutes(); // all minutes of oobe count.
        }
        

        /// <summary>
        /// Any failure, such as an unparsable OS version, yields false and so no quiet period.
        /// </summary>
        private static bool IsNewWindows()
        {
            try
            {
                var osVersion = Version.Parse(Device.Os.OsFullVersion); // 10.0.20.15
                var nextWindowsMinVersion = GetNewWindowsMinVersion(); // 10.0.30.30
                Logger.Info($"IsNewWindows: osVer:{osVersion}, nextWinVer: {nextWindowsMinVersion}");
                return osVersion >= nextWindowsMinVersion;
            }
            catch (Exception e)
            {
                Logger.Error("Exception while IsNewWindows. ErrMsg: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Timer callback; state is the AutoResetEvent StartCounting waits on. Ticks before OOBE
        /// completes are skipped and not counted.
        /// </summary>
        private static void CountOobeTime(object state)
        {
            Logger.Info("Start CountOobeTime");
            if (!IsOobeComplete())
            {
                Logger.Info("Skip CountOobeTime since OOBE is not complete.");
                return;
            }

            // The limit uses integer division: 60 / 1 gives 60 ticks, while 60 / 7 gives 8, about
            // 56 minutes.
            if (GetOobeTimeCount() < GetQuietPeriodMinutes() / GetOobeTimeCountIntervalMinutes())
            {
                IncreaseOobeTimeCount();
            }
            else
            {
                ((AutoResetEvent)state).Set();
                // The event was set just above, releasing StartCounting to dispose the timer.
                Logger.Info("Stop count oobe time since is already outside quiet period.");
            }
        }

        /// <summary>
        /// False when the call fails or OOBE is still in progress.
        /// </summary>
        private static bool IsOobeComplete()
        {
            return OOBEComplete(out var isOobeComplete) && isOobeComplete;
        }

        /// <summary>
        /// Read-modify-write of the registry string; an unreadable count reads as 0, so the write
        /// stores "1".
        /// </summary>
        private static void IncreaseOobeTimeCount()
        {
            try
            {
                var increasedOobeTimeCount = GetOobeTimeCount() + 1;
                var succeed = new RegistryHelper().WriteValue(OobeTimeCountRegKey, OobeTimeCountKey,
                    $"{increasedOobeTimeCount}", false, RegistryValueType.RegSZ);
                Logger.Info($"Increase oobe time count to: {increasedOobeTimeCount}. Succeed: {succeed}");
            }
            catch (Exception e)
            {
                Logger.Error("Exception while IncreaseOobeTimeCount. ErrMsg: " + e.Message);
            }
        }

        /// <summary>
        /// Publishes the effective interval, the cloud value or the fallback of 1.
        /// </summary>
        private static void WriteOobeTimeCountIntervalToReg()
        {
            try
            {
                var succeed = new RegistryHelper().WriteValue(OobeTimeCountRegKey, OobeTimeCountIntervalKey,
                    $"{GetOobeTimeCountIntervalMinutes()}", false, RegistryValueType.RegSZ);

                Logger.Info($"WriteOobeTimeCountIntervalToReg succeed: {succeed}");
            }
            catch (Exception e)
            {
                Logger.Error("Exception while WriteOobeTimeCountIntervalToReg. ErrMsg: " + e.Message);
            }
        }

        /// <summary>
        /// Quiet-period length in minutes; a missing or non-numeric setting falls back to 60.
        /// </summary>
        private static int GetQuietPeriodMinutes()
        {
            try
            {
                return int.Parse(AddinEnvironment.CloudSettings[QuietPeriodMinutesKey]);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while GetQuietPeriodMinutes. ErrMsg: " + e.Message);
                return 60;
            }
        }

        /// <summary>
        /// Minutes per counted tick; a missing or non-numeric setting falls back to 1.
        /// </summary>
        private static int GetOobeTimeCountIntervalMinutes()
        {
            try
            {
                return int.Parse(AddinEnvironment.CloudSettings[OobeTimeCountIntervalMinutesKey]);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while GetOobeTimeCountIntervalMinutes. ErrMsg: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Publishes the effective quiet-period length, the cloud value or the fallback of 60.
        /// </summary>
        private static void WriteQuietPeriodMinutesToReg()
        {
            try
            {
                var succeed = new RegistryHelper().WriteValue(OobeTimeCountRegKey, QuietPeriodMinutesKey,
                    GetQuietPeriodMinutes().ToString(), false, RegistryValueType.RegSZ);
                Logger.Info($"WriteOobeTimeCountIntervalToReg succeed: {succeed}");
            }
            catch (Exception e)
            {
                Logger.Error("Exception while WriteQuietPeriodMinutesToReg. ErrMsg: " + e.Message);
            }
        }

        /// <summary>
        /// The count is kept as a REG_SZ string; a missing or unparsable value yields 0.
        /// </summary>
        private static int GetOobeTimeCount()
        {
            try
            {
                return int.Parse(new RegistryHelper().QueryValue(OobeTimeCountRegKey, OobeTimeCountKey, true));
            }
            catch (Exception e)
            {
                Logger.Error("Exception while GetOobeTimeCount. ErrMsg: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Minimum OS version treated as the new Windows; an unreadable setting falls through to
        /// the fixed version below.
        /// </summary>
        private static Version GetNewWindowsMinVersion()
        {
            try
            {
                return Version.Parse(AddinEnvironment.CloudSettings[NewWindowsMinVersionKey]);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while GetNewWindowsMinVersion. ErrMsg: " + e.Message);
            }

            return Version.Parse("10.0.21000.0000");
        }

        /// <summary>
        /// Subtracts the milliseconds since boot reported by Environment.TickCount from the current
        /// time.
        /// </summary>
        private static DateTime GetSystemStartupTime()
        {
            return DateTime.Now.AddMilliseconds(-Environment.TickCount);
        }

        /// <summary>
        /// Writes the limit itself as the count, so both the timer callback and IsQuietPeriod read
        /// the period as elapsed; with 60 and 1 it stores "60".
        /// </summary>
        private static void CompleteCountingOobeTime()
        {
            try
            {
                WriteOobeTimeCountIntervalToReg();
                WriteQuietPeriodMinutesToReg();
                new RegistryHelper().WriteValue(OobeTimeCountRegKey, OobeTimeCountKey,
                    $"{GetQuietPeriodMinutes() / GetOobeTimeCountIntervalMinutes()}", false, RegistryValueType.RegSZ);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while CompleteCountingOobeTime. ErrMsg: " + e.Message);
            }
        }
    }

}
