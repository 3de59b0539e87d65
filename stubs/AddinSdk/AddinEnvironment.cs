// Stand-in for the add-in SDK's environment (Evritra.VantageService.Utilities.Addin.AddinEnvironment):
// the cloud settings that the service fetched (read from <VantageRoot>/CloudSettings.json, a flat
// JSON object) and the add-in's keep-alive and exit requests to the host.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Addin
{
    public static class AddinEnvironment
    {
        private static Dictionary<string, string> cloudSettings;
        private static int keepAliveCount;

        public static Dictionary<string, string> CloudSettings
        {
            get
            {
                if (cloudSettings == null)
                {
                    var file = Path.Combine(VantageConfigUtil.VantageRoot, "CloudSettings.json");
                    cloudSettings = File.Exists(file)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                        : new Dictionary<string, string>();
                }
                return cloudSettings;
            }
        }

        /// <summary>True while an add-in has asked the host not to unload it.</summary>
        public static bool KeepAlive => keepAliveCount > 0;

        /// <summary>Raised when an add-in asks the host to unload it.</summary>
        public static event Action ExitRequested;

        public static void RequestKeepAlive() => System.Threading.Interlocked.Increment(ref keepAliveCount);

        public static void CancelKeepAlive()
        {
            if (System.Threading.Interlocked.Decrement(ref keepAliveCount) < 0)
            {
                System.Threading.Interlocked.Exchange(ref keepAliveCount, 0);
            }
        }

        /// <summary>The add-in asks to be unloaded: its keep-alive goes with it.</summary>
        public static void Exit()
        {
            System.Threading.Interlocked.Exchange(ref keepAliveCount, 0);
            ExitRequested?.Invoke();
        }

        /// <summary>Sets up the add-in's environment: its cloud settings are read again.</summary>
        public static void Setup(string addinName) => cloudSettings = null;
    }
}
