using GarneVel.Applicable;
using GarneVel.Dependency;
using Evritra.VantageService.Utilities;
using System.Collections.Generic;
using System.Windows;

namespace GarneVel
{
    /// <summary>
    /// Program is the implement of VantageProgram on application level
    /// </summary>
    public class Program : VantageProgram
    {
        /// <summary>
        /// The program main function
        /// </summary>
        /// <param name="args">The args passed to program, it may contains the operate instruct information and deeplink protocol uri</param>
        [System.STAThread]
        private static void Main(string[] args)
        {
            // Setup runs before App is created, so logging and configuration exist when startup
            // begins.
            Setup();

            App application = new App();

            Run(args, application);
        }

        private static void Setup()
        {
            LogUtil.Logger.Setup("GarneVel");
            LogUtil.Logger.Info("ShellPerformanceLog: AppLaunch");
            // Offline edition: no dev server URLs are mapped, and online use, metrics, taskbar
            // pinning and certificate pinning are all off.
            AppConfiguration.Instance.DevServerUrls = new Dictionary<string, string>();
            AppConfiguration.Instance.OnlineSupported = false;
            AppConfiguration.Instance.MetricsSupported = false;
            AppConfiguration.Instance.PinToTaskbarSupported = false;
            AppConfiguration.Instance.CertPinSupported = false;
            AppConfiguration.Instance.AppApplicableDetector = new CommercialVantageApplicableDetector();
        }
    }
}
