/*
 * Process-wide settings singleton read through Instance. Its feature switches, such as
 * MetricsSupported and PinToTaskbarSupported, gate behaviour elsewhere, and the page, window and
 * container slots are filled in at runtime.
 */
using System.Collections.Generic;

using GarneVel.Applicable;
using GarneVel.InjectionObject;
using GarneVel.UserControls;
using GarneVel.Views;

namespace GarneVel
{
    public class AppConfiguration
    {
        public static AppConfiguration Instance { get; } = new AppConfiguration();

        public VantageHomePage HomePage { get; set; }

        public VantageMainWindow MainWindow { get; set; }

        public bool MetricsSupported { get; set; } = true;

        public bool DisableCertPinSupported { get; set; } = false;

        public bool CertPinSupported { get; set; } = true;

        public bool OnlineSupported { get; set; } = true;

        public bool PinToTaskbarSupported { get; set; } = true;

        public Dictionary<string, string> DevServerUrls { get; set; } = new Dictionary<string, string>();

        public List<string> AdditionalTrustUrls { get; set; } = new List<string>()
        {
            "about:blank",
        };

        /// <summary>
        /// Taken from the shell's package family name when the type is initialized, so
        /// VantageAPI.Instance must already be usable then. VantageAppInstance builds its instance
        /// key from this value and uses it to check callers.
        /// </summary>
        public string AppId { get; set; } = VantageAPI.Instance.Shell.PackageFamilyName;

        internal VantageWebAppContainer WebAppContainer { get; set; }

        public IAppApplicableDetector AppApplicableDetector { get; set; } = new DefaultAppApplicableDetector();
    }
}
