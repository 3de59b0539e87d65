/*
 * Hosts the main WebView2 control and two popup WebView2 controls, builds one browser environment
 * for all three, and decides whether to load the online web app, fall back to the offline copy, or
 * show a restart dialog. The constructor starts InitWebView, which sets _webViewInitializedEvent
 * once the main core is ready. Navigate waits on that event on a worker thread, sets the
 * interceptor's offline flags from network and certificate checks, and passes the URL to
 * NavigateUrl on the UI dispatcher. WebView2Navigate lets one navigation run at a time through
 * _webViewCanNavigate, which NavigationCompleted sets again. Failed navigations, error responses
 * for critical entry-app files, the loading timeout and browser process crashes lead to
 * ForceNavigateOffline or the WebView2 error dialogs, and a network change back to available can
 * switch the app back online.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Features.Metrics.Helper;
using Features.Metrics.Models;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.Config;
using GarneVel.Dependency;
using GarneVel.Features.Metrics;
using GarneVel.Features.Metrics.MetricEventCreator;
using GarneVel.Features.Network;
using GarneVel.InjectionObject;
using GarneVel.InjectionObject.Components;
using GarneVel.InjectionObject.Components.RpcClients;
using GarneVel.Resources;
using GarneVel.UserControls;
using GarneVel.Utilities;
using GarneVel.Views;
using GarneVel.Views.Dialog;
using Microsoft.Web.WebView2.Core;
using Vanara.PInvoke;
using WpfAnimatedGif;
using User32 = Vanara.PInvoke.User32;
using VirtualKey = Windows.System.VirtualKey;

namespace GarneVel.UserControls
{
    public partial class VantageWebAppContainer : UserControl
    {
        /// <summary>
        /// Registered with an empty-string default. Only the CLR setter below stores _url and
        /// starts navigation.
        /// </summary>
        public static readonly DependencyProperty NavigationUrlProperty = DependencyProperty.Register(
            "NavigationUrl", typeof(string), typeof(VantageWebAppContainer), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Compared with the ExitCode of a failed browser process to choose the code-integrity
        /// dialog instead of the common error dialog.
        /// </summary>
        private const int STATUS_INVALID_IMAGE_HASH = unchecked((int)0xC0000428);
        /// <summary>
        /// Starts unset and is set once by InitWebView after the main core and the user-agent
        /// override are ready. Navigate blocks on it from a worker thread. It is never reset, so
        /// later navigations pass straight through.
        /// </summary>
        private readonly ManualResetEvent _webViewInitializedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts set so the first navigation can go ahead. WebView2Navigate waits on it and resets
        /// it, and CoreWebView2_NavigationCompleted sets it again, so each navigation waits until
        /// the previous one has completed.
        /// </summary>
        private readonly ManualResetEvent _webViewCanNavigate = new ManualResetEvent(true);
        private readonly ManualResetEventSlim _sleeper = new ManualResetEventSlim(false);
        /// <summary>
        /// Appended to AdditionalBrowserArguments and so begins with a space. The variant below
        /// also disables RendererCodeIntegrity and is used only when NeedDisableCodeIntegrity
        /// returns true.
        /// </summary>
        private const string Wv2DisableFeatures = " --disable-features=msWebOOUI,msPdfOOUI";
        private const string Wv2DisableFeaturesWithCodeIntegrity = " --disable-features=msWebOOUI,msPdfOOUI,RendererCodeIntegrity";
        /// <summary>
        /// Appended only when IsRemoteDebuggingPortEnabled reads "true" from the registry.
        /// </summary>
        private const string Wv2EnableRemoteDebuggingPort = " --remote-debugging-port=9222";
        /// <summary>
        /// Stays null when NavigationTimeOut is zero or less. The start and stop helpers check for
        /// null, so navigation then runs without a timeout.
        /// </summary>
        private DispatcherTimer _loadingTimeoutTimer;
        /// <summary>
        /// Cleared when a trusted top-level navigation starts and set on DOMContentLoaded. The
        /// timeout tick falls back offline only while this is false.
        /// </summary>
        private bool _isDomContentLoaded;

        /// <summary>
        /// Each entry is used as a regular expression through Regex.IsMatch against the path part
        /// of the URL. IsMatch searches anywhere in the string and '.' matches any character, so
        /// "main.*.js" matches "main.4f2a.js" and any other path containing such a run.
        /// </summary>
        private readonly List<string> _criticalResources = new List<string>
        {
            "index.html",
            "styles.*.css",
            "main.*.js",
            "runtime.*.js",
            "polyfills.*.js",
            "scripts.*.js",
            "AnimatedSplashScreen.webm",
            "AnimatedSplashScreen.gif"
        };

        /// <summary>
        /// Schemes that are launched externally even when the system launcher reports no handler
        /// for them.
        /// </summary>
        private readonly List<string> _allowedList = new List<string> { Uri.UriSchemeHttps, Uri.UriSchemeMailto };
        /// <summary>
        /// Schemes that are never launched externally, even when a system handler exists. Plain
        /// http is in this list, so only https web links leave the app.
        /// </summary>
        private readonly List<string> _disallowList = new List<string>
        {
            Uri.UriSchemeFile, Uri.UriSchemeFtp, Uri.UriSchemeSftp, Uri.UriSchemeFtps, Uri.UriSchemeGopher,
            Uri.UriSchemeHttp, Uri.UriSchemeWs, Uri.UriSchemeWss, Uri.UriSchemeNews, Uri.UriSchemeNntp,
            Uri.UriSchemeSsh, Uri.UriSchemeTelnet, Uri.UriSchemeNetTcp, Uri.UriSchemeNetPipe,
        };

        /// <summary>
        /// The last URL assigned through NavigationUrl. Navigate, ForceNavigateOffline, the timeout
        /// log and the navigation metrics all read it.
        /// </summary>
        private string _url;

        public VantageWebAppContainer()
        {
            InitializeComponent();
            // Exposes the named XAML elements so that other code can reach the three WebView2
            // controls.
            WebView2 = webView;
            LidPopup = webViewPopup;
            LidPopupHeader = webViewPopupHeader;

            // Registers this instance as the app-wide container. A later instance replaces it.
            AppConfiguration.Instance.WebAppContainer = this;

            // InitWebView is async void, so the constructor returns before the core exists.
            // Navigate covers this by waiting on _webViewInitializedEvent.
            InitWebView();
            // Created here, before any navigation, so that NavigateUrl and RefreshRequest can
            // start it.
            InitializeLoadingTimeOutTimer();
            Unloaded += VantageWebAppContainer_Unloaded;
            Loaded += VantageWebAppContainer_Loaded;
            // Instance_NetworkChanged compares each new state with _networkPreState, so only a
            // change to "available" can bring the app back online.
            NetworkMonitorService.Instance.NetworkChanged += Instance_NetworkChanged;
        }

        /// <summary>
        /// Raised by Controller_AcceleratorKeyPressed for keys pressed together with Alt. Key holds
        /// the lowercase VirtualKey name.
        /// </summary>
        public event EventHandler<VantageKeyEventArgs> WebView2HotKeyDown;

        /// <summary>
        /// Carries the main view's basic-authentication arguments through unchanged, so subscribers
        /// can supply credentials on them.
        /// </summary>
        public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs> WebView2BasicAuthenticationRequested;

        public Microsoft.Web.WebView2.Wpf.WebView2 WebView2 { get; }

        public Microsoft.Web.WebView2.Wpf.WebView2 LidPopup { get; }

        public Microsoft.Web.WebView2.Wpf.WebView2 LidPopupHeader { get; }

        /// <summary>
        /// Built in InitWebView before the environment is created, and exposed so the arguments in
        /// use can be read.
        /// </summary>
        public string AdditionalBrowserArguments { get; private set; }
        /// <summary>
        /// A folder under LocalApplicationData keyed by AppId. It is shared by all three controls
        /// because they use one environment.
        /// </summary>
        public string UserDataFolder { get; private set; }

        public string NavigationUrl
        {
            get => (string)GetValue(NavigationUrlProperty);

            set
            {
                SetValue(NavigationUrlProperty, value);
                // A null or empty value is stored but does not navigate. Every non-empty
                // assignment starts a new Navigate, even when the URL is the same.
                _url = value;
                if (!string.IsNullOrEmpty(_url))
                {
                    Navigate();
                }
            }
        }

        /// <summary>
        /// Used by RefreshRequest. A failure is logged and not rethrown, so the timeout timer
        /// started before it still runs.
        /// </summary>
        public void Reload()
        {
            try
            {
                webView.Reload();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Reload failed. ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// Makes the view visible and hooks window-state and display-settings changes. Without a
        /// main window yet, it returns before hooking anything.
        /// </summary>
        private void VantageWebAppContainer_Loaded(object sender, RoutedEventArgs e)
        {
            LogUtil.Logger.Trace("Page Loaded, Registering");
            webView.Visibility = Visibility.Visible;

            if (Application.Current.MainWindow == null)
            {
                return;
            }

            ThemeManager.Instance.SetWebViewPopupBackgroundColor();
            Application.Current.MainWindow.StateChanged += MainWindow_StateChanged;

            // SystemEvents is static and keeps this handler alive until Unloaded removes it.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        }

        /// <summary>
        /// Undoes the Loaded subscriptions. Application.Current is null-checked because Unloaded
        /// can run during shutdown.
        /// </summary>
        private void VantageWebAppContainer_Unloaded(object sender, RoutedEventArgs e)
        {
            LogUtil.Logger.Trace("Page Unloaded, UnRegistering");
            if (Application.Current?.MainWindow == null)
            {
                return;
            }

            Application.Current.MainWindow.StateChanged -= MainWindow_StateChanged;

            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
        }

        /// <summary>
        /// Hides the browser while the window is minimized. Hidden keeps its layout space, so
        /// restoring does not trigger a new layout.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                webView.Visibility = window.WindowState == WindowState.Minimized ? Visibility.Hidden : Visibility.Visible;
            }
        }

        /// <summary>
        /// After a display change, nudges the main window size and moves focus back to the browser,
        /// unless a modal dialog is open.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("SystemEvents_DisplaySettingsChanged, try to focus WebView2 Control");
            if (Application.Current.MainWindow is VantageMainWindow mainWindow)
            {
                try
                {
                    // Skipped while a modal dialog is open so that focus is not taken away from
                    // the dialog.
                    if (WindowHelper.AlreadyOpenedModelDialog())
                    {
                        LogUtil.Logger.Info("SystemEvents_DisplaySettingsChanged, skip to focus WebView2 Control because of opened dialog");
                        return;
                    }

                    // Shrinking the width by one and restoring it makes the window pass through
                    // two size changes before the view is focused again.
                    mainWindow.Width -= 1;
                    mainWindow.Width += 1;
                    webView.Focus();
                }
                catch (Exception exc)
                {
                    LogUtil.Logger.Error($"SystemEvents_DisplaySettingsChanged: {exc.Message}");
                }
            }
        }

        /// <summary>
        /// Runs when the main core finishes creating. On success it wires every core event, the
        /// host objects, the startup script and the refresh callback.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object sender,
            CoreWebView2InitializationCompletedEventArgs e)
        {
            LogUtil.Logger.Info($"WebView_CoreWebView2InitializationCompleted, IsSuccess: {e.IsSuccess}");
            // On failure none of the handlers below are attached, and the user sees the common
            // error dialog.
            if (!e.IsSuccess)
            {
                LogUtil.Logger.Error("WebView_CoreWebView2InitializationCompleted failed. ErrMsg: " + e.InitializationException?.Message);
                HandleWv2CommonError();
                return;
            }

            try
            {
                // Read through reflection. When it returns null, accelerator keys are not handled
                // and the rest of the setup continues.
                var wv2Controller = GetWebView2Controller();
                if (wv2Controller != null)
                {
                    wv2Controller.AcceleratorKeyPressed += Controller_AcceleratorKeyPressed;
                }

                // With the built-in error page off, a failed navigation shows no browser error
                // page, and CoreWebView2_NavigationCompleted decides whether to go offline
                // instead.
                webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView.CoreWebView2.FrameNavigationStarting += CoreWebView2_FrameNavigationStarting;
                webView.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
                // The "*" filter for all contexts sends every request to
                // CoreWebView2_WebResourceRequested, where the interceptor decides what to serve.
                webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                webView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
                webView.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;
                webView.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
                webView.CoreWebView2.FrameCreated += CoreWebView2_FrameCreated;
                // These host objects are added for the top-level document. Frames get their own
                // copies in CoreWebView2_FrameCreated, limited to the RouteRoot origin.
                webView.CoreWebView2.AddHostObjectToScript("vantageAPI", VantageAPI.Instance);
                webView.CoreWebView2.AddHostObjectToScript("vantageRpcClient", new VantageRpcClientWrapper());
                // Turns off the browser's own shortcuts. AcceleratorKeyPressed still fires, so
                // Controller_AcceleratorKeyPressed decides what Space, Ctrl+Shift+F12 and Alt
                // combinations do.
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

                // Registered in this handler, so the script runs on documents created after this
                // point.
                LoadScript();
                // The web app calls this to reload. "buildin" forces offline mode and
                // "apply-latest-webapp" rebuilds the interceptor's content list. Any other value
                // just reloads. The comparison ignores case, so "BuildIn" counts as "buildin".
                VantageAPI.Instance.Shell.RefreshRequest = (param) =>
                {
                    LogUtil.Logger.Info($"Refresh requested, param: {param}. Shell is going to reloads the current page.");
                    var reloadLogMsg = string.Empty;
                    if (!string.IsNullOrWhiteSpace(param) && param.Equals("buildin", StringComparison.OrdinalIgnoreCase))
                    {
                        reloadLogMsg = "reload(web-request)";
                        WebView2RequestInterceptor.GetInstance().IsInOfflineMode = true;
                        WebView2RequestInterceptor.GetInstance().UntrustedNetwork = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(param) && param.Equals("apply-latest-webapp", StringComparison.OrdinalIgnoreCase))
                    {
                        reloadLogMsg = "reload(reload(web-request-apply-latest-webapp))";
                        WebView2RequestInterceptor.GetInstance().InitializeContentList();
                    }

                    // reloadLogMsg stays empty for a plain reload, so the metric shows which of
                    // the three paths was taken.
                    DeliveryHelper.SendWithShell(AppLaunchMetricsCreator.CreatePageReloadEvent(NavigationUrl, reloadLogMsg));
                    // Armed before Reload, so a reload that never reaches DOMContentLoaded within
                    // NavigationTimeOut seconds falls back offline, unless the app is already
                    // offline.
                    StartLoadingTimeOutTimer();
                    Reload();
                };
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("Exception while WebView_CoreWebView2InitializationCompleted. ErrMsg: " + exc.Message);
                HandleWv2CommonError();
            }

            // Also runs after the caught-exception path, but not after the IsSuccess failure,
            // which returns earlier.
            VantageAPI.Instance.StartUpInfo.NavigationStartingTime =
                DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Marks every new-window request as handled, so no browser window opens, and launches the
        /// URI outside the app only when the scheme rules allow it. An unparseable Uri throws into
        /// the catch and is only logged.
        /// </summary>
        private async void WebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                // Set before the first await, because the handler returns to WebView2 at that
                // await.
                e.Handled = true;
                var uri = new Uri(e.Uri);

                // windows browser
                var isWindowsUrlSupported = await Windows.System.Launcher.QueryUriSupportAsync(uri, Windows.System.LaunchQuerySupportType.Uri);
                var handled = isWindowsUrlSupported == Windows.System.LaunchQuerySupportStatus.Available;
                if (uri.IsFile || uri.IsUnc || _disallowList.Contains(uri.Scheme))
                {
                    handled = false;
                }

                if (handled || _allowedList.Contains(uri.Scheme))
                {
                    // Not awaited, so errors from the launch are not seen here.
                    VantageAPI.Instance.Launcher.LaunchUriAsync(e.Uri, null, null);
                }
                else
                {
                    LogUtil.Logger.Warn($"insecure new window requested! url: {uri}");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Denies by default. A request from the RouteRoot host gets every permission kind, and
        /// hosts ending in a fixed suffix get only geolocation. An exception while parsing leaves
        /// the request denied.
        /// </summary>
        private void WebView_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            try
            {
                e.State = CoreWebView2PermissionState.Deny;
                Uri uri = new Uri(e.Uri);
                Uri routeRootUri = new Uri(ConfigAgent.RouteRoot);

                if (uri.Host.Equals(routeRootUri.Host, StringComparison.InvariantCultureIgnoreCase))
                {
                    e.State = CoreWebView2PermissionState.Allow;
                }
                else if (uri.Host.EndsWith("pcsupport.example", StringComparison.InvariantCultureIgnoreCase)
                && e.PermissionKind == CoreWebView2PermissionKind.Geolocation)
                {
                    e.State = CoreWebView2PermissionState.Allow;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private void WebView_BasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs args)
        {
            WebView2BasicAuthenticationRequested?.Invoke(this, args);
        }

        /// <summary>
        /// Logs every request, since the filter covers all of them, then hands the request and the
        /// core to the interceptor.
        /// </summary>
        private void CoreWebView2_WebResourceRequested(object sender,
            CoreWebView2WebResourceRequestedEventArgs args)
        {
            LogUtil.Logger.Info("CoreWebView2_WebResourceRequested");
            WebView2RequestInterceptor.GetInstance().OnWebResourceRequested(webView.CoreWebView2, args);
        }

        /// <summary>
        /// Setting the flag stops the timeout tick from falling back offline. The view is then
        /// shown, the connect animation removed and the splash hidden.
        /// </summary>
        private void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            _isDomContentLoaded = true;
            LogUtil.Logger.Info("ShellPerformanceLog: CoreWebView2_DOMContentLoaded");
            VantageAPI.Instance.StartUpInfo.DomloadedTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            ShowWebView();

            if (Application.Current.MainWindow is VantageMainWindow window)
            {
                window.HideSplashAnimation();
            }
        }

        /// <summary>
        /// Cancels untrusted top-level navigations before resetting the DOM flag or the timing, so
        /// a blocked URL leaves both as they were.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            LogUtil.Logger.Info("ShellPerformanceLog: CoreWebView2_NavigationStarting: " + e.Uri);
            if (!ConfigAgent.IsTrustedDomain((new Uri(e.Uri))))
            {
                e.Cancel = true;
                return;
            }

            _isDomContentLoaded = false;
            VantageAPI.Instance.StartUpInfo.NavigationStartingTime =
                DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Frames on trusted domains always pass. Other frames must use https, so an http advert
        /// frame is cancelled while an https one from any host is allowed.
        /// </summary>
        private void CoreWebView2_FrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            LogUtil.Logger.Info($"CoreWebView2_FrameNavigationStarting: {e.Uri}");
            var url = new Uri(e.Uri);
            if (ConfigAgent.IsTrustedDomain((new Uri(e.Uri))))
            {
                return;
            }

            if (url.Scheme != Uri.UriSchemeHttps )
            {
                LogUtil.Logger.Info("CoreWebView2_FrameNavigationStarting: cancel navigation since URL is not https");
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Releases the navigation gate whether or not the navigation succeeded, then schedules
        /// memory tuning ten seconds later on a pool thread. Each completion queues its own run.
        /// </summary>
        private void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            LogUtil.Logger.Info("ShellPerformanceLog: CoreWebView2_NavigationCompleted, " +
                           $"IsSuccess: {e.IsSuccess}, " +
                           $"HttpStatusCode: {e.HttpStatusCode}, " +
                           $"WebErrorStatus:{e.WebErrorStatus}");
            _webViewCanNavigate.Set();
            VantageAPI.Instance.StartUpInfo.CompleteNaviTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                await Task.Delay(10000);
                MemoryUsageHelper.Initialize();
                MemoryUsageHelper.SetVantageShellProcessPowerThrottling(true);
                MemoryUsageHelper.FreeVantageMemory();
            });

            // Prevents a loop. The first online failure calls ForceNavigateOffline, which sets
            // both interceptor flags, so a failure of the offline load returns at the check below.
            if (!e.IsSuccess && AppConfiguration.Instance.OnlineSupported)
            {
                if (WebView2RequestInterceptor.GetInstance().IsInOfflineMode ||
                    WebView2RequestInterceptor.GetInstance().UntrustedNetwork)
                {
                    LogUtil.Logger.Info("CoreWebView2_NavigationCompleted failed. Do not try to navigate offline since it is already offline");
                    return;
                }

                LogUtil.Logger.Info("CoreWebView2_NavigationCompleted failed, try to navigate offline.");
                ForceNavigateOffline("NavigationCompletedWithError");
            }
        }

        /// <summary>
        /// Acts only while online. It falls back offline when the entry app's index.html comes back
        /// with an XML content type, or when a critical entry-app resource returns status 400 or
        /// higher.
        /// </summary>
        private void CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            LogUtil.Logger.Info($"CoreWebView2_WebResourceResponseReceived: Resource: {e.Request.Uri}, StatusCode: {e.Response.StatusCode}");
            if (WebView2RequestInterceptor.GetInstance().IsInOfflineMode ||
                WebView2RequestInterceptor.GetInstance().UntrustedNetwork)
            {
                LogUtil.Logger.Info("CoreWebView2_WebResourceResponseReceived: Ignore it since already in offline mode.");
                return;
            }

            // Item1 is the app name and Item2 the path within that app, as returned by the
            // interceptor.
            var appInfo = WebView2RequestInterceptor.GetInstance().GetAppNameAndPathFromUrl(e.Request.Uri);
            if (appInfo.Item1 == ConfigAgent.EntryApp && appInfo.Item2 == "index.html")
            {
                if (e.Response.Headers.Where(x => x.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    .Any(x => x.Value.Equals("application/xml", StringComparison.OrdinalIgnoreCase) ||
                              x.Value.Equals("text/xml", StringComparison.OrdinalIgnoreCase)))
                {
                    LogUtil.Logger.Error(
                        $"Failed to load home page {e.Request.Uri} since S3 returns error response, try to navigate offline");
                    // Stops the current load before starting the offline one, so a half-loaded
                    // page does not keep running.
                    StopNavigation();
                    ForceNavigateOffline("FailedToLoadHomePage");
                }
            }

            // For example, a 404 for "main.1a2b.js" of the EntryApp triggers the fallback. A 404
            // for an image, or for another app's files, is ignored.
            if (e.Response.StatusCode >= 400 &&
                AppConfiguration.Instance.OnlineSupported &&
                appInfo.Item1 == ConfigAgent.EntryApp &&
                _criticalResources.Any(x => Regex.IsMatch(appInfo.Item2, x)))
            {
                LogUtil.Logger.Error($"Failed to load critical resource {e.Request.Uri}, try to navigate offline");
                StopNavigation();
                ForceNavigateOffline("FailedToLoadCriticalResource");
            }
        }

        /// <summary>
        /// Always sends metrics. Exits of helper processes (GPU, plugin, sandbox helper, utility)
        /// are tolerated. Any other failure stops navigation and shows a dialog, the code-integrity
        /// one when the exit code is STATUS_INVALID_IMAGE_HASH.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            SendWebView2ProcessFailedMetrics(e);

            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.GpuProcessExited ||
                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.PpapiBrokerProcessExited ||
                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.PpapiPluginProcessExited ||
                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.SandboxHelperProcessExited ||
                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.UtilityProcessExited)
            {
                return;
            }
            
            StopNavigation();

            if (e.ExitCode == STATUS_INVALID_IMAGE_HASH)
            {
                HandleWv2CodeIntegrityError();
            }
            else
            {
                HandleWv2CommonError();
            }
        }

        /// <summary>
        /// Shows a menu only for selected non-blank text, cut down to the item named "copy". If
        /// that item is absent, the menu list is left empty. Every other target has its menu
        /// suppressed through Handled.
        /// </summary>
        private void CoreWebView2_ContextMenuRequested(object sender,
            CoreWebView2ContextMenuRequestedEventArgs args)
        {
            if (args.ContextMenuTarget.Kind == CoreWebView2ContextMenuTargetKind.SelectedText &&
                !string.IsNullOrWhiteSpace(args.ContextMenuTarget.SelectionText))
            {
                var copyMenu = args.MenuItems.FirstOrDefault(x => x.Name.Equals("copy", StringComparison.InvariantCultureIgnoreCase));
                args.MenuItems.Clear();

                if (copyMenu != null)
                {
                    args.MenuItems.Add(copyMenu);
                }
            }
            else
            {
                args.Handled = true;
            }
        }

        private void CoreWebView2_FrameCreated(object sender, CoreWebView2FrameCreatedEventArgs e)
        {
            try
            {
                var uri = new Uri(ConfigAgent.RouteRoot);
                var allowedHosts = new[] { uri.Scheme + "://" + uri.Authority };
                e.Frame.AddHostObjectToScript("vantageAPI", VantageAPI.Instance, allowedHosts);
                e.Frame.AddHostObjectToScript("vantageRpcClient", new VantageRpcClientWrapper(), allowedHosts);
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error($"Error in frameCreated: {ConfigAgent.RouteRoot} \n {exc.Message}");
                HandleWv2CommonError();
            }
        }

        /// <summary>
        /// Space opens the main window's system menu. Ctrl+Shift+F12 opens DevTools. Any other key
        /// with Alt held raises WebView2HotKeyDown. Errors are logged and swallowed so key handling
        /// cannot bring down the view.
        /// </summary>
        private void Controller_AcceleratorKeyPressed(object sender,
            CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            try
            {
                switch ((VirtualKey)e.VirtualKey)
                {
                    case VirtualKey.Space:
                        if (AppConfiguration.Instance.MainWindow != null)
                        {
                            HWND hwnd = new WindowInteropHelper(AppConfiguration.Instance.MainWindow).Handle;

                            HMENU systemMenu = User32.GetSystemMenu(hwnd, false);

                            // The point starts at client (0,0) and is converted to screen
                            // coordinates, so the menu opens at the top-left of the client area.
                            var point = new Vanara.PInvoke.POINT(0, 0);
                            User32.ClientToScreen(hwnd, ref point);

                            var dwFlags = User32.TrackPopupMenuFlags.TPM_RETURNCMD |
                                User32.TrackPopupMenuFlags.TPM_RIGHTBUTTON;

                            // With TPM_RETURNCMD the chosen command id is returned instead of
                            // posted. Zero means nothing was picked, and then no message is sent.
                            var nTrackCommand = User32.TrackPopupMenuEx(systemMenu, dwFlags, point.X, point.Y, hwnd);

                            if (nTrackCommand != 0)
                            {
                                User32.SendMessage(hwnd, 0x112, (IntPtr)nTrackCommand);
                            }
                        }

                        break;
                    case VirtualKey.F12:
                        // Keyboard.Modifiers is WPF's current keyboard state, read on the UI
                        // thread at the time of the event.
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                            (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                        {
                            webView.CoreWebView2?.OpenDevToolsWindow();
                        }

                        break;
                    default:
                        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                        {
                            // The key name is lowercased, for example VirtualKey.A becomes "a" and
                            // Number1 becomes "number1".
                            WebView2HotKeyDown?.Invoke(this, new VantageKeyEventArgs()
                            {
                                AltKey = true,
                                Key = ((VirtualKey)e.VirtualKey).ToString().ToLower()
                            });
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while Controller_AcceleratorKeyPressed. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Order matters. Arguments are built before the environment, the main core is created
        /// before the user-agent override, and the initialized event is set only after the
        /// override, so Navigate never starts on the default user agent. The popups follow and
        /// share the same environment. Any exception shows the common error dialog.
        /// </summary>
        private async void InitWebView()
        {
            try
            {
                LogUtil.Logger.Info("ShellPerformanceLog: Start WV2 Init");
                VantageAPI.Instance.StartUpInfo.StartWv2InitTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
                // For example LocalApplicationData\Packages\<AppId>\LocalState\UDF\.
                UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Packages\" + AppConfiguration.Instance.AppId + @"\LocalState\UDF\");
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required --touch-events --site-per-process";
                if (IsRemoteDebuggingPortEnabled())
                {
                    AdditionalBrowserArguments += Wv2EnableRemoteDebuggingPort;
                }

                // NeedDisableCodeIntegrity can write settings as a side effect, so it runs once
                // per initialization.
                AdditionalBrowserArguments += NeedDisableCodeIntegrity() ? Wv2DisableFeaturesWithCodeIntegrity : Wv2DisableFeatures;
                // The language is the first Windows preferred language, or the current UI culture
                // name such as "en-US" when the list is empty.
                var env = await CoreWebView2Environment.CreateAsync(
                    null,
                    UserDataFolder, new CoreWebView2EnvironmentOptions(AdditionalBrowserArguments,
                    Windows.System.UserProfile.GlobalizationPreferences.Languages.FirstOrDefault() ?? CultureInfo.CurrentUICulture.Name));
                // Reusing env gives all three controls the same user data folder and browser
                // arguments.
                await webView.EnsureCoreWebView2Async(env);
                await OverrideUserAgentDataAsync();
                LogUtil.Logger.Info("ShellPerformanceLog: End WV2 Init");
                VantageAPI.Instance.StartUpInfo.EndWv2InitTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                _webViewInitializedEvent.Set();

                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                // Web messages are off for the main view only. The two popups turn them on below.
                webView.CoreWebView2.Settings.IsWebMessageEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                webView.CoreWebView2.PermissionRequested += WebView_PermissionRequested;
                webView.CoreWebView2.NewWindowRequested += WebView_NewWindowRequested;
                webView.CoreWebView2.BasicAuthenticationRequested += WebView_BasicAuthenticationRequested;

                await webViewPopupHeader.EnsureCoreWebView2Async(env);
                webViewPopupHeader.CoreWebView2.Settings.IsWebMessageEnabled = true;
                webViewPopupHeader.CoreWebView2.Settings.IsStatusBarEnabled = false;
                await webViewPopup.EnsureCoreWebView2Async(env);
                // The popup wrapper is created only after both popup cores exist, and its
                // visibility changes move PopupGrid in and out of RootGrid.
                VantageAPI.Instance.WebviewPopup =
                    WebviewPopup.CreateInstance(webViewPopupHeader, webViewPopup);
                VantageAPI.Instance.WebviewPopup.VisibilityChanged += WebViewPopupVisibilityChanged;
                webViewPopup.CoreWebView2.Settings.IsWebMessageEnabled = true;
                webViewPopup.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Popup new-window requests go through the same launch rules as the main view.
                webViewPopup.CoreWebView2.NewWindowRequested += WebView_NewWindowRequested;
            }
            catch (Exception exc)
            {
                LogUtil.Logger.Error("Exception while InitWebView. ErrMsg: " + exc.Message);
                HandleWv2CommonError();
            }
        }

        /// <summary>
        /// Removes PopupGrid when the popup hides and gives focus back to the main view. On show it
        /// inserts the grid at index 0 only if absent, so repeated shows add no duplicate child.
        /// Index 0 puts it below children added later.
        /// </summary>
        private void WebViewPopupVisibilityChanged(object sender, bool visible)
        {
            if (!visible)
            {
                RootGrid.Children.Remove(PopupGrid);
                webView.Focus();
            }
            else
            {
                if (!RootGrid.Children.Contains(PopupGrid))
                {
                    RootGrid.Children.Insert(0, PopupGrid);
                }
            }
        }

        /// <summary>
        /// Reads assets\script\main.js next to the executable. A missing or empty file means no
        /// script is injected. The returned task is discarded, so a failure to add the script is
        /// not observed here.
        /// </summary>
        private void LoadScript()
        {
            var scriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "script", "main.js");
            if (!File.Exists(scriptPath))
            {
                return;
            }

            var scriptToExecute = File.ReadAllText(scriptPath);
            if (string.IsNullOrEmpty(scriptToExecute))
            {
                return;
            }

            _ = webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(scriptToExecute);
        }

        /// <summary>
        /// A one-shot timer. The tick stops it first, then falls back offline only if
        /// DOMContentLoaded has not fired and the app is not already offline. With
        /// NavigationTimeOut 8, the tick comes 8 seconds after the start.
        /// </summary>
        private void InitializeLoadingTimeOutTimer()
        {
            if (ConfigAgent.Config.NavigationTimeOut > 0)
            {
                _loadingTimeoutTimer = new DispatcherTimer();
                _loadingTimeoutTimer.Interval = TimeSpan.FromSeconds(ConfigAgent.Config.NavigationTimeOut);
                _loadingTimeoutTimer.Tick += (s, e) =>
                {
                    StopLoadingTimeOutTimer();
                    if (!_isDomContentLoaded && !WebView2RequestInterceptor.GetInstance().IsInOfflineMode)
                    {
                        LogUtil.Logger.Info($"Failed to load {_url} in 5 seconds, go to offline webApp");
                        ForceNavigateOffline("NavigateTimeOut");
                    }
                };
            }
        }

        /// <summary>
        /// Starting an already running timer is skipped, so the interval is not restarted by a
        /// second call.
        /// </summary>
        private void StartLoadingTimeOutTimer()
        {
            if (_loadingTimeoutTimer != null && !_loadingTimeoutTimer.IsEnabled)
            {
                _loadingTimeoutTimer.Start();
            }
        }

        private void StopLoadingTimeOutTimer()
        {
            if (_loadingTimeoutTimer != null && _loadingTimeoutTimer.IsEnabled)
            {
                _loadingTimeoutTimer.Stop();
            }
        }

        /// <summary>
        /// Shows and focuses the browser, then removes the first Image named "connectAnimation"
        /// from RootGrid, if one is present.
        /// </summary>
        private void ShowWebView()
        {
            webView.Visibility = Visibility.Visible;
            webView.Focus();
            UIElement connectAnimationImage = null;
            foreach (var child in RootGrid.Children)
            {
                if (child is Image image && image.Name == "connectAnimation")
                {
                    connectAnimationImage = image;
                    break;
                }
            }

            if (connectAnimationImage != null)
            {
                RootGrid.Children.Remove(connectAnimationImage);
            }
        }

        /// <summary>
        /// Builds the looping loading GIF from a resource pack URI, appends it last so it draws
        /// above the other children, and collapses the browser until the next DOMContentLoaded
        /// calls ShowWebView.
        /// </summary>
        private void ShowConnectAnimation()
        {
            var imginfo = new BitmapImage();
            imginfo.BeginInit();
            imginfo.UriSource =
                new Uri("/Evritra.CommonVantage.Shared;component/Assets/RequiredImages/Common/Connection_Loading@4x.gif", UriKind.Relative);
            imginfo.EndInit();
            var image = new Image()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 280.0,
                Height = 280.0,
                Name = "connectAnimation",
                Visibility = Visibility.Visible
            };
            ImageBehavior.SetAnimatedSource(image, imginfo);
            RootGrid.Children.Insert(RootGrid.Children.Count, image);
            webView.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Uses the same "available"/"unavailable" words as the network event. The initializer runs
        /// before the constructor subscribes to that event.
        /// </summary>
        private string _networkPreState =
            NetworkMonitorService.Instance.LastNetworkAvailable ? "available" : "unavailable";
        /// <summary>
        /// Reported in navigation-start metrics. It is only written on offline causes, so it keeps
        /// its last value when a later navigation goes online.
        /// </summary>
        private string _offlineReason = string.Empty;

        /// <summary>
        /// Acts only on a change to "available" while the interceptor is offline, and only once the
        /// current page's certificate passes validation. It then clears both flags and, when online
        /// is supported, shows the animation and refreshes. _networkPreState is updated on every
        /// call.
        /// </summary>
        private async void Instance_NetworkChanged(object sender, string state)
        {
            LogUtil.Logger.Info($"Network state changed from {_networkPreState} to {state} ");
            if (state == "available" && _networkPreState != state && WebView2RequestInterceptor.GetInstance().IsInOfflineMode)
            {
                await Application.Current.Dispatcher.Invoke(async () =>
                {
                    if (string.IsNullOrEmpty(webView.Source?.ToString()))
                    {
                        return;
                    }

                    if (await CertValidatorHelper.Instance.ValidateCertificateAsync(webView.Source.ToString()))
                    {
                        LogUtil.Logger.Info("Network changed, and cert pin passed.");
                        if (Application.Current.MainWindow is VantageMainWindow window)
                        {
                            window.HideSplashAnimation();
                        }

                        WebView2RequestInterceptor.GetInstance().IsInOfflineMode = false;
                        WebView2RequestInterceptor.GetInstance().UntrustedNetwork = false;
                        if (AppConfiguration.Instance.OnlineSupported)
                        {
                            ShowConnectAnimation();
                            VantageAPI.Instance.Shell.Refresh();
                        }
                    }
                });
            }

            _networkPreState = state;
        }

        /// <summary>
        /// Returns true only when the "need disable" flag and the user's agreement are both "true".
        /// After 60 days it allows one retry with code integrity on: it writes the flag back to
        /// false and records the retry, so the next launch starts normally. If the crash happens
        /// again, HandleWv2CodeIntegrityError sets the flag again, and with the retry recorded it
        /// stays disabled from then on.
        /// </summary>
        private bool NeedDisableCodeIntegrity()
        {
            if (!IsDisableWv2RendererCodeIntegrityFlagExist())
            {
                LogUtil.Logger.Info("NeedDisableWv2RendererCodeIntegrity: false");
                return false;
            }

            if (HasAgreedToDisableCodeIntegrity())
            {
                if (!HasTriedLaunchVantageWithCodeIntegrityEnabled() && IsDisableCodeIntegrityFor60Days())
                {
                    LogUtil.Logger.Info("RendererCodeIntegrity disabled for 60 days, try to re-enable code integrity to see if the issue has been resolved.");
                    AddinSettingHelper.WriteCurrentUser("NeedDisableWv2RendererCodeIntegrity", "false");
                    AddinSettingHelper.WriteCurrentUser("TriedReEnableCodeIntegrity", "true");
                    return false;
                }

                LogUtil.Logger.Info("NeedDisableCodeIntegrity: true, will launch Vantage with RendererCodeIntegrity disabled.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parses the date stored at agreement time with the current culture. An empty value gives
        /// false, and a value that fails to parse is logged and also gives false. A date stored 60
        /// full days before now returns true.
        /// </summary>
        private bool IsDisableCodeIntegrityFor60Days()
        {
            try
            {
                var disableCodeIntegrityTimeStr = AddinSettingHelper.ReadCurrentUser("AgreeDisableCodeIntegrityTime");
                if (!string.IsNullOrEmpty(disableCodeIntegrityTimeStr))
                {
                    var disableCodeIntegrityTime = DateTime.Parse(disableCodeIntegrityTimeStr);
                    var passTime = DateTime.Now - disableCodeIntegrityTime;
                    return passTime.TotalDays >= 60;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while IsDisableCodeIntegrityMoreThan60Days. ErrMsg: " + e.Message);
            }

            return false;
        }

        private bool IsDisableWv2RendererCodeIntegrityFlagExist()
        {
            var disableCodeIntegrity = AddinSettingHelper.ReadCurrentUser("NeedDisableWv2RendererCodeIntegrity");
            // The exact lowercase "true" is required, so "True" counts as not set. The same holds
            // for the two flags below.
            return !string.IsNullOrWhiteSpace(disableCodeIntegrity) && "true".Equals(disableCodeIntegrity);
        }

        private bool HasTriedLaunchVantageWithCodeIntegrityEnabled()
        {
            var triedReEnable = AddinSettingHelper.ReadCurrentUser("TriedReEnableCodeIntegrity");
            return !string.IsNullOrWhiteSpace(triedReEnable) && "true".Equals(triedReEnable);
        }

        private bool HasAgreedToDisableCodeIntegrity()
        {
            var agreeDisableCodeIntegrity = AddinSettingHelper.ReadCurrentUser("AgreeDisableCodeIntegrity");
            return !string.IsNullOrWhiteSpace(agreeDisableCodeIntegrity) && "true".Equals(agreeDisableCodeIntegrity);
        }

        /// <summary>
        /// Logs all failure details and sends the metric on a pool thread so the UI handler is not
        /// held up.
        /// </summary>
        private void SendWebView2ProcessFailedMetrics(CoreWebView2ProcessFailedEventArgs e)
        {
            LogUtil.Logger.Error("CoreWebView2_ProcessFailed. " +
                                 $"ProcessDescription: {e.ProcessDescription}, " +
                                 $"ExitCode: {e.ExitCode}, " +
                                 $"ProcessFailedKind: {e.ProcessFailedKind}, " +
                                 $"Reason: {e.Reason}");
            var kind = $"{e.ProcessFailedKind}";
            var exitCode = e.ExitCode;
            var reason = $"{e.Reason}";
            MetricEvent evt = DiagnosticsMetricsCreator.ConstructWv2ProcessFailedMetrics(
                kind, exitCode, reason);
            ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(evt));
        }

        /// <summary>
        /// A Stop failure is logged and not rethrown, so the offline fallback after it still runs.
        /// </summary>
        private void StopNavigation()
        {
            try
            {
                webView.Stop();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while StopNavigation. ErrMsg: " + e.Message);
            }
        }

        /// <summary>
        /// Sets the flag that makes the next launch disable RendererCodeIntegrity. If the user
        /// already agreed, it relaunches through the app's protocol URI right away. Otherwise it
        /// asks: OK records the agreement and its date and relaunches, while any other answer sends
        /// a metric and shuts down.
        /// </summary>
        private void HandleWv2CodeIntegrityError()
        {
            LogUtil.Logger.Info("Vantage was not able to load the webpage due to code integrity issue.");
            VantageAPI.Instance.Shell.ForceReCreateWebView = true;
            AddinSettingHelper.WriteCurrentUser("NeedDisableWv2RendererCodeIntegrity", "true");
            if (HasAgreedToDisableCodeIntegrity())
            {
                VantageAPI.Instance.Launcher.LaunchUriAsync("evritra-vantage3:",
                    AppConfiguration.Instance.AppId);
            }
            else
            {
                VantageUiDispatcher.Run(() =>
                {
                    ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateWebView2ExceptionCodeIntegrityItemViewMetrics()));
                    var msg = GarneVel.Resources.Resources.WebView2ExceptionPage_RendererCodeIntegrityMsg
                        .Replace("GarneVel", AppIdentify.GetProductName());
                    var dialogResult =
                        VantageConfirmationDialog.Show(GarneVel.Resources.Resources.WebView2ExceptionDialog_Title,
                            msg,
                            GarneVel.Resources.Resources.WebView2ExceptionPage_RendererCodeIntegrityMsg_OKBtnTxt,
                            GarneVel.Resources.Resources.LaterBtnTxt);
                    if (dialogResult == ContentDialogResult.Primary)
                    {
                        // The handler is removed before the view is destroyed and its processes
                        // killed, so those exits do not run CoreWebView2_ProcessFailed and open
                        // another dialog.
                        RemoveProcessFailedEventHandler();
                        webView.Destroy();
                        ProcessUtil.KillVantageWv2Processes();
                        AddinSettingHelper.WriteCurrentUser("AgreeDisableCodeIntegrity", "true");
                        // Stored as "yyyy-MM-dd". IsDisableCodeIntegrityFor60Days later parses
                        // this value.
                        AddinSettingHelper.WriteCurrentUser("AgreeDisableCodeIntegrityTime", DateTime.Now.ToString("yyyy-MM-dd"));
                        VantageAPI.Instance.Launcher.LaunchUriAsync("evritra-vantage3:",
                            AppConfiguration.Instance.AppId);
                        ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateCodeIntegrityFeatureClickMetrics("OK")));
                        return;
                    }
                    else if (dialogResult == ContentDialogResult.Secondary)
                    {
                        DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateCodeIntegrityFeatureClickMetrics("Close"));
                    }
                    else if (dialogResult == ContentDialogResult.Close)
                    {
                        DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateCodeIntegrityFeatureClickMetrics("Later"));
                    }

                    Application.Current.Shutdown();
                });
            }
        }

        /// <summary>
        /// Flags the WebView for re-creation and shows a restart dialog on the UI dispatcher. The
        /// second button text is empty when Feedback Hub is not installed. Restart tears down the
        /// view and relaunches, report opens feedback and shuts down, and close shuts down. Any
        /// other result does nothing.
        /// </summary>
        private void HandleWv2CommonError()
        {
            VantageAPI.Instance.Shell.ForceReCreateWebView = true;
            VantageUiDispatcher.Run(async () =>
            {
                ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateWebView2ExceptionItemViewMetrics()));
                var contentTitle = GarneVel.Resources.Resources.WebView2ExceptionDialog_Title;
                var contentText = GarneVel.Resources.Resources.WebView2ExceptionDialog_CommonContent;
                var primaryBtnText = GarneVel.Resources.Resources.WebView2ExceptionDialog_RestartVantageBtnTxt;
                var ret = VantageConfirmationDialog.Show(contentTitle, contentText, primaryBtnText,
                    (await FeedBackHubHelper.IsFeedbackHubInstalledAsync()) ?
                        GarneVel.Resources.Resources.WebView2ExceptionDialog_ReportIssueBtnTxt : string.Empty);
                if (ret == ContentDialogResult.Primary)
                {
                    ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateWV2CommonErrorFeatureClickMetrics("RestartVantage")));
                    RemoveProcessFailedEventHandler();
                    webView.Destroy();
                    ProcessUtil.KillVantageWv2Processes();
                    VantageAPI.Instance.Launcher.LaunchUriAsync("evritra-vantage3:",
                        AppConfiguration.Instance.AppId);
                }
                else if (ret == ContentDialogResult.Secondary)
                {
                    ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateWV2CommonErrorFeatureClickMetrics("ReportIssue")));
                    await FeedBackHubHelper.LaunchMSFeedbackAsync();
                    Application.Current.Shutdown();
                }
                else if (ret == ContentDialogResult.Close)
                {
                    ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateWV2CommonErrorFeatureClickMetrics("Close")));
                    Application.Current.Shutdown();
                }
            });
        }

        /// <summary>
        /// Runs on a worker thread. It waits for initialization, optionally loads about:blank
        /// first, sets the offline flags, queues the start metric and hands off to NavigateUrl.
        /// With no network it skips the certificate check. With the network up, a failed pin sets
        /// both flags and the reason "CertPinFailed", and a passed pin clears both.
        /// </summary>
        private void Navigate()
        {
            Task.Run(async () =>
            {
                LogUtil.Logger.Info("Enter Navigate");
                _webViewInitializedEvent.WaitOne();
                LogUtil.Logger.Info("Navigate webView initialized");
                if (DependencyAgent.ForceRefresh)
                {
                    DependencyAgent.ForceRefresh = false;
                    VantageAPI.Instance.Shell.SetRedirectUrlHandler(null);
                    // The blank load also goes through the gate, so the real navigation below
                    // waits until about:blank completes.
                    await WebView2Navigate("about:blank");
                }

                if (!NetworkMonitorService.Instance.LastNetworkAvailable)
                {
                    WebView2RequestInterceptor.GetInstance().IsInOfflineMode = true;
                    _offlineReason = "NetworkNotAvailable";
                }
                else
                {
                    // A chained assignment, so both flags receive the same value.
                    WebView2RequestInterceptor.GetInstance().IsInOfflineMode = WebView2RequestInterceptor
                        .GetInstance()
                        .UntrustedNetwork = !await CertValidatorHelper.Instance.GetCertPinResultAsync();
                    if (WebView2RequestInterceptor.GetInstance().UntrustedNetwork)
                    {
                        _offlineReason = "CertPinFailed";
                    }
                }

                ThreadPool.QueueUserWorkItem(_ =>
                {
                    LogUtil.Logger.Info($"Navigate. IsInOfflineMode: {WebView2RequestInterceptor.GetInstance().IsInOfflineMode}, " +
                                        $"UntrustedNetwork:{WebView2RequestInterceptor.GetInstance().UntrustedNetwork}");

                    DeliveryHelper.SendWithShell(AppLaunchMetricsCreator.CreateNavigationStartEvent(_url,
                        WebView2RequestInterceptor.GetInstance().IsInOfflineMode, _offlineReason));
                });
                // The timeout is armed only when online is supported.
                NavigateUrl(_url, AppConfiguration.Instance.OnlineSupported);
            });
        }

        /// <summary>
        /// ForceNavigateOffline when network failed apis, such as cert pin/network related etc.
        /// </summary>
        private void ForceNavigateOffline(string offlineReason)
        {
            // Setting both flags makes the later failure handlers return early. Clearing the
            // redirect handler lets the URL go to the browser, and passing false means no timeout
            // is armed for the offline load.
            LogUtil.Logger.Info($"ForceNavigateOffline: {offlineReason}");

            _offlineReason = offlineReason;

            // Refine the webRequest interceptor to offline mode
            WebView2RequestInterceptor.GetInstance().IsInOfflineMode = true;
            WebView2RequestInterceptor.GetInstance().UntrustedNetwork = true;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                DeliveryHelper.SendWithShell(AppLaunchMetricsCreator.CreateNavigationStartEvent(_url,
                    true, _offlineReason));
            });

            VantageAPI.Instance.Shell.SetRedirectUrlHandler(null); // clear it, so that it won't be skipped.

            // Navigate to offline web app.
            NavigateUrl(_url, false);
        }

        /// <summary>
        /// On a pool thread it waits for the previous navigation to complete, closes the gate, then
        /// navigates on the UI thread. If the core is not ready yet, it sets Source, which creates
        /// the core on the control's own initialization path.
        /// </summary>
        private async Task WebView2Navigate(string url)
        {
            await Task.Run(async () =>
            {
                _webViewCanNavigate.WaitOne();
                _webViewCanNavigate.Reset();
                await VantageUiDispatcher.RunAsync(() =>
                {
                    LogUtil.Logger.Info("WebView2Navigate: " + url);
                    if (webView.CoreWebView2 != null)
                    {
                        webView.CoreWebView2.Navigate(url);
                    }
                    else
                    {
                        webView.Source = new Uri(url);
                    }
                });
            });
        }

        /// <summary>
        /// An empty URL becomes RouteRoot. Then every "default" is replaced by "commercial" for
        /// commercial builds, or every "main" by EntryApp otherwise. For example,
        /// ".../main/index.html" with EntryApp "home" becomes ".../home/index.html". When
        /// RedirectUrl returns true, nothing else happens here.
        /// </summary>
        private void NavigateUrl(string url, bool timeOut)
        {
            VantageUiDispatcher.Run(async () =>
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    url = ConfigAgent.RouteRoot;
                }

                url = AppIdentify.IsCommercialVantage()
                    ? url.Replace(@"default", @"commercial")
                    : url.Replace(@"main", ConfigAgent.EntryApp);

                LogUtil.Logger.Info($"ShellPerformanceLog: WV2Navigate: {url}, timeOut: {timeOut}");
                VantageAPI.Instance.StartUpInfo.Wv2NaviTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                if (!VantageAPI.Instance.Shell.RedirectUrl(url))
                {
                    LogUtil.Logger.Info("RedirectUrl failed, navigate directly");
                    
                    if (AppConfiguration.Instance.OnlineSupported)
                    {
                        // Fire-and-forget. It is not awaited and does not delay the navigation
                        // below.
                        ForceSendRequestToServer(url);
                    }
                    
                    await WebView2Navigate(url);
                    if (timeOut)
                    {
                        StartLoadingTimeOutTimer();
                    }
                }
            });
        }

        /// <summary>
        /// Sends a GET for the URL with build, shell and A/B headers, plus x-app-map as JSON when
        /// AppMap is set. The response is discarded and any error is logged.
        /// </summary>
        private void ForceSendRequestToServer(string url)
        {
            Task.Run(async () =>
            {
                try
                {
                    using var httpClient = new Windows.Web.Http.HttpClient();
                    using var requestMessage = new Windows.Web.Http.HttpRequestMessage(Windows.Web.Http.HttpMethod.Get, new Uri(url));
                    requestMessage.Headers.Add($"x-build", "stable");
                    requestMessage.Headers.Add($"x-shell", "V2");
                    requestMessage.Headers.Add($"x-ab-params", MicroFrontEndsHelper.GetInstance().GetAbParams());
                    var appMapDictionary = ConfigAgent.Config.Headers.AppMap;
                    var appMap = appMapDictionary == null ? null : SerializeUtil.ToJson(appMapDictionary);
                    if (appMap != null)
                    {
                        requestMessage.Headers.Add($"x-app-map", appMap);
                    }

                    await httpClient.SendRequestAsync(requestMessage);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error($"Exception while ForceSendRequestToServer. ErrMsg: {e.Message}");
                }
            });
        }

        /// <summary>
        /// Sends a DevTools protocol call whose method name and JSON payload come from
        /// WebView2DevToolsProtocolHelper. A failure is logged, and initialization continues with
        /// the default agent.
        /// </summary>
        private async Task OverrideUserAgentDataAsync()
        {
            try
            {
                await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    WebView2DevToolsProtocolHelper.SetUserAgentOverride, 
                    WebView2DevToolsProtocolHelper.GetUserAgentData());
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while OverrideUserAgentDataAsync. ErrMsg: {e.Message}");
            }
        }

        private void RemoveProcessFailedEventHandler()
        {
            try
            {
                // Wrapped because CoreWebView2 is null before initialization, and the failure is
                // logged.
                webView.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while RemoveProcessFailedEventHandler. ErrMsg: " + e.Message);
            }
        }

        /// <summary>
        /// Reads DebuggingPortEnabled from the registry key below. "true" in any letter case
        /// enables the debugging port argument, and a missing value or a read error gives false.
        /// </summary>
        private bool IsRemoteDebuggingPortEnabled()
        {
            try
            {
                var helper = new RegistryHelper();
                var ret = helper.QueryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService", "DebuggingPortEnabled", true);

                return !string.IsNullOrEmpty(ret) && ret.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while IsRemoteDebuggingPortEnabled. ErrMsg: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// The controller is not public on the WPF control, so it is read through reflection. The
        /// method returns null when the property is absent, and
        /// WebView_CoreWebView2InitializationCompleted then skips the accelerator hook.
        /// </summary>
        private CoreWebView2Controller GetWebView2Controller()
        {
            const BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
            var property = typeof(Microsoft.Web.WebView2.Wpf.WebView2).GetProperty("CoreWebView2Controller", bindingFlags);
            if (property != null)
            {
                return (CoreWebView2Controller)property.GetValue(webView);
            }

            return null;
        }
    }
}
