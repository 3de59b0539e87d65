using System.Threading.Tasks;

namespace GenericMessagingPlugin.Services.Cloud
{
    /// <summary>
    /// Defines an interface for a class that can resolve all the device and user specific data for the LSP client.
    /// Implementation needs to collect device and users in a somewhate expensive manner, that's why we need a separate class.
    /// </summary>
    public interface IUserDeviceDataAgent
	{
        /// <summary>
        /// Resolves the device and user specific data for the LSP client.
        /// </summary>
        /// <returns>Task of the user and device data resolution.</returns>
        Task<UserDeviceDataAgent.UserDeviceData> GetUserDeviceDataAsync();
    }
}
