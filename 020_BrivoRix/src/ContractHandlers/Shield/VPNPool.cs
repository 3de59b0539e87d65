/*
 * Holds a fixed list of VPN client names and exposes it through VPNPools. The list is built once,
 * when the static class is initialised, and every access returns that same instance.
 */
using System.Collections.Generic;

namespace BrivoRix.ContractHandlers.Shield
{
    public static class VPNPool
    {
        /// <summary>
        /// The entries keep their exact casing and spacing; nothing here normalises them.
        /// </summary>
        private static readonly IEnumerable<string> _vpnPools = new List<string>()
        {
            "PrivateVPN",
            "VyprVPN",
            "IPVANISH VPN",
            "Hotspot Shield VPN - Wifi Proxy",
            "Surfshark",
            "TorGuard",
            "VPN Unlimited",
            "PureVPN",
            "NordVPN",
            "TunnelBear",
            "Private Internet Access",
            "ProtonVPN",
            "hide.me VPN",
            "VPN Unlimited",
            "ExpressVPN",
            "CyberGhost",
            "Cisco AnyConnect Secure Mobility Client",
            "Twingate",
            "GoodAccess",
            "NordLayer",
            "Citrix Gateway",
            "NetScaler",
            "Fortinet",
            "FortiClient",
            "Google Cloud VPN",
            "paloalto Networks GlobalProtect",
            "perimeter81",
            "Zscaler Private Access",
            "Lantern"
        };

        /// <summary>
        /// Returns the stored list itself, not a copy.
        /// </summary>
        public static IEnumerable<string> VPNPools => _vpnPools;
    }
}
