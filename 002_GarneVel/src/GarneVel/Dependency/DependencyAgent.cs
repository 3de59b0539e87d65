using System;
using System.Threading.Tasks;
using System.Windows;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.Applicable;
using GarneVel.Config;
using GarneVel.Utilities;
using GarneVel.Views;
using GarneVel.Views.Dialog;

namespace GarneVel.Dependency
{
    /// <summary>What the app needs beside itself: the WebView2 runtime, the service, and a trusted root for the web app's host.</summary>
    public sealed class DependencyStatus
    {
        public bool IsWebView2RuntimeReady { get; set; }

        public bool IsServiceReady { get; set; }

        public bool IsRootCertReady { get; set; }

        public bool IsReady => IsWebView2RuntimeReady && IsServiceReady && IsRootCertReady;
    }

    public sealed class InstallDependencyEventArgs : EventArgs
    {
        public DependencyStatus DependencyStatus { get; set; }

        /// <summary>The installed service's version, null when none is installed.</summary>
        public Version InstalledServiceVersion { get; set; }

        /// <summary>How the service was installed (for example "ManualInstall").</summary>
        public string DeploymentType { get; set; } = string.Empty;
    }

    /// <summary>What the app's handler decided before the install consent: nothing (None), go on to it (Continue), or stop here (Block).</summary>
    public enum BeforeAllowInstallingResult
    {
        None,
        Continue,
        Block
    }

    /// <summary>
    /// The way from an activation to a page: checks that the edition applies, that no edition of higher
    /// priority stops it, and that the dependencies are there (asking to install the missing ones), then
    /// shows the home page at the URL asked for.
    /// </summary>
    public static class DependencyAgent
    {
        private const string ServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService";

        /// <summary>The oldest service the app works with; older ones (up to 3.13.43.0) need an update.</summary>
        private static readonly Version MinimumServiceVersion = new Version(3, 13, 44, 0);

        /// <summary>Asked before the install consent; Block ends the activation.</summary>
        public static event Func<InstallDependencyEventArgs, Task<BeforeAllowInstallingResult>> BeforeAllowInstallingDependency;

        /// <summary>Asked after the install consent; true ends the activation (the app is shutting down).</summary>
        public static event Func<InstallDependencyEventArgs, Task<bool>> AfterAllowInstallingDependency;

        /// <summary>The URL of the last activation, to show once the dependencies are there.</summary>
        public static string CacheUrl { get; private set; }

        /// <summary>Set by the manual-upgrade protocol: the next navigation reloads the web app from a blank page.</summary>
        public static bool ForceRefresh { get; set; }

        public static async Task<bool> HandleLaunchAsync(string url)
        {
            try
            {
                CacheUrl = url;

                if (!await AppConfiguration.Instance.AppApplicableDetector.IsApplicableAsync())
                {
                    await OnMainWindow(window => window.NavigateToNotApplicablePage());
                    return false;
                }

                if (!await MultiClientCoExistDetector.CanContinueAsync())
                {
                    return false;
                }

                var args = CheckDependencies();
                if (!args.DependencyStatus.IsReady && !await AllowInstallingDependencyAsync(args, url))
                {
                    return false;
                }

                await OnMainWindow(window => window.NavigateToHomePage(url));
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("DependencyAgent HandleLaunchAsync: " + e.Message);
                return false;
            }
        }

        /// <summary>Checks the dependencies again at the user's request (the install pages' buttons): a root certificate still missing shows its page as failed, else the activation goes on to the cached URL.</summary>
        public static async Task ForceManualInstallDependencies(bool force)
        {
            RootCertDetector.Instance.CheckRootCertValidTask();
            var args = CheckDependencies();
            args.DeploymentType = force ? "ManualInstall" : args.DeploymentType;
            var url = CacheUrl ?? ConfigAgent.RouteRoot;
            if (!args.DependencyStatus.IsRootCertReady)
            {
                await OnMainWindow(window => window.NavigateToInstallCertRootPage(url + (url.Contains("?") ? "&" : "?") + "failed=true"));
                return;
            }
            await HandleLaunchAsync(url);
        }

        private static InstallDependencyEventArgs CheckDependencies()
        {
            var registry = new RegistryHelper();
            var version = registry.QueryValue(ServiceKey, "Version", true);
            return new InstallDependencyEventArgs
            {
                InstalledServiceVersion = Version.TryParse(version, out var serviceVersion) ? serviceVersion : null,
                DeploymentType = registry.QueryValue(ServiceKey, "DeploymentType", true) ?? string.Empty,
                DependencyStatus = new DependencyStatus
                {
                    IsWebView2RuntimeReady = WebView2RuntimeDetector.CheckWebView2Runtime(),
                    IsServiceReady = serviceVersion != null && serviceVersion >= MinimumServiceVersion,
                    IsRootCertReady = RootCertDetector.Instance.IsRootCertValid
                }
            };
        }

        /// <summary>The app's handlers, then the install consent, then the page that installs what is missing. True to go on to the URL.</summary>
        private static async Task<bool> AllowInstallingDependencyAsync(InstallDependencyEventArgs args, string url)
        {
            var before = BeforeAllowInstallingDependency == null ? BeforeAllowInstallingResult.None : await BeforeAllowInstallingDependency(args);
            if (before == BeforeAllowInstallingResult.Block)
            {
                return false;
            }

            if (!args.DependencyStatus.IsRootCertReady)
            {
                await OnMainWindow(window => window.NavigateToInstallCertRootPage(url));
                return false;
            }

            var content = !args.DependencyStatus.IsWebView2RuntimeReady
                ? Resources.Resources.AllowInstallingWv2Runtime_Content
                : Resources.Resources.AllowInstallingVantageSvc_Content;
            var allowed = ContentDialogResult.None;
            await VantageUiDispatcher.RunAsync(() => allowed = ConsentDialog.Show(Resources.Resources.AllowInstallingDependency_Title, content,
                Resources.Resources.AllowInstallingDependency_OKBtnTxt, Resources.Resources.AllowInstallingDependency_NoBtnTxt));

            if (AfterAllowInstallingDependency != null && await AfterAllowInstallingDependency(args))
            {
                return false;
            }

            if (allowed == ContentDialogResult.Primary)
            {
                await OnMainWindow(window => window.NavigateToInstallPage(url));
                return false;
            }

            if (!args.DependencyStatus.IsWebView2RuntimeReady)
            {
                // without the runtime no web page can be shown
                await OnMainWindow(window => window.NavigateToWebView2ExceptionPage(string.Empty));
                return false;
            }
            return true;
        }

        private static Task OnMainWindow(Action<VantageMainWindow> navigate) =>
            VantageUiDispatcher.RunAsync(() =>
            {
                var window = AppConfiguration.Instance.MainWindow;
                if (window != null)
                {
                    window.Show();
                    navigate(window);
                }
            });
    }
}
