using System.Threading.Tasks;

namespace GenericMessagingPlugin.Services
{
	/// <summary>
	/// Looks up a string by id within one app's context; the source depends on the implementation.
	/// </summary>
	public interface IStringLoader
	{
		/// <summary>
		/// Retrieve the string from original source of appId.
		/// </summary>
		/// <param name="appId">App context of the string to retrieve.</param>
		/// <param name="id">String identifier</param>
		/// <returns>A task that represents an asynchronous operation.</returns>
		Task<string> GetStringAsync(string appId, string id);
	}
}
