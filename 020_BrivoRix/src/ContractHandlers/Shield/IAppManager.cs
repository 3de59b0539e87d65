/*
 * Contract to enumerate apps as AppInfo values and to launch an app for a given VpnClient.
 */
using BrivoRix.PayloadTypes;
using System.Collections.Generic;

namespace BrivoRix.ContractHandlers.Shield
{
    public interface IAppManager
    {
        IEnumerable<AppInfo> GetAllApps();
        void LaunchApp(VpnClient vpnClient);
    }
}
