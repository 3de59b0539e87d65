using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Network
{
    /// <summary>
    /// This agent performs HTTP communications.
    /// </summary>
    public interface INetworkAgent
    {
        /// <summary>
        /// Determines if Internet is available.
        /// </summary>
        /// <returns>True if available</returns>
        bool IsInternetAvailable();

        /// <summary>
        /// Checks status computer's connection to internet.
        /// </summary>
        /// <returns>True if connected</returns>
        bool IsInternetConnected();

        /// <summary>
        /// Gets the total http response.
        /// </summary>
        /// <param name="url">Url that will receive the http call</param>
        /// <returns>Http Response</returns>
        Task<string> GetHttpResponseAsStringAsync(Uri url);

        /// <summary>
        /// The response headers from the server.
        /// </summary>
        /// <param name="url">Url that will receive the http call</param>
        /// <returns>A dictionary of the headers in name/value pairs.</returns>
        Task<Dictionary<string, IEnumerable<string>>> GetHttpResponseHeadersAsync(Uri url);

        /// <summary>
        /// Downloads a file to local disk.
        /// </summary>
        /// <param name="downloadUrl">The external file to download.</param>
        /// <param name="targetFileLocation">Local path including file name and extension.</param>
        /// <param name="cancelToken">Cancellation token.</param>
        /// <returns>True if file was downloaded</returns>
        Task<bool> DownloadToFileAsync(Uri downloadUrl, string targetFileLocation, CancellationToken cancelToken);
    }
}
