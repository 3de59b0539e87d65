// Stand-in for the WinRT launcher (Windows.System.Launcher): no shell is here to open a link or an
// app, so a launch fails as with no handler for the link.
using System;
using System.Threading.Tasks;

namespace Windows.System
{
    public class LauncherOptions
    {
        public string TargetApplicationPackageFamilyName { get; set; }
    }

    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri, LauncherOptions options) => Task.FromResult(false);
    }
}
