using System;
using System.Collections.Generic;
using System.Linq;

namespace GarneVel.Utilities
{
    /// <summary>One edition of the app: its package family, its brand (the client id the service knows) and its name.</summary>
    public sealed class VantageApp
    {
        public string PackageFamilyName { get; set; }

        public string Brand { get; set; }

        public string ProductName { get; set; }
    }

    /// <summary>Which edition of the app is running, told by the package family name it runs as.</summary>
    public static class AppIdentify
    {
        private static readonly List<VantageApp> KnownApps = new List<VantageApp>
        {
            new VantageApp { PackageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8", Brand = "consumer", ProductName = "GarneVel" },
            new VantageApp { PackageFamilyName = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8", Brand = "consumer", ProductName = "GarneVel Beta" },
            new VantageApp { PackageFamilyName = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8", Brand = "commercial", ProductName = "Commercial GarneVel" },
        };

        /// <summary>The running edition, or null when the app runs under a package family it does not know.</summary>
        public static VantageApp GetCurrentVantageApp() =>
            KnownApps.FirstOrDefault(app => string.Equals(app.PackageFamilyName, AppConfiguration.Instance.AppId, StringComparison.OrdinalIgnoreCase));

        public static string GetProductName() => GetCurrentVantageApp()?.ProductName ?? "GarneVel";

        public static bool IsCommercialVantage() => GetCurrentVantageApp()?.Brand == "commercial";
    }
}
