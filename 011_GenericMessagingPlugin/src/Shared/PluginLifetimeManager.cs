using System.Threading;
using System.Threading.Tasks;

namespace GenericMessagingPlugin.Shared
{
    /// <summary>
    /// Counts the work the plug-in still has in hand (handlers, queued pop-ups); the plug-in's event
    /// answers ask the host to keep it loaded while the count is above zero.
    /// </summary>
    public class PluginLifetimeManager
    {
        private static readonly PluginLifetimeManager Instance = new PluginLifetimeManager();
        private int _count;

        public static bool HasDesktopPopupInQueue { get; set; }

        public static bool HasSLRecsPopupInQueue { get; set; }

        public static PluginLifetimeManager GetInstance() => Instance;

        public Task IncrementManualAsync()
        {
            Interlocked.Increment(ref _count);
            return Task.CompletedTask;
        }

        public void DecrementManual() => Interlocked.Decrement(ref _count);
    }
}
