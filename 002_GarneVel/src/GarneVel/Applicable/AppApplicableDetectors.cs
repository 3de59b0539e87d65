using System;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GarneVel.Dependency;

namespace GarneVel.Applicable
{
    /// <summary>Whether this edition of the app applies to the device, and whether an edition that goes first is installed.</summary>
    public interface IAppApplicableDetector
    {
        Task<bool> IsApplicableAsync();

        Task<bool> IsHighPriorityAppInstalled();
    }

    /// <summary>An edition that applies everywhere and gives way to none.</summary>
    public class DefaultAppApplicableDetector : IAppApplicableDetector
    {
        public Task<bool> IsApplicableAsync() => Task.FromResult(true);

        public Task<bool> IsHighPriorityAppInstalled() => Task.FromResult(false);
    }

    /// <summary>
    /// One edition of the app at a time: an installed edition of higher priority is shown to the user
    /// (who may go on), and a running window holds the editions' shared mutex until it closes.
    /// </summary>
    public static class MultiClientCoExistDetector
    {
        private const string SingletonMutexName = @"Local\GarneVel.Vantage.Singleton";

        private static Mutex _singletonMutex;

        public class HighPriorityAppInstalledEventArgs : EventArgs
        {
            public bool Continue { get; set; }
        }

        /// <summary>False when the user stops for an edition of higher priority; else takes the shared mutex and answers true.</summary>
        public static async Task<bool> CanContinueAsync()
        {
            if (await AppConfiguration.Instance.AppApplicableDetector.IsHighPriorityAppInstalled())
            {
                var args = new HighPriorityAppInstalledEventArgs();
                await VantageUiDispatcher.RunAsync(() => AppConfiguration.Instance.MainWindow?.NavigateToHighPriorityAppInstalledPage(args));
                if (!args.Continue)
                {
                    LogUtil.Logger.Info("MultiClientCoExistDetector: stopped for a high priority app");
                    return false;
                }
            }

            _singletonMutex ??= new Mutex(true, SingletonMutexName, out _);
            return true;
        }

        public static void ReleaseSingletonMutex()
        {
            try
            {
                _singletonMutex?.ReleaseMutex();
            }
            catch (ApplicationException e)
            {
                LogUtil.Logger.Warn("ReleaseSingletonMutex: " + e.Message);
            }
            _singletonMutex = null;
        }
    }
}
