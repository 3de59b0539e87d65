/*
 * Serves the web app from a local copy while offline mode is on. The copy is chosen when the
 * instance is built: the newest dated folder under the brand's Experiences folder, unless the
 * shipped "offline" folder's revision is as new or newer. Each WebView2 request to the route
 * root's host is then mapped, by its first path segment and the rest of its path, to a file under
 * that copy. Paths that resolve outside the copy, or files that don't exist, get a 404. Any other
 * file is read whole and returned with a content type chosen by its extension.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using GarneVel.Config;
using Microsoft.Web.WebView2.Core;

namespace GarneVel.Utilities
{
    /// <summary>
    /// The offline web app: in offline mode the requests to the route root's host are answered from a
    /// local copy, the newest one that the service downloaded ({ConfigurationRoot}\Experiences\{brand}\{yyyyMMdd-HHmm})
    /// unless the copy shipped with the app ("offline", with its offlineRevision.txt) is as new.
    /// </summary>
    public sealed class WebView2RequestInterceptor
    {
        /// <summary>
        /// Downloaded folder names and the text of offlineRevision.txt are both parsed with exactly
        /// this format, so folders with other names are ignored.
        /// </summary>
        private const string RevisionFormat = "yyyyMMdd-HHmm";
        private const string ShippedFolderName = "offline";

        /// <summary>
        /// Created eagerly, so the copy is already chosen when GetInstance first returns; calling
        /// InitializeContentList again picks up newer downloads.
        /// </summary>
        private static readonly WebView2RequestInterceptor Instance = new WebView2RequestInterceptor();

        private string _contentRoot;

        private WebView2RequestInterceptor()
        {
            InitializeContentList();
        }

        public static WebView2RequestInterceptor GetInstance() => Instance;

        public bool IsInOfflineMode { get; set; }

        public bool UntrustedNetwork { get; set; }

        /// <summary>The name of the copy in use: "offline" or the downloaded revision's folder name.</summary>
        public string CurrentUsingFolder { get; private set; }

        /// <summary>Picks the copy to serve from.</summary>
        public void InitializeContentList()
        {
            var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ShippedFolderName);
            var shippedRevision = ReadRevision(Path.Combine(shipped, "offlineRevision.txt"));

            // When no current app is found, the brand folder falls back to "consumer".
            var downloaded = Path.Combine(VantageConfigUtil.ConfigurationRoot, "Experiences", AppIdentify.GetCurrentVantageApp()?.Brand ?? "consumer");
            // This is null when the brand folder is missing or none of its subfolders has a
            // parsable name.
            var latest = Directory.Exists(downloaded)
                ? Directory.GetDirectories(downloaded)
                    .Select(dir => new { Dir = dir, Revision = ParseRevision(Path.GetFileName(dir)) })
                    .Where(it => it.Revision.HasValue)
                    .OrderByDescending(it => it.Revision)
                    .FirstOrDefault()
                : null;

            // A download wins only if it is strictly newer, or if the shipped revision is missing
            // or unparsable; a tie keeps the shipped copy.
            if (latest != null && (!shippedRevision.HasValue || latest.Revision > shippedRevision))
            {
                _contentRoot = latest.Dir;
                CurrentUsingFolder = Path.GetFileName(latest.Dir);
            }
            else
            {
                _contentRoot = shipped;
                CurrentUsingFolder = ShippedFolderName;
            }
            LogUtil.Logger.Info($"WebView2RequestInterceptor: serving offline content from {_contentRoot}");
        }

        /// <summary>"https://host/main/assets/a.js" gives ("main", "assets/a.js"); a URL without an app gives empty names.</summary>
        public Tuple<string, string> GetAppNameAndPathFromUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return new Tuple<string, string>(string.Empty, string.Empty);
            }

            // A split count of 2 keeps the whole remainder as one path. For example, "/main/"
            // trims to "main", giving one segment and an empty path, and "/" gives an empty app
            // name.
            var segments = uri.AbsolutePath.Trim('/').Split(new[] { '/' }, 2);
            return new Tuple<string, string>(segments[0], segments.Length > 1 ? Uri.UnescapeDataString(segments[1]) : string.Empty);
        }

        public void OnWebResourceRequested(CoreWebView2 coreWebView2, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // Requests not answered here are left to load normally; the host comparison ignores
            // case.
            if (!IsInOfflineMode || !Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Host, new Uri(ConfigAgent.RouteRoot).Host, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var appInfo = GetAppNameAndPathFromUrl(args.Request.Uri);
            var path = string.IsNullOrEmpty(appInfo.Item2) ? "index.html" : appInfo.Item2;
            // GetFullPath resolves ".." segments, which the check below compares against the
            // copy's own full path.
            var file = Path.GetFullPath(Path.Combine(_contentRoot, appInfo.Item1, path));
            if (!file.StartsWith(Path.GetFullPath(_contentRoot), StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            {
                args.Response = coreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
                return;
            }

            // The header argument is a single "Content-Type" header line.
            args.Response = coreWebView2.Environment.CreateWebResourceResponse(
                new MemoryStream(File.ReadAllBytes(file)), 200, "OK", "Content-Type: " + ContentTypeOf(file));
        }

        /// <summary>
        /// Trim lets the revision file end with a newline; null or unparsable text gives null.
        /// </summary>
        private static DateTime? ParseRevision(string text) =>
            DateTime.TryParseExact(text?.Trim(), RevisionFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var revision) ? revision : (DateTime?)null;

        /// <summary>
        /// A missing file gives null, so any parsable download wins over the shipped copy.
        /// </summary>
        private static DateTime? ReadRevision(string file) => File.Exists(file) ? ParseRevision(File.ReadAllText(file)) : null;

        private static string ContentTypeOf(string file)
        {
            // Extensions are lowercased first; unlisted extensions and files without one get
            // application/octet-stream.
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": return "text/html";
                case ".js": return "text/javascript";
                case ".css": return "text/css";
                case ".json": return "application/json";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".webm": return "video/webm";
                case ".woff2": return "font/woff2";
                default: return "application/octet-stream";
            }
        }
    }
}
