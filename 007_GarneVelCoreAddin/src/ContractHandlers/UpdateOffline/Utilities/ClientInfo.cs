using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    /// <summary>
    /// Deserialized from the "SupportedClients" cloud setting. Id is lower-cased wherever it
    /// becomes a lookup key or update target.
    /// </summary>
    public class ClientInfo : SerializeUtil.Serialization<ClientInfo>
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string FetchServer { get; set; }

        public JObject Filter { get; set; }

        // Identifier that could be used as UWP application installation indicator
        public string PackageFamilyName { get; set; }

        // Registry key names under "Software\Microsoft\Windows\CurrentVersion\Uninstall" to query install location.
        public string[] UninstallKeys { get; set; }
    }
}
