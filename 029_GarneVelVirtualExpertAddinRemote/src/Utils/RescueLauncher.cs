/*
 * Fetches the support applet for a PIN, checks it and starts it, and also deletes earlier
 * downloads. Each download goes into a new folder under the temp path named by a hyphenated GUID.
 * ClearDownloadFiles uses that same naming to find folders to delete, so the two methods must keep
 * the folder format in step. The applet is launched only after the response type and the file's
 * signature and key checks pass. Any exception during download, checks or launch becomes
 * DownloadFileFailed.
 */
namespace GarneVel.VirtualExpertAddin.RemoteDesktop.Utils
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text.RegularExpressions;
    using GarneVel.VirtualExpertAddin.Common;

    internal static class RescueLauncher
    {
        private const string RescueAppletName = "Support-LogMeInRescue.exe";

        internal static ErrorCode DownloadAndLaunchRescue(string pinCode, out int pid)
        {
            var baseUrl = "https://secure.logmeinrescue.com/R?i=2&Code=";
            // The PIN is appended to the query string unescaped, which depends on ValidatePin
            // having accepted only digits.
            var url = baseUrl + pinCode;

            // GetTempPath already ends with a directory separator. Guid.ToString gives the
            // hyphenated 8-4-4-4-12 form that ClearDownloadFiles matches.
            var temporaryDirectory = $"{Path.GetTempPath()}{Guid.NewGuid()}";
            Directory.CreateDirectory(temporaryDirectory);
            var rescuePath = Path.Combine(temporaryDirectory, RescueAppletName);
            // pid is assigned before anything can return, so every early failure reports 0.
            pid = 0;
            using (var client = new HttpClient())
            {
                try
                {
                    // Only the base address is logged, so the PIN does not appear in the log.
                    VantageService.Utilities.LogUtil.Logger.Debug("Downloading file from: " + baseUrl);
                    // ResponseHeadersRead returns once the headers arrive, and the body is
                    // streamed later by CopyToAsync. A non-success status throws, and the catch
                    // below reports it as DownloadFileFailed.
                    var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();

                    // Check if the 'Content-Type' header indicates binary data
                    if (!string.Equals(response.Content.Headers.ContentType.MediaType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
                    {
                        VantageService.Utilities.LogUtil.Logger.Error("Download Rescue failed");
                        return ErrorCode.InvalidFileType;
                    }

                    MediaTypeHeaderValue contentType = response.Content.Headers.ContentType;
                    // FileMode.Create replaces any file of the same name. The using block closes
                    // the write handle before the file is reopened for checking.
                    using (var file = new FileStream(rescuePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        response.Content.CopyToAsync(file).GetAwaiter().GetResult();
                    }

                    // While this read-only handle is held, other opens are limited to reading, so
                    // the file cannot be rewritten between the checks and the launch. Both the
                    // checks and the shell launch only read it.
                    using (var file = new FileStream(rescuePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var validator = new RescueCertificateValidator(rescuePath);
                        bool isCertValid = validator.IsValid();
                        if (!isCertValid)
                        {
                            // Downloaded certificate is invalid
                            return ErrorCode.InvalidCert;
                        }

                        var launchErrorCode = LaunchRescueProcess(rescuePath, out pid);
                        return launchErrorCode;
                    }
                }
                catch (Exception ex)
                {
                    VantageService.Utilities.LogUtil.Logger.Error("An error occurred while downloading the file: " + ex.Message);
                    return ErrorCode.DownloadFileFailed;
                }
            }
        }

        /// <summary>
        /// Scans the top level of the temp path for folders whose name is a hyphenated GUID and
        /// that directly contain the applet file. It deletes that file and then the whole folder.
        /// For example, a folder named 3f2504e0-4f89-11d3-9a0c-0305e82c3301 holding the applet is
        /// removed, while a GUID folder without the applet, or one named with braces, is kept.
        /// </summary>
        internal static void ClearDownloadFiles()
        {
            var tempDirectoryPath = Path.GetTempPath();
            var fileName = RescueAppletName;
            var guidPattern = new Regex(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");

            try
            {
                var directories = Directory.GetDirectories(tempDirectoryPath);
                foreach (var directory in directories)
                {
                    if (guidPattern.IsMatch(new DirectoryInfo(directory).Name))
                    {
                        var targetFiles = Directory.GetFiles(directory, fileName, SearchOption.TopDirectoryOnly);

                        if (targetFiles.Length == 0)
                        {
                            continue;
                        }

                        // A file still in use, such as a running applet, makes the delete fail.
                        // That folder is logged and skipped, and the scan goes on.
                        try
                        {
                            foreach (var file in targetFiles)
                            {
                                File.Delete(file);
                                VantageService.Utilities.LogUtil.Logger.Debug($"Deleted: {file}");
                            }

                            Directory.Delete(directory, true);
                            VantageService.Utilities.LogUtil.Logger.Debug($"Deleted Directory: {directory}");
                        }
                        catch (IOException ex)
                        {
                            VantageService.Utilities.LogUtil.Logger.Warn($"Unable to delete file or directory {directory}. Error: {ex.Message}");
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            VantageService.Utilities.LogUtil.Logger.Warn($"No permission to delete file or directory {directory}. Error: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VantageService.Utilities.LogUtil.Logger.Warn($"An error occurred: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the file through the shell, so the shell applies file associations and any
        /// elevation prompt. A start that throws, or that returns no Process object, is logged and
        /// reported as LMIRescueFailed with pid 0.
        /// </summary>
        internal static ErrorCode LaunchRescueProcess(string rescuePath, out int pid)
        {
            ProcessStartInfo psi =
                new ProcessStartInfo
                {
                    FileName = rescuePath,
                    UseShellExecute = true,
                };

            Process process = null;

            // Launch configured rescue.
            try
            {
                process = Process.Start(psi);
            }
            catch (SystemException ex)
            {
                // SystemException -> ObjectDisposedException, Win32Exception, IOException, InvalidOperationException, PlatformNotSupportedException, UnauthorizedAccessException
                VantageService.Utilities.LogUtil.Logger.Error(ex.Message);
            }

            if (process != null)
            {
                // LMI rescue launching success here
                VantageService.Utilities.LogUtil.Logger.Debug("Rescue is started");
                pid = process.Id;
                return ErrorCode.Sucessful;
            }
            else
            {
                // lmi rescue launching failed here
                VantageService.Utilities.LogUtil.Logger.Debug("Rescue start failed");
                pid = 0;
                return ErrorCode.LMIRescueFailed;
            }
        }
    }
}
