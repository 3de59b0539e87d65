/*
 * Turns a protocol activation URI into a web route. It records the launch type and path on
 * StartUpInfo, rewrites toast URIs, and sets DependencyAgent.ForceRefresh only for the
 * manual-upgrade URI. It then makes the URI URL-safe Base64 and adds it to RouteRoot as the
 * protocol query. HandleProtocolAsync first offers the activation to GenericMessageHandler and
 * then awaits DependencyAgent with that route.
 */
using GarneVel.Config;
using GarneVel.Dependency;
using GarneVel.InjectionObject;
using GarneVel.InjectionObject.Components;
using GarneVel.Protocol.GenericTaskHandler;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Constants = GarneVel.Protocol.Constants;

namespace GarneVel.Protocol.Protocol
{
    public sealed class ProtocolManager
    {
        private static readonly ProtocolManager Instance = new ProtocolManager();
        private const string ManualUpgradeProtocol = "evritra-vantage3:dashboard?manual-upgrade=true";
        public static ProtocolManager GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Converts standard Base64 to URL-safe form: + becomes -, / becomes _, and trailing =
        /// padding is removed. For example, "ab+/c==" becomes "ab-_c".
        /// </summary>
        public static string SaltBase64String(string origin)
        {
            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        origin, @"\+", "-"),
                    @"\/", "_"),
                @"\=+$", string.Empty);
        }

        public async Task<bool> HandleProtocolAsync(VantageActivationArgs args)
        {
            // if present, this method will return true, means we need to wait the result of present launch
            GenericMessageHandler.GetInstance().HandleForegroundRequest(args);
            // The forwarding result is ignored, so the dependency launch runs whether or not the
            // notification was forwarded.
            return await DependencyAgent.HandleLaunchAsync(GetTargetUrl(args.Uri));
        }

        private string GetTargetUrl(Uri uri)
        {
            VantageAPI.Instance.StartUpInfo.LaunchType = LaunchType.Protocol.ToString();
            VantageAPI.Instance.StartUpInfo.LaunchParms = uri?.PathAndQuery ?? string.Empty;

            // A null URI is treated as the bare scheme, so it still gives a valid protocol route.
            var uriStr = uri == null ? "evritra-vantage3:" : uri.ToString();

            if (uri != null && uriStr.StartsWith("evritra-vantage3:toast?", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                // The whole query minus its leading '?' is lowercased, e.g.
                // "evritra-vantage3:toast?Id=A" becomes "evritra-companion:id=a".
                uriStr = "evritra-companion:" + uri.Query[1..].ToLowerInvariant();
                VantageAPI.Instance.StartUpInfo.LaunchType = LaunchType.Toast.ToString();
            }

            // Only an exact, case-insensitive match of the whole URI sets the flag. Every other
            // URI resets it, so an earlier manual upgrade does not carry over.
            if (!string.IsNullOrWhiteSpace(uriStr) && uriStr.Equals(ManualUpgradeProtocol, StringComparison.InvariantCultureIgnoreCase))
            {
                DependencyAgent.ForceRefresh = true;
            }
            else
            {
                DependencyAgent.ForceRefresh = false;
            }

            // ASCII encoding replaces non-ASCII characters with '?' before the URI is
            // Base64-encoded.
            return ConfigAgent.RouteRoot + "#/?protocol=" + SaltBase64String(Convert.ToBase64String(Encoding.ASCII.GetBytes(uriStr)));
        }
    }
}
