/*
 * Main application window that switches between install, error, certificate and home pages, frees
 * memory when it loses focus, is minimized or the monitor turns off, and runs a shutdown sequence
 * on close. Each navigation method creates its page on first use, keeps it for reuse and hands it
 * to OnNavigate. A background thread also frees memory every 30 seconds for the life of the
 * process. Closing is intercepted: an optional pin-to-taskbar prompt runs, the window is hidden,
 * the singleton mutex is released, exit metrics are sent, and a pool thread kills the process a
 * few seconds later.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using GarneVel.Applicable;
using GarneVel.InjectionObject;
using GarneVel.Views.Dependency;
using GarneVel.Views.Dialog;
using Windows.UI.ViewManagement;

namespace GarneVel.Views
{
    public partial class VantageMainWindow : Window
    {
        /// <summary>
        /// Win32 values: a WM_SYSCOMMAND carrying SC_MONITORPOWER with lParam 2 announces that the
        /// display is being switched off.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MONITORPOWER = 0xF170;
        private const int MonitorShutOff = 0x0002;
        private InstallDependencyPage _installDependencyPage;
        private WebView2ExceptionPage _webView2RuntimeExceptionPage;
        private InstallRootCertPage _installCertRootPage;
        private Thread _memoryUsageMonitorThread;
        public VantageMainWindow()
        {
            MonitorMemoryUsage();
            Closing += VantageMainWindow_Closing;
            StateChanged += VantageMainWindow_StateChanged;
            Deactivated += VantageMainWindow_Deactivated;
            Activated += VantageMainWindow_Activated;
        }

        /// <summary>
        /// The base version only sets Continue to true; because the method is virtual, a derived
        /// window may replace this behaviour.
        /// </summary>
        public virtual void NavigateToHighPriorityAppInstalledPage(MultiClientCoExistDetector.HighPriorityAppInstalledEventArgs args)
        {
            args.Continue = true;
        }

        public void NavigateToInstallPage(string url)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("NavigateToInstallPage: Url: " + url);
            // Created once and reused, so later calls only navigate the existing page to the new
            // URL.
            _installDependencyPage ??= new InstallDependencyPage();

            _installDependencyPage.NavigateTo(url);
            OnNavigate(_installDependencyPage);
            HideSplashAnimation();
        }

        public void NavigateToWebView2ExceptionPage(string parameter)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("NavigateToWebView2ExceptionPage: parameter: " + parameter);
            _webView2RuntimeExceptionPage ??= new WebView2ExceptionPage();

            _webView2RuntimeExceptionPage.NavigateTo(parameter);
            OnNavigate(_webView2RuntimeExceptionPage);
        }

        public virtual void NavigateToInstallCertRootPage(string url)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("NavigateToInstallCertRootPage: url: " + url);
            _installCertRootPage ??= new InstallRootCertPage();

            _installCertRootPage.NavigateTo(url);
            OnNavigate(_installCertRootPage);
            HideSplashAnimation();
        }

        public void NavigateToHomePage(string url)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("NavigateToHomePage: Url: " + url);

            // When the shell flag asks for a fresh web view, the cached home page is replaced and
            // the flag is cleared, so the rebuild happens once per request. Otherwise the existing
            // instance held in AppConfiguration is reused.
            if (VantageAPI.Instance.Shell.ForceReCreateWebView)
            {
                AppConfiguration.Instance.HomePage = CreateHomePageInstance();
                VantageAPI.Instance.Shell.ForceReCreateWebView = false;
            }

            AppConfiguration.Instance.HomePage ??= CreateHomePageInstance();

            AppConfiguration.Instance.HomePage.OnNavigate(url);
            OnNavigate(AppConfiguration.Instance.HomePage);
        }

        public void RestoreMainWindow()
        {
            // A minimized window is first set back to Normal, then activated and raised by its
            // native handle through WindowUtil.
            if (this is { WindowState: WindowState.Minimized })
            {
                WindowState = WindowState.Normal;
            }

            this.Activate();
            Utilities.WindowUtil.BringWindowToTop(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The hook can only be added once the window has an HWND, which is why it is attached
            // here rather than in the constructor.
            if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source)
            {
                source.AddHook(WndProc);
            }
        }

        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other messages pass through untouched. Returning zero without setting handled leaves
            // even the monitor-off message to default processing, and the memory release goes to
            // the pool so the message loop is not held up.
            if (msg == WM_SYSCOMMAND && (int)wParam == SC_MONITORPOWER && (int)lParam == MonitorShutOff)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("ShellPerformanceLog: FreeMemory due to monitor shut off");
                ThreadPool.QueueUserWorkItem(_ => GarneVel.Utilities.MemoryUsageHelper.FreeVantageMemory());
            }
            return IntPtr.Zero;
        }

        private async void VantageMainWindow_Closing(object sender, CancelEventArgs e)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("VantageMainWindow: start closing");
            // The handler is async and returns to WPF at its first await, so the close is
            // cancelled up front to keep the window open while the prompt is decided.
            e.Cancel = true;

            var promotionApplicable = await GarneVel.Utilities.TaskbarManagerHelper.IsPinPromotionApplicable();
            if (promotionApplicable)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("VantageMainWindow pin promotion applicable");
                GarneVel.Utilities.TaskbarManagerHelper.UpdatePreviousPinToTaskbarPromotionTime();
                GarneVel.Utilities.TaskbarManagerHelper.IncreasePinToTaskbarPromotionTimes();

                ThreadPool.QueueUserWorkItem(_ => global::Features.Metrics.Helper.DeliveryHelper.SendWithShell(GarneVel.Features.Metrics.MetricEventCreator.VantageShellMetricsCreator.CreatePinToTaskbarPromotionItemViewMetrics()));
                
                var dialogResult = PinVantageToTaskbarConfirmationDialog.Show(
                    GarneVel.Resources.Resources.PinToTaskbarPromotionDialog_Title, 
                    GarneVel.Resources.Resources.PinToTaskbarPromotionDialog_Content,
                    GarneVel.Resources.Resources.SureBtnTxt,
                    GarneVel.Resources.Resources.LaterBtnTxt);
                
                // Each button outcome sends its own click metric, and only Primary also pins the
                // app. Any other result, such as None, sends nothing.
                if (dialogResult == ContentDialogResult.Primary)
                {
                    ThreadPool.QueueUserWorkItem(_ => global::Features.Metrics.Helper.DeliveryHelper.SendWithShell(GarneVel.Features.Metrics.MetricEventCreator.VantageShellMetricsCreator.CreatePinToTaskbarPromotionSureFeatureClickMetrics()));
                    await GarneVel.Utilities.TaskbarManagerHelper.PinVantage();
                }
                else if (dialogResult == ContentDialogResult.Secondary)
                {
                    ThreadPool.QueueUserWorkItem(_ => global::Features.Metrics.Helper.DeliveryHelper.SendWithShell(GarneVel.Features.Metrics.MetricEventCreator.VantageShellMetricsCreator.CreatePinToTaskbarPromotionLaterFeatureClickMetrics()));
                }
                else if (dialogResult == ContentDialogResult.Close)
                {
                    ThreadPool.QueueUserWorkItem(_ => global::Features.Metrics.Helper.DeliveryHelper.SendWithShell(GarneVel.Features.Metrics.MetricEventCreator.VantageShellMetricsCreator.CreatePinToTaskbarPromotionCloseFeatureClickMetrics()));
                }
            }

            e.Cancel = false;
            // The window is hidden rather than closed; the process ends through the delayed kill
            // queued below.
            this.Hide();

            Evritra.VantageService.Utilities.LogUtil.Logger.Info("VantageMainWindow: Release singleton mutex and increase term id");
            MultiClientCoExistDetector.ReleaseSingletonMutex();
            GarneVel.Utilities.TermIdHelper.IncreaseTermId();

            if (AppConfiguration.Instance.MetricsSupported &&
                GarneVel.Features.Metrics.Services.MetricsDeliveryService.Instance.MetricsEnabled)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("VantageMainWindow: send metrics");
                // Bytes are turned into megabytes by two divisions; for example, 157286400 / 1024
                // / 1024 = 150.
                var memoryUsageInMB = $"{GarneVel.Utilities.MemoryUsageHelper.GetVantageShellMemoryUsage() / 1024 / 1024}";
                
                global::Features.Metrics.Helper.DeliveryHelper.SendWithGTA(
                    GarneVel.Features.Metrics.MetricEventCreator.AppLaunchMetricsCreator.CreateShellExitEvent(
                        AppConfiguration.Instance.WebAppContainer.NavigationUrl,
                        memoryUsageInMB));
            }
            
            // Pending work, such as metrics queued on the pool, gets about three seconds before
            // the current process is killed outright.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("VantageMainWindow: try to kill process");
                Thread.Sleep(TimeSpan.FromSeconds(3));
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            });

            Evritra.VantageService.Utilities.LogUtil.Logger.Info("VantageMainWindow: end closing");
        }

        private void VantageMainWindow_StateChanged(object sender, EventArgs e)
        {
            // Only the change into Minimized triggers a memory release; restoring or maximizing
            // does nothing here.
            if (this is { WindowState: WindowState.Minimized })
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("ShellPerformanceLog: FreeMemory due to Vantage minimized");
                ThreadPool.QueueUserWorkItem(_ => GarneVel.Utilities.MemoryUsageHelper.FreeVantageMemory());
            }
        }

        private void VantageMainWindow_Deactivated(object sender, EventArgs e)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Info("ShellPerformanceLog: FreeMemory due to Vantage deactivated");
            ThreadPool.QueueUserWorkItem(_ => GarneVel.Utilities.MemoryUsageHelper.FreeVantageMemory());
        }

        private void MonitorMemoryUsage()
        {
            _memoryUsageMonitorThread = new Thread(MemoryUsageMonitorThread) { IsBackground = true, Name = "MemoryUsageMonitorThread" };
            _memoryUsageMonitorThread.Start();
        }

        /// <summary>
        /// The event is never set, so each Wait times out after 30 seconds and returns false, and
        /// the loop frees memory again. It stops only when the process ends, and IsBackground keeps
        /// it from holding the process open.
        /// </summary>
        private void MemoryUsageMonitorThread()
        {
            using var pollingLock = new ManualResetEventSlim(false);
            while (!pollingLock.Wait(TimeSpan.FromSeconds(30)))
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Info("MemoryUsageMonitorThread: start to free memory.");
                GarneVel.Utilities.MemoryUsageHelper.FreeVantageMemory();
            }
        }

        private void VantageMainWindow_Activated(object sender, EventArgs e)
        {
            // The minimum size is rechecked on every activation, so a text scale changed since the
            // last activation is picked up.
            UpdateWindowMinSize();
        }

        private void UpdateWindowMinSize()
        {
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow == null)
            {
                return;
            }

            // The minimum grows with the system text scale, is capped by the work area and is only
            // ever raised, never lowered. For example, a scale of 1.5 gives 900, and on a work
            // area 800 wide MinWidth becomes 800.
            var minSize = new UISettings().TextScaleFactor * 600;
            if (mainWindow.MinWidth < minSize)
            {
                mainWindow.MinWidth = (minSize > SystemParameters.WorkArea.Width) ? SystemParameters.WorkArea.Width : minSize;
            }
            if (mainWindow.MinHeight < minSize)
            {
                mainWindow.MinHeight = (minSize > SystemParameters.WorkArea.Height) ? SystemParameters.WorkArea.Height : minSize;
            }
        }
    }
}
