using GarneVel.ModernPreloadAddin.Utils;
using Microsoft.Win32;

namespace GarneVel.ModernPreloadAddin
{
    /// <summary>
    /// Constants reference class for ModernPreload Addin
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// ID of the ModernPreload Addin
        /// </summary>
        public const string ExtensionID = "GarneVel.ModernPreloadAddin.App";

        /// <summary>
        /// The unique UDC ID of the AppProvisioning modern plugin. 
        /// </summary>
        public const string PluginTargetID = "618bf3cf-e6b6-4f49-a338-d564c832d07f";

        /// <summary>
        /// The VP common plugin name of the AppProvisioning modern plugin.
        /// </summary>
        public const string PluginTargetName = "AppProvisioningPlugin";

        /// <summary>
        /// The key under which to look for in AddInInfo while reading from and writing to device settings.
        /// </summary>
        public const string AppListAddinSettingKey = "ModernPreloadApps";

        /// <summary>
        /// The Windows registry path where the AppProvisioning Plugin is registered.
        /// </summary>
        public const string PluginUdcRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\UDC\UdcPlugins\AppProvisioningPlugin";
    }
}
