// Stand-in for the WinRT launcher (Windows.System.Launcher.LaunchUriAsync), which opens a URI with
// its Windows handler. No Windows shell runs here: the launch answers false, as when no handler is found.
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System
{
    public static class Launcher
    {
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri) => Task.FromResult(false).AsAsyncOperation();
    }
}
