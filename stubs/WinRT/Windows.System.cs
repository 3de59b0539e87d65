// Stand-in for the WinRT launcher (Windows.System.Launcher.LaunchUriAsync), which opens a URI with
// its Windows handler (with options: the app package to open it in). No Windows shell runs here: the
// launch answers false, as when no handler is found.
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System
{
    public class LauncherOptions
    {
        public string TargetApplicationPackageFamilyName { get; set; }
    }

    public static class Launcher
    {
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri) => Task.FromResult(false).AsAsyncOperation();

        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri, LauncherOptions options) => Task.FromResult(false).AsAsyncOperation();
    }
}
