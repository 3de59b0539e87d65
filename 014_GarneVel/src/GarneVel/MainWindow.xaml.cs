/*
 * Hosts the application's pages in a navigation frame and overrides the base window's navigation
 * hooks. The unsupported page and the root certificate page are each created on first use and
 * cached in fields, so later navigations reuse the same instance. Once the native window handle
 * exists, the window adds the dialog-modal-frame extended style and makes Windows redraw its
 * frame.
 */
using GarneVel.Dependency;
using GarneVel.Views;
using Evritra.VantageService.Utilities;
using System;
using System.Windows;
using System.Windows.Interop;
using static GarneVel.Applicable.MultiClientCoExistDetector;
using GarneVel.Utilities;
using GarneVel.Utilities.COM;
using GarneVel.Views.Dependency;
using GarneVel.Views.UnSupport;

namespace GarneVel
{
    /// <summary>
    /// MainWindow is the implement of VantageMainWindow on application level
    /// </summary>
    public partial class MainWindow : VantageMainWindow
    {
        /// <summary>
        /// Built on the first call to NavigateToUnSupportPage with that call's URL; later URLs are
        /// not applied to the cached page.
        /// </summary>
        private UnSupportPage _unSupportPage;
        /// <summary>
        /// Created lazily and reused, but unlike the unsupported page it is handed each new URL
        /// through NavigateTo.
        /// </summary>
        private LEInstallRootCertPage _leInstallRootCertPage;

        public MainWindow()
        {
            InitializeComponent();
        }

        public override VantageHomePage CreateHomePageInstance()
        {
            return new HomePage();
        }

        public override bool OnNavigate(object content)
        {
            return frameNavigation.Navigate(content);
        }

        public override void HideSplashAnimation()
        {
            splashAnimation.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Queues navigation onto the UI dispatcher and asks for the unsupported page with the
        /// NeedUseNormalVantage=true query.
        /// </summary>
        public override async void NavigateToNotApplicablePage()
        {
            await VantageUiDispatcher.RunAsync(() =>
            {
                NavigateToUnSupportPage("/Views/UnSupport/UnSupportPage.xaml?NeedUseNormalVantage=true");
            });
        }

        public override async void NavigateToHighPriorityAppInstalledPage(HighPriorityAppInstalledEventArgs args)
        {
            // No page is shown; the handler only sets Continue on the arguments.
            args.Continue = true;
        }

        public void NavigateToUnSupportPage(string url)
        {
            // Does nothing unless the current Application is this App type.
            if (Application.Current is App)
            {
                AppConfiguration.Instance.MainWindow?.Show();

                if (_unSupportPage == null)
                {
                    _unSupportPage = new UnSupportPage(url);
                }

                OnNavigate(_unSupportPage);
            }
        }

        public override void NavigateToInstallCertRootPage(string url)
        {
            LogUtil.Logger.Info("NavigateToInstallCertRootPage: url: " + url);

            if (_leInstallRootCertPage == null)
            {
                _leInstallRootCertPage = new LEInstallRootCertPage();
            }

            // The URL is assigned before the page is placed in the frame.
            _leInstallRootCertPage.NavigateTo(url);
            this.OnNavigate(_leInstallRootCertPage);
            // Collapses the splash animation once the certificate page has been navigated to.
            this.HideSplashAnimation();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The native handle exists only after the source is initialized, which is why this
            // code runs after base.OnSourceInitialized.
            var hwnd = new WindowInteropHelper(this).Handle;
            var exStyle = NativeMethod.GetWindowLong(hwnd, NativeMethod.GWL_EXSTYLE);
            NativeMethod.SetWindowLong(
                hwnd,
                NativeMethod.GWL_EXSTYLE,
                exStyle | NativeMethod.WS_EX_DLGMODALFRAME);

            // The zero position and size values are ignored because of NOSIZE, NOMOVE and
            // NOZORDER; FRAMECHANGED makes the new extended style take effect on the frame.
            NativeMethod.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                NativeMethod.SWP_NOSIZE | NativeMethod.SWP_NOMOVE | NativeMethod.SWP_NOZORDER | NativeMethod.SWP_FRAMECHANGED);
        }
    }
}
