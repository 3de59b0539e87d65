using EvritraAppsApi.Models.Identity;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Cloud
{
    /// <summary>
    /// The agent that sends user consent to UPE. This gives UPE permission to send push message notifications.
    /// </summary>
    public interface IRegistrar
    {
        /// <summary>
        /// User opts in to receive push notifications.
        /// </summary>
        /// <param name="publicKeys"></param>
        /// <param name="userIdentity"></param>
        /// <param name="upeBaseUrl"></param>
        /// <param name="forceRegister"></param>
        /// <returns></returns>
        Task<bool> RegisterAsync(UserIdentity userIdentity, Uri upeBaseUrl, bool forceRegister, IEnumerable<string> publicKeys);
    }
}
