using System.Threading.Tasks;

namespace GenericMessagingAddin.Services
{
    /// <summary>
    /// Callers must handle null, which this contract returns for an unknown id.
    /// </summary>
    public interface IStringLoader
    {
        /// <summary>
        /// Gets a string from one of the list loaders.
        /// </summary>
        /// <param name="appId">The app the string resource list belongs to.</param>
        /// <param name="id">The key in the list to get the text for.</param>
        /// <returns>The requested string or null if it doesn't exist.</returns>
        Task<string> GetStringAsync(string appId, string id);
    }
}
