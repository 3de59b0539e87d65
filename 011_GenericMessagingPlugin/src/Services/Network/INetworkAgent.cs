using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GenericMessagingPlugin.Services.Network
{
	/// <summary>
	/// An abstract interface to handle the network connectity and requests.
	/// </summary>
	internal interface INetworkAgent
	{
		/// <summary>
		/// Tests if a client is connected to the internet with a standard system http connectivity test.
		/// </summary>
		bool CheckInternetConnectivity();

		/// <summary>
		/// Executes an http get request from the given uri to get the content of the response as a string.
		/// The web request includes a 'User-Agent' header in the form of 'GenericMessagingPlugin/{pluginVersion}'.
		/// </summary>
		/// <param name="url">The URL of the service to get.</param>
		/// <returns>Task with 'Response.Content.ReadAsStringAsync()'.</returns>
		Task<string> GetHttpResponseAsStringAsync(Uri url);

		/// <summary>
		/// Executes an http get request from the given uri to get the headers of the response.
		/// The web request includes a 'User-Agent' header in the form of 'GenericMessagingPlugin/{pluginVersion}'.
		/// </summary>
		/// <param name="url">The URL of the service to get.</param>
		/// <returns>Task with the response headers by name.</returns>
		Task<Dictionary<string, IEnumerable<string>>> GetHttpResponseHeadersAsync(Uri url);

		/// <summary>
		/// Downloads the content of the given uri to a file.
		/// The web request includes a 'User-Agent' header in the form of 'GenericMessagingPlugin/{pluginVersion}'.
		/// </summary>
		/// <param name="downloadUrl">The URL of the content to download.</param>
		/// <param name="targetFileLocation">The path of the file to write.</param>
		/// <param name="cancelToken">Cancels the download.</param>
		/// <returns>Task with a flag telling whether the download succeeded.</returns>
		Task<bool> DownloadToFileAsync(Uri downloadUrl, string targetFileLocation, CancellationToken cancelToken);
	}
}
