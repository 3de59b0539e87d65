/*
 * Every request goes through one shared HttpClient, after Redirect may have rewritten its address.
 * The three connectivity checks only ask whether any network interface is up, so they say nothing
 * about reaching a server. Text fetches let HTTP errors throw to the caller, while downloads catch
 * every exception, log it and return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;

namespace GenericMessagingPlugin.Services.Network
{
    /// <summary>
    /// HTTP for the messaging engine: connectivity, page text, response headers and downloads. The
    /// setting "MessagingServer" (a base address, in the cloud settings) points the engine's web
    /// addresses at another server, such as one on this machine.
    /// </summary>
    public class NetworkAgent : INetworkAgent, GenericMessagingAddin.Services.Network.INetworkAgent
    {
        private static readonly HttpClient Client = new HttpClient();

        public bool IsInternetAvailable() => NetworkInterface.GetIsNetworkAvailable();

        public bool IsInternetConnected() => NetworkInterface.GetIsNetworkAvailable();

        public bool CheckInternetConnectivity() => NetworkInterface.GetIsNetworkAvailable();

        public async Task<string> GetHttpResponseAsStringAsync(Uri url)
        {
            // EnsureSuccessStatusCode throws HttpRequestException on any non-2xx status, so
            // callers get the exception rather than an error page's text.
            using (var response = await Client.GetAsync(Redirect(url)))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        public async Task<Dictionary<string, IEnumerable<string>>> GetHttpResponseHeadersAsync(Uri url)
        {
            using (var response = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, Redirect(url))))
            {
                // Response and content headers are merged into one case-insensitive map, and no
                // status check is made, so headers come back whatever the status.
                return response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => h.Value, StringComparer.OrdinalIgnoreCase);
            }
        }

        public async Task<bool> DownloadToFileAsync(Uri downloadUrl, string targetFileLocation, CancellationToken cancelToken)
        {
            try
            {
                using (var response = await Client.GetAsync(Redirect(downloadUrl), cancelToken))
                {
                    response.EnsureSuccessStatusCode();
                    // Creates any missing parent folders of the target; File.Create then replaces
                    // an existing file of that name.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFileLocation)));
                    using (var file = File.Create(targetFileLocation))
                    {
                        await response.Content.CopyToAsync(file);
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"NetworkAgent : download of {downloadUrl} failed. ErrMsg: {e.Message}");
                return false;
            }
        }

        private static Uri Redirect(Uri url)
        {
            AddinEnvironment.CloudSettings.TryGetValue("MessagingServer", out var server);
            return string.IsNullOrEmpty(server) ? url : new Uri(new Uri(server), url.PathAndQuery);
        }
    }
}
