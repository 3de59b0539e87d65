/*
 * Progress reports for download and install, where every count and size is a string, not a number.
 * Each report carries the PackageItem list of the task, and InstallProgressResponse adds a
 * PackageID.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public class DownloadProgressResponse : Serialization<DownloadProgressResponse>
    {
        public string DownloadSize { get; set; }
        public string TotalSize { get; set; }
        public string TotalNumber { get; set; }
        public PackageItem[] UpdateTaskList { get; set; }
    }

    public class InstallProgressResponse : Serialization<InstallProgressResponse>
    {
        public string PackageID { get; set; }
        public string DownloadNumber { get; set; }
        public string TotalNumber { get; set; }
        public PackageItem[] UpdateTaskList { get; set; }
    }
}
