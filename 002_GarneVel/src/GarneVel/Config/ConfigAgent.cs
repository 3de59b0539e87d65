using System;
using System.Collections.Generic;
using System.Linq;

namespace GarneVel.Config
{
    public sealed class ShellConfig
    {
        /// <summary>Seconds to wait for the web app's first content before falling back to the offline copy.</summary>
        public int NavigationTimeOut { get; set; } = 5;

        public ShellHeaders Headers { get; set; } = new ShellHeaders();
    }

    public sealed class ShellHeaders
    {
        /// <summary>The micro front-end apps to load, sent to the server as x-app-map; none by default.</summary>
        public Dictionary<string, string> AppMap { get; set; }
    }

    /// <summary>
    /// Where the web app lives: its entry app and route root (a dev server's URL for the entry app in
    /// AppConfiguration.DevServerUrls replaces the route root), and which hosts the web views trust.
    /// </summary>
    public static class ConfigAgent
    {
        private const string DefaultRouteRoot = "https://vantage.evritra.example/main/index.html";

        public static ShellConfig Config { get; } = new ShellConfig();

        public static string EntryApp => "main";

        public static string RouteRoot =>
            AppConfiguration.Instance.DevServerUrls != null && AppConfiguration.Instance.DevServerUrls.TryGetValue(EntryApp, out var devServerUrl)
                ? devServerUrl
                : DefaultRouteRoot;

        /// <summary>The route root's host, a dev server's host, or a URL that AppConfiguration.AdditionalTrustUrls names.</summary>
        public static bool IsTrustedDomain(Uri uri)
        {
            if (AppConfiguration.Instance.AdditionalTrustUrls.Any(url => uri.ToString().StartsWith(url, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            var trustedHosts = new[] { RouteRoot }.Concat(AppConfiguration.Instance.DevServerUrls?.Values ?? Enumerable.Empty<string>())
                .Select(url => Uri.TryCreate(url, UriKind.Absolute, out var trusted) ? trusted.Host : null);
            return trustedHosts.Any(host => string.Equals(host, uri.Host, StringComparison.OrdinalIgnoreCase));
        }
    }
}
