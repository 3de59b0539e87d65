// Stand-in for the device connector's AppProvisioning plug-in and the entitlement cloud service
// behind it (neither is here). It answers the plug-in's commands from a local data file of entitled
// apps per device id, $VANTAGE_ROOT/Udc/EntitledApps.json, read at each call:
//   {"<device id>": [{"l1FruPn": "...", "moduleList": [{"moduleFruPn": "...", "size": "...",
//     "version": "...", "licenseKey": "...", "redemptionUrl": "...", "licenseAgreementUrl": "...",
//     "swHomePageUrl": "..."}]}]}
// The commands relayed to the cloud answer {"cppCliMessage": {"response": {"data": <the cloud's
// JSON string {"responseBody": {"result": ...}}>}}}; the download and install commands answer
// {"code", "payload"} at once. No package is fetched or installed: an install of an entitled module
// moves on one stage each time its progress is asked for (downloading 0 %, 50 %, downloaded,
// installing, installed) until CancelDownload drops it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Udc.ClientBroker.Dotnet
{
    internal static class AppProvisioningPlugin
    {
        public const string Name = "AppProvisioningPlugin";

        /// <summary>(step, status, progress) of each stage; step 0 downloads (4 = downloaded), step 1 installs (2 = installed).</summary>
        private static readonly int[][] Stages = { new[] { 0, 0, 0 }, new[] { 0, 0, 50 }, new[] { 0, 4, 100 }, new[] { 1, 0, 50 }, new[] { 1, 2, 100 } };

        /// <summary>The stage of each install in progress, by "l1FruPn/moduleFruPn".</summary>
        private static readonly Dictionary<string, int> Installs = new Dictionary<string, int>();

        public static string DataFile => Path.Combine(VantageConfigUtil.VantageRoot, "Udc", "EntitledApps.json");

        public static (bool success, JObject answer) OnNotification(string command, string data)
        {
            var request = data != null && data.TrimStart().StartsWith("{") ? JObject.Parse(data) : new JObject();
            var apps = EntitledApps((string)request["deviceId"]);
            var module = apps.Where(app => (string)app["l1FruPn"] == (string)request["l1FruPn"])
                .SelectMany(app => app["moduleList"] ?? new JArray())
                .FirstOrDefault(m => (string)m["moduleFruPn"] == (string)request["moduleFruPn"]);
            var install = request["l1FruPn"] + "/" + request["moduleFruPn"];
            lock (Installs)
            {
                switch (command)
                {
                    case "Is-Entitled":
                        return (true, Relayed(new JObject { ["hasEntitlement"] = apps.Count > 0 }));
                    case "Get-EntitledApps":
                        return (true, Relayed(new JObject { ["swList"] = apps }));
                    case "Get-AppsRedemptionCodes":
                        return (true, Relayed(module == null
                            ? new JObject { ["code"] = 1, ["message"] = "The module is not entitled on this device." }
                            : new JObject
                            {
                                ["code"] = 0,
                                ["redemptionInfo"] = new JObject
                                {
                                    ["licenseKey"] = module["licenseKey"],
                                    ["redemptionUrl"] = module["redemptionUrl"],
                                    ["licenseAgreementUrl"] = module["licenseAgreementUrl"],
                                    ["swHomePageUrl"] = module["swHomePageUrl"],
                                },
                            }));
                    case "Install-EntitledApps":
                        if (module == null)
                        {
                            return (false, new JObject { ["code"] = 1 });
                        }
                        Installs[install] = 0;
                        return (true, new JObject { ["code"] = 0 });
                    case "Get-DownloadAndInstallProgress":
                        // an unknown or dropped install answers status 1, "not installed"
                        if (!Installs.TryGetValue(install, out var at))
                        {
                            return (true, new JObject { ["code"] = 0, ["payload"] = new JObject { ["step"] = 0, ["status"] = 1, ["progress"] = 0 } });
                        }
                        var stage = Stages[at];
                        Installs[install] = System.Math.Min(at + 1, Stages.Length - 1);
                        return (true, new JObject { ["code"] = 0, ["payload"] = new JObject { ["step"] = stage[0], ["status"] = stage[1], ["progress"] = stage[2] } });
                    case "CancelDownload":
                        Installs.Clear();
                        return (true, new JObject { ["code"] = 0 });
                    default:
                        return (false, new JObject { ["code"] = 1, ["message"] = "Unknown command " + command });
                }
            }
        }

        private static JArray EntitledApps(string deviceId)
        {
            var file = DataFile;
            var all = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            return deviceId != null && all[deviceId] is JArray apps ? apps : new JArray();
        }

        /// <summary>The plug-in's answer to a command that it relays to the cloud service.</summary>
        private static JObject Relayed(JObject result)
        {
            var cloud = new JObject { ["responseBody"] = new JObject { ["result"] = result } };
            return new JObject { ["cppCliMessage"] = new JObject { ["response"] = new JObject { ["data"] = cloud.ToString(Formatting.None) } } };
        }
    }
}
