// Stand-in for the add-in SDK's process launcher (Evritra.VantageService.Utilities.ProcessUtil): it
// starts a program in the signed-in user's session (the host already runs as the user).
using System;
using System.Diagnostics;
using System.IO;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public class ProcessLauncher : IDisposable
    {
        public Process LaunchUserProcess(string path, string arguments, string workingDirectory, bool hidden, bool elevated) =>
            Process.Start(new ProcessStartInfo(path, arguments) { WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(path), UseShellExecute = false, CreateNoWindow = hidden });

        public void Dispose()
        {
        }
    }
}
