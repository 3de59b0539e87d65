using GenericMessagingAddin.Shared;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Repositories.Config
{
    /// <summary>
    /// A repository agent that gets and sets the configuration from xml
    /// </summary>
    public interface IConfigAgent
    {
        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <returns>The configuration</returns>
        Task<MessagingConfiguration> GetConfigurationAsync();
    }
}
