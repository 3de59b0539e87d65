// Stand-in for the add-in SDK's file-system helpers (Evritra.VantageService.Utilities.FileSystemUtil):
// folders the service creates for itself (on Windows with an ACL for SYSTEM and administrators) and
// a streamed file copy.
using System;
using System.IO;

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class SystemSecureFolder
    {
        /// <summary>True when the folder exists afterwards.</summary>
        public static bool CreateFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"CreateFolder {path}: {e.Message}");
                return false;
            }
        }

        public static bool CreateFolderSystemAccessOnly(string path) => CreateFolder(path);
    }

    public static class FileExtensions
    {
        public static void StreamingCopy(this string sourcePath, string destinationPath)
        {
            using (var source = File.OpenRead(sourcePath))
            using (var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
            {
                source.CopyTo(destination);
            }
        }
    }
}
