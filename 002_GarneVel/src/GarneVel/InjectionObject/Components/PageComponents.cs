using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Features.Metrics.Services;
using GarneVel.Features.Network;
using GarneVel.InjectionObject.Components.Shared;
using GarneVel.Utilities.COM;
using Windows.ApplicationModel;

namespace GarneVel.InjectionObject.Components
{
    /// <summary>The page's log: writes to the app's log.</summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LogWrapper
    {
        public void Info(string message) => LogUtil.Logger.Info(message);

        public void Warn(string message) => LogUtil.Logger.Warn(message);
    }

    /// <summary>Start-up times (Unix ms) and the launch kind, read by the page as ShellPerformanceInfo.</summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class StartUpInfo
    {
        public long AppStartTime { get; set; }
        public long StartWv2InitTime { get; set; }
        public long EndWv2InitTime { get; set; }
        public long Wv2NaviTime { get; set; }
        public long NavigationStartingTime { get; set; }
        public long DomloadedTime { get; set; }
        public long CompleteNaviTime { get; set; }
        public string LaunchType { get; set; }
        public string LaunchParms { get; set; }

        public string ShellPerformanceInfo => this.ToJson();
    }

    public enum LaunchType
    {
        Launch,
        Protocol,
        Toast
    }

    /// <summary>The network state for the page: "networkchanged" events with "available" / "unavailable".</summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class NetworkMonitor : EventListener
    {
        public NetworkMonitor(NetworkMonitorService service)
        {
            service.NetworkChanged += (sender, state) => DispatchEvent("networkchanged", state);
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class MiscWrapper
    {
    }

    /// <summary>Opens a URI with the app Windows chooses, or with the app of the given package family.</summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LauncherWrapper
    {
        public async void LaunchUriAsync(string uri, string targetPackageFamilyName, object resultCallback = null)
        {
            try
            {
                var options = new Windows.System.LauncherOptions();
                if (!string.IsNullOrEmpty(targetPackageFamilyName))
                {
                    options.TargetApplicationPackageFamilyName = targetPackageFamilyName;
                }
                var launched = await Windows.System.Launcher.LaunchUriAsync(new Uri(uri), options);
                COMHelper.InvokeJsCallBack(resultCallback, launched);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"LaunchUriAsync {uri} failed: {e.Message}");
                COMHelper.InvokeJsCallBack(resultCallback, false);
            }
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GeoLocatorWrapper
    {
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class HttpClientWrapper
    {
    }

    /// <summary>The page's metrics, delivered by the shell's MetricsDeliveryService.</summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class MetricsClient
    {
        private readonly MetricsDeliveryService _deliveryService;

        public MetricsClient(MetricsDeliveryService deliveryService)
        {
            _deliveryService = deliveryService;
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class MSStore
    {
    }

    /// <summary>The shell itself: its package, version, and the page's refresh and in-page redirect.</summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class Shell
    {
        private object _redirectUrlHandler;

        public string PackageFamilyName
        {
            get
            {
                try
                {
                    return Package.Current.Id.FamilyName;
                }
                catch (Exception)
                {
                    // not run from a package
                    return AppDomain.CurrentDomain.FriendlyName;
                }
            }
        }

        public PackageVersion ShellVersion => Package.Current.Id.Version;

        /// <summary>Set when the web view must be made anew on the next home-page navigation.</summary>
        public bool ForceReCreateWebView { get; set; }

        internal Action<string> RefreshRequest { get; set; }

        public void Refresh(string param = null) => RefreshRequest?.Invoke(param);

        /// <summary>The page's own router: RedirectUrl hands it the URL instead of reloading the page.</summary>
        public void SetRedirectUrlHandler(object handler) => _redirectUrlHandler = handler;

        public bool RedirectUrl(string url) =>
            _redirectUrlHandler != null && COMHelper.InvokeJsCallBack(_redirectUrlHandler, url) == 0;
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class FileIO
    {
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class MediaCaptureWrapper
    {
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PowerManagerWrapper
    {
    }

    /// <summary>The web view's Alt+key presses for the page, as "hotkeydown" events ({"AltKey":true,"Key":"a"}).</summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class HotkeyWrapper : EventListener
    {
        public HotkeyWrapper()
        {
            var container = AppConfiguration.Instance.WebAppContainer;
            if (container != null)
            {
                container.WebView2HotKeyDown += (sender, args) => DispatchEvent("hotkeydown", args.ToJson());
            }
        }
    }

    public class VantageKeyEventArgs : EventArgs
    {
        public bool AltKey { get; set; }

        public string Key { get; set; }
    }

    /// <summary>The popup over the page (a header and a content web view); VisibilityChanged shows or hides its grid.</summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class WebviewPopup
    {
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 _header;
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 _popup;

        private WebviewPopup(Microsoft.Web.WebView2.Wpf.WebView2 header, Microsoft.Web.WebView2.Wpf.WebView2 popup)
        {
            _header = header;
            _popup = popup;
        }

        public event EventHandler<bool> VisibilityChanged;

        public static WebviewPopup CreateInstance(Microsoft.Web.WebView2.Wpf.WebView2 header, Microsoft.Web.WebView2.Wpf.WebView2 popup) =>
            new WebviewPopup(header, popup);
    }
}
