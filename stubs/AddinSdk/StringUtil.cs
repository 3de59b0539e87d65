// Stand-in for the add-in SDK's string helpers (Evritra.VantageService.Utilities.StringUtil): one
// lock object per distinct string, so callers can lock on a name.
using System.Collections.Concurrent;

namespace Evritra.VantageService.Utilities.StringUtil
{
    public static class StringLocker
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>();

        public static object GetLockObject(string name) => Locks.GetOrAdd(name ?? string.Empty, _ => new object());
    }
}
