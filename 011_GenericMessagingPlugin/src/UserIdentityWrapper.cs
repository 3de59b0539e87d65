namespace GenericMessagingPlugin
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Evritra.Modern.Utilities.Patterns.Ioc;
    using Evritra.Modern.Utilities.Services.Logging;
    using EvritraAppsApi.Models.Identity;
    using Services.Cloud;
    using Shared;

    /// <summary>
    /// Resolves the User Anonymous Id, User Anonymous Device Id, and Client Agent ID
    /// </summary>
    public class UserIdentityWrapper
    {
        private readonly IUserDeviceDataAgent _deviceDataAgent;

        /// <summary>
        /// Provides access to the UserIdentityWrapper singleton
        /// </summary>
        /// <returns>The singleton instance of the UserIdentityWrapper</returns>
        public static UserIdentityWrapper GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Resolves the anonymous user id
        /// </summary>
        /// <returns>An asynchronous task containing the user anonymous id</returns>
        public async Task<UserIdentity> GetUserIdentityAsync()
        {
            // Only one caller fetches device data at a time. Release in finally keeps a failed
            // fetch from blocking later callers.
            await _userIdentitySemaphoreSlim.WaitAsync();

            var identity = new UserIdentity();
            try
            {
                var deviceData = await _deviceDataAgent.GetUserDeviceDataAsync();
                identity.AnonymousDeviceId = deviceData.AnonymousDeviceId;
                identity.AnonymousUserId = deviceData.AnonymousUserId;
                identity.ClientAgentId = deviceData.ClientId;
                identity.ClientAppId = "YOUR_CLIENT_APP_ID";
            }
            catch (Exception ex)
            {
                // Failures return the identity as far as it was filled, never null. Fields not
                // reached keep their defaults.
                Logger.Log(ex, "UserIdentityWrapper: Cannot get identity");
            }
            finally
            {
                _userIdentitySemaphoreSlim.Release();
            }

            return identity;
        }

        private UserIdentityWrapper()
        {
            // The container must already have IMachineInformationAgent registered when GetInstance
            // is first called.
            var machineInformationAgent = InstanceContainer.GetInstance().Resolve<IMachineInformationAgent>();
            _deviceDataAgent = new UserDeviceDataAgent(machineInformationAgent);
        }

        /// <summary>
        /// With the default thread-safe Lazy mode, the constructor runs at most once. If it throws,
        /// every later GetInstance rethrows the same exception.
        /// </summary>
        private static readonly Lazy<UserIdentityWrapper> Instance = new Lazy<UserIdentityWrapper>(() =>
             new UserIdentityWrapper());

        private SemaphoreSlim _userIdentitySemaphoreSlim = new SemaphoreSlim(1);
    }
}
