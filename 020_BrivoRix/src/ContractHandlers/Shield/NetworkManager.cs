/*
 * Reports Windows network status by running netsh twice, once for the wireless interfaces and once
 * for the interface named "Ethernet", then reading state and SSID lines from the text output.
 * StartNetworkProcess overwrites four private string fields, and each public check reads them
 * right after calling it, so every check starts new processes instead of reusing earlier results.
 * IsPublicNetwork goes through GetConnectedNetwork to pick a profile name, then asks the Windows
 * Network List Manager COM object for the category of matching connected networks. Exceptions are
 * logged and turned into false.
 */
namespace BrivoRix.ContractHandlers.Shield
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using Evritra.VantageService.Utilities;
    using System.Runtime.InteropServices;

    /// <summary>Network Manager Class.</summary>
    public class NetworkManager : INetworkManager
    {
        /// <summary>
        /// These hold the last parsed SSID and state text; they start empty and are overwritten on
        /// each StartNetworkProcess call, so they are only current right after one.
        /// </summary>
        private string _lanProfile = string.Empty;
        private string _wlanProfile = string.Empty;
        private string _lanState = string.Empty;
        private string _wlanState = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkManager"/> class.
        /// </summary>
        public NetworkManager()
        {
        }

        /// <summary>Gets a value indicating whether is public network.</summary>
        /// <returns>The <see cref="bool"/>.</returns>
        public bool IsPublicNetwork()
        {
            try
            {
                string networkProfile = this.GetConnectedNetwork();
                // Creates the Network List Manager COM object from its class ID; if creation or
                // the cast fails, the catch returns false.
                var networkList = (NETWORKLIST.NetworkListManager)Activator.CreateInstance(
                       Marshal.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")));
                // A network matches when its name contains the profile text, so an empty profile
                // matches every connected network. The result is true if any matching network is
                // in the public category.
                return networkList.GetNetworks(NETWORKLIST.NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED)
                       .Cast<NETWORKLIST.INetwork>()
                       .Where(network => network.GetName().Contains(networkProfile))
                       .Select(network => network.GetCategory())
                       .Any(cat => cat == NETWORKLIST.NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PUBLIC);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("exception at gettting public network method - " + ex.Message);
                return false;
            }
        }

        /// <summary>Gets a value indicating whether is connected to WI-Fi.</summary>
        /// <returns>The <see cref="bool"/>.</returns>
        public bool IsConnectedToWifi()
        {
            try
            {
                this.StartNetworkProcess();
                LogUtil.Logger.Debug("wlanstate - " + this._wlanState);
                LogUtil.Logger.Debug("lanstate - " + this._lanState);
                // Wi-Fi counts only when the wireless state lacks "disconnected" and the Ethernet
                // state contains it, so with both connected this returns false. Lowercasing makes
                // the match case-insensitive.
                return !this._wlanState.ToLower().Contains("disconnected") &&
                    this._lanState.ToLower().Contains("disconnected");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("exception at IsConnectedToWifi method - " + ex.Message);
                return false;
            }
        }

        /// <summary>Gets a value indicating whether network is available.</summary>
        /// <returns>The <see cref="bool"/>.</returns>
        public bool IsNetworkAvailable()
        {
            try
            {
                this.StartNetworkProcess();
                LogUtil.Logger.Debug("wlanstate - " + this._wlanState);
                LogUtil.Logger.Debug("lanstate - " + this._lanState);
                // True if either interface state lacks "disconnected", so one connected adapter is
                // enough.
                return !this._wlanState.ToLower().Contains("disconnected") ||
                    !this._lanState.ToLower().Contains("disconnected");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("exception at IsNetworkAvailable method - " + ex.Message);
                return false;
            }
        }

        /// <summary>Gets a value indicating whether is connected to ethernet.</summary>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool IsConnectedToEthernet()
        {
            try
            {
                this.StartNetworkProcess();
                // The reverse of the Wi-Fi check: wireless must read disconnected and Ethernet
                // must not.
                return this._wlanState.ToLower().Contains("disconnected") &&
                    !this._lanState.ToLower().Contains("disconnected");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("exception at IsConnectedToEthernet method - " + ex.Message);
                return false;
            }
        }

        /// <summary>Gets the connected network.</summary>
        /// <returns>The <see cref="string"/>.</returns>
        private string GetConnectedNetwork()
        {
            // IsConnectedToWifi runs both netsh commands, and IsConnectedToEthernet runs them
            // again, so the profile returned comes from the latest run.
            if (!this.IsConnectedToWifi())
            {
                return this.IsConnectedToEthernet() ? this._lanProfile : string.Empty;
            }

            return this._wlanProfile;
        }

        /// <summary>Starts network process.</summary>
        private void StartNetworkProcess()
        {
            try
            {
                // Reading to the end before splitting collects the whole netsh output; blank lines
                // are dropped.
                string[] wlanProcessResult = this.StartWLanProcess()?.StandardOutput.ReadToEnd()
                    .Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                string[] lanProcessResult = this.StartLanProcess()?.StandardOutput.ReadToEnd()
                    .Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                // If no matching line is found the state becomes "disconnected", so the checks
                // treat that interface as down.
                this._lanState = lanProcessResult.FirstOrDefault(l =>
                    l.ToLower().Contains("connect state")) ?? "disconnected";
                this._wlanState = wlanProcessResult.FirstOrDefault(l =>
                    l.ToLower().Contains("state")) ?? "disconnected";
                // BSSID lines also contain "ssid" and are skipped. Example: "SSID : HomeNet"
                // splits on ":" into the label and " HomeNet", and element 1 trimmed gives
                // "HomeNet"; text after any further colon is dropped.
                string ssid = wlanProcessResult.FirstOrDefault(l => l.ToLower().Contains("ssid") &&
                    !l.ToLower().Contains("bssid"));
                this._wlanProfile = ssid == null ? string.Empty : ssid.Split(new string[] { ":" }, 
                    StringSplitOptions.RemoveEmptyEntries)[1].TrimStart();
                string ethernetSsid = lanProcessResult.FirstOrDefault(l => l.ToLower().Contains("ssid") &&
                    !l.ToLower().Contains("bssid"));
                // A line with nothing after the colon leaves one element, so indexing [1] throws;
                // the catch keeps the new state fields but the profile fields from the earlier
                // run.
                this._lanProfile = ethernetSsid == null ? string.Empty : ethernetSsid.Split(new string[] { ":" }, 
                    StringSplitOptions.RemoveEmptyEntries)[1].TrimStart();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("exception at StartNetworkProcess method - " + ex.Message);
            }
        }

        /// <summary>Starts the WLAN process.</summary>
        /// <returns>The <see cref="Process"/>.</returns>
        private Process StartWLanProcess()
        {
            // Runs netsh from the system directory with no shell or window and redirected output,
            // and returns the process already started so the caller can read it.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = Environment.SystemDirectory + "\\netsh.exe",
                    Arguments = @"wlan show interfaces ",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            process.Start();
            return process;
        }

        /// <summary>Starts the Ethernet process.</summary>
        /// <returns>The <see cref="Process"/>.</returns>
        private Process StartLanProcess()
        {
            // Only the interface named exactly "Ethernet" is queried; the doubled quotes put
            // quotation marks around the name in the argument.
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = Environment.SystemDirectory + "\\netsh.exe",
                    Arguments = @"interface show interface name=""Ethernet"" ",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            process.Start();
            return process;
        }
    }
}
