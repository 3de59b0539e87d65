/*
 * Contract for fetching the nested UserDeviceDataAgent.UserDeviceData type asynchronously.
 */
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Cloud
{
    public interface IUserDeviceDataAgent
    {        
        Task<UserDeviceDataAgent.UserDeviceData> GetUserDeviceDataAsync();

    }
}
