using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarneVel.Dependency;
using GarneVel.Utilities;

namespace GarneVel.Views.Dependency
{
    /// <summary>
    /// Asks to install the root certificate that the web app's host needs; OK installs it through the
    /// dependency agent, No closes the app. "failed=true" in the parameter tells that the last try failed.
    /// </summary>
    public partial class InstallRootCertPage : Page
    {
        public InstallRootCertPage()
        {
            InitializeComponent();
        }

        public void NavigateTo(string url)
        {
            var failed = url != null && url.Contains("failed=true", StringComparison.OrdinalIgnoreCase);
            okBtn.Content = failed ? GarneVel.Resources.Resources.InstallDependencyPage_TryAgainBtnTxt : GarneVel.Resources.Resources.AllowInstallingDependency_OKBtnTxt;
            noBtn.Content = GarneVel.Resources.Resources.AllowInstallingDependency_NoBtnTxt;
            noBtn.Visibility = failed ? Visibility.Collapsed : Visibility.Visible;
            msgText.Text = failed
                ? GarneVel.Resources.Resources.InstallRootCertPage_InstallRootCertFailedMsg
                : GarneVel.Resources.Resources.InstallRootCertPage_InstallMsg.Replace("GarneVel", AppIdentify.GetProductName()).Replace("%s", okBtn.Content.ToString());
        }

        private void OnOkBtnClick(object sender, RoutedEventArgs e)
        {
            _ = Task.Run(async () => await DependencyAgent.ForceManualInstallDependencies(true));
        }

        private void OnNoBtnClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
