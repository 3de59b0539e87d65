// Stand-in for the add-in SDK's process and code-signing helpers (Evritra.VantageService.Utilities
// .ProcessUtil: ProcessHelper, CvHelper): the full path of a process, and whether an assembly is signed
// by the maker. No Authenticode check runs here, so no file is trusted, and the check is never bypassed.
using System;
using System.Diagnostics;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public static class ProcessHelper
    {
        public static string GetProcessFullPath(int processId)
        {
            try
            {
                return Process.GetProcessById(processId).MainModule?.FileName;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public static class CvHelper
    {
        private static bool _bypass;

        public static bool ShouldBypassCv() => false;

        public static void SetBypassCv(bool bypass) => _bypass = bypass;

        public static bool IsAssemblyTrusted(string path, out string reason)
        {
            reason = "no signature check is available";
            return false;
        }
    }
}
