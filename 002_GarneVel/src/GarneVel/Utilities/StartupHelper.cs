using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GarneVel.Protocol.Launch;
using GarneVel.Protocol.Protocol;
using Windows.ApplicationModel.Activation;

namespace GarneVel.Utilities
{
    /// <summary>Routes an activation: a protocol URI to ProtocolManager, a foreground toast as its toast protocol, anything else to LaunchManager.</summary>
    public static class StartupHelper
    {
        private const string ToastProtocol = "evritra-vantage3:toast?";

        public static async Task HandleOnActivated(VantageActivationArgs args)
        {
            try
            {
                switch (args.Kind)
                {
                    case ActivationKind.Protocol:
                        await ProtocolManager.GetInstance().HandleProtocolAsync(args);
                        break;
                    case ActivationKind.ToastNotification:
                        args.Kind = ActivationKind.Protocol;
                        args.Uri = new Uri(ToastProtocol + args.Arguments);
                        await ProtocolManager.GetInstance().HandleProtocolAsync(args);
                        break;
                    default:
                        LaunchManager.GetInstance();
                        await LaunchManager.HandleLaunchAsync(args);
                        break;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"HandleOnActivated {args.Kind}: {e.Message}");
            }
        }

        /// <summary>Shows the main window at the home page with the URL.</summary>
        public static void NavigateToHomePage(string url)
        {
            var window = AppConfiguration.Instance.MainWindow;
            window.Show();
            window.NavigateToHomePage(url);
        }
    }
}
