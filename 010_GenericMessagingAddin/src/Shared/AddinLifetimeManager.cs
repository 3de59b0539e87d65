using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Addin;

namespace GenericMessagingAddin.Shared
{
    /// <summary>
    /// Keeps the add-in loaded while a handler or a pop-up it queued is still at work: the host is
    /// asked to keep the add-in alive once for each piece of work that is not done.
    /// </summary>
    public class AddinLifetimeManager
    {
        private static readonly AddinLifetimeManager Instance = new AddinLifetimeManager();
        private int _count;

        public static bool HasDesktopPopupInQueue { get; set; }

        public static bool HasSLRecsPopupInQueue { get; set; }

        public static AddinLifetimeManager GetInstance() => Instance;

        public Task IncrementManualAsync()
        {
            Interlocked.Increment(ref _count);
            AddinEnvironment.RequestKeepAlive();
            return Task.CompletedTask;
        }

        public void DecrementManual()
        {
            if (Interlocked.Decrement(ref _count) >= 0)
            {
                AddinEnvironment.CancelKeepAlive();
            }
        }
    }
}
