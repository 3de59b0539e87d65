/*
 * Downloads files over HTTP with resumable, hash-checked writes, and fetches signed XML with
 * ETag-based conditional requests. Download writes into a temporary file named after the expected
 * hash and resumes from that file's length through WebClientEx's Range header. It moves the file
 * into place only when CvHelper.CheckFileHash matches. GetXmlString returns the XML only if
 * CvHelper.IsXmlStringTrusted accepts its signature, and updates the caller's ETag on success.
 * Both methods take their proxy from GetSystemWebProxy and report failure by logging and returning
 * false or null, not by throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;


namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    /// <summary>
    /// WebClient that adds a Range header starting at the given byte offset to every request it
    /// makes, so a download can continue where a partial file ends. With offset 1048576, the server
    /// is asked for bytes 1048576 onward.
    /// </summary>
    public class WebClientEx : WebClient
    {
        private readonly long _offset;

        public WebClientEx(long offset = 0)
        {
            _offset = offset;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var req = (HttpWebRequest)base.GetWebRequest(address);
            req.AddRange(_offset);
            return req;
        }
    }

    public static class HttpHelper
    {
        #region  private
        /// <summary>
        /// Sent as the User-Agent header, with "unknown" in place of the version when the assembly
        /// version can't be read.
        /// </summary>
        static readonly string UserAgent =
            "VantageCoreAddin/" + (typeof(HttpHelper).Assembly?.GetName()?.Version?.ToString() ?? "unknown");
        #endregion

        /// <summary>
        /// Returns true when savePath ends up holding a file whose SHA-256 matches hash, either
        /// because it already did or after a download. Returns false on empty arguments, on failure
        /// to create the folder, on a hash mismatch or on any exception.
        /// </summary>
        public static bool Download(string serverUrl, string savePath, string hash)
        {
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrWhiteSpace(savePath) ||
                string.IsNullOrWhiteSpace(hash))
            {
                LogUtil.Logger.Error("Failed to download app,string is empty!");
                return false;
            }

            try
            {
                var saveFileInfo = new FileInfo(savePath);
                if (saveFileInfo.DirectoryName == null ||
                    saveFileInfo.DirectoryName != null &&
                    !SystemSecureFolder.CreateFolder(saveFileInfo.DirectoryName))
                {
                    LogUtil.Logger.Error("Fail to create secured path:" + saveFileInfo.DirectoryName);
                    return false;
                }

                // An existing file with the wrong hash is deleted, which also lets the final
                // File.Move succeed, since Move fails when the destination exists.
                if (saveFileInfo.Exists)
                {
                    if (CvHelper.CheckFileHash(saveFileInfo.FullName, hash))
                    {
                        LogUtil.Logger.Trace("File already downloaded:" + saveFileInfo.Name);
                        return true;
                    }

                    File.Delete(saveFileInfo.FullName);
                }

                // Tying the temporary name to the hash keeps a partial file meant for one expected
                // version from being resumed into another. For savePath app.zip and hash ab12, the
                // partial file is app.zip.ab12.
                var tempSavePath = savePath + "." + hash;
                // Support resume download
                long offset = 0;
                if (File.Exists(tempSavePath))
                {
                    FileInfo tempFileInfo = new FileInfo(tempSavePath);
                    offset = tempFileInfo.Length;
                }

                using (WebClientEx client = new WebClientEx(offset))
                {
                    client.Headers.Add("User-Agent", UserAgent);
                    client.Proxy = GetSystemWebProxy();
                    // Appending to the existing partial file relies on the Range offset set above,
                    // so the received bytes continue the file instead of repeating it.
                    if (File.Exists(tempSavePath))
                    {
                        using (var netStream = client.OpenRead(serverUrl))
                        using (var fileStream = new FileStream(tempSavePath, FileMode.Append, FileAccess.Write))
                        {
                            netStream.CopyTo(fileStream);
                        }
                    }
                    else
                    {
                        client.DownloadFile(serverUrl, tempSavePath);
                    }
                }

                if (CvHelper.CheckFileHash(tempSavePath, hash))
                {
                    File.Move(tempSavePath, saveFileInfo.FullName);
                    LogUtil.Logger.Trace("File downloaded:" + saveFileInfo.Name);
                    return true;
                }

                // A temporary file with a mismatched hash is removed, so the next attempt starts
                // from byte zero instead of resuming bad data.
                File.Delete(tempSavePath);
                LogUtil.Logger.Warn("Download failed, hash is not correct:" + saveFileInfo.Name);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Download {serverUrl} error:{e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns the signed XML text, or null on any failure such as a failed request, unparsable
        /// XML or an untrusted signature. lastEtag changes only on success, so a failed call leaves
        /// it as it was for the next conditional request.
        /// </summary>
        public static string GetXmlString(string url, ref string lastEtag)
        {
            string result = null;

            try
            {
                var httpWebRequest = WebRequest.CreateHttp(url);
                httpWebRequest.Method = "GET";
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                httpWebRequest.Proxy = GetSystemWebProxy();

                if (!string.IsNullOrEmpty(lastEtag))
                {
                    httpWebRequest.Headers.Add(HttpRequestHeader.IfNoneMatch, lastEtag);
                    httpWebRequest.UserAgent = UserAgent;
                }

                using (var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (var responseStream = httpWebResponse.GetResponseStream())
                    {
                        // the values was deleted by someone conditionally, so an exception will be thrown here becauce the stream is null
                        if (responseStream == null)
                        {
                            throw new NullReferenceException("the stream from internet is null");
                        }

                        // External entity resolution is off and whitespace is kept, matching how
                        // IsXmlStringTrusted reloads the text for its signature check.
                        XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                        doc.Load(responseStream);
                        if (CvHelper.IsXmlStringTrusted(doc.InnerXml, out var debugInfo) == false)
                        {
                            LogUtil.Logger.Debug(debugInfo);
                            throw new Exception("The document is not trusted");
                        }

                        result = doc.InnerXml;

                        lastEtag = httpWebResponse.GetResponseHeader("ETag");
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while download " + url + ", " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Reads the system proxy while an ImpersonateHelper instance is alive and returns it after
        /// that scope ends.
        /// </summary>
        private static IWebProxy GetSystemWebProxy()
        {
            using (new ImpersonateHelper())
            {
                return WebRequest.GetSystemWebProxy();
            }
        }
    }
}
