using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarneVel.Dependency;
using GarneVel.InjectionObject;

namespace GarneVel.Views.Dependency
{
    /// <summary>
    /// Shown while a dependency (the WebView2 runtime, the service) is missing: Download opens the
    /// runtime's download page, Try again checks the dependencies again and goes on to the page asked for.
    /// </summary>
    public partial class InstallDependencyPage : Page
    {
        private const string WebView2RuntimeDownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        private string _url;

        public InstallDependencyPage()
        {
            InitializeComponent();
            downloadBtn.Content = GarneVel.Resources.Resources.InstallDependencyPage_DownLoadBtnTxt;
            tryAgainBtn.Content = GarneVel.Resources.Resources.InstallDependencyPage_TryAgainBtnTxt;
        }

        /// <summary>The parameter is the URL to go on to; "failed=true" in it tells that an installation failed.</summary>
        public void NavigateTo(string url)
        {
            _url = url;
            msgText.Text = url != null && url.Contains("failed=true", StringComparison.OrdinalIgnoreCase)
                ? GarneVel.Resources.Resources.InstallDependencyPage_FailedMsg
                : GarneVel.Resources.Resources.InstallDependencyPage_InstallMsg;
        }

        private void OnDownloadBtnClick(object sender, RoutedEventArgs e)
        {
            VantageAPI.Instance.Launcher.LaunchUriAsync(WebView2RuntimeDownloadUrl, null);
        }

        private void OnTryAgainBtnClick(object sender, RoutedEventArgs e)
        {
            var url = _url;
            _ = Task.Run(async () => await DependencyAgent.HandleLaunchAsync(url));
        }
    }
}
