/*
 * Error page shown when the WebView2 browser cannot run, with its text and buttons exposed as
 * bindable properties that raise a change notification on every set. NavigateTo reads the
 * parameter string and picks one of three states: a code-integrity message with OK and No Thanks
 * buttons, an unresponsive-renderer message without buttons, or a generic failure message. The OK
 * button records the user's agreement in settings and launches a URI, while No Thanks sends a
 * metric and shuts the application down.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GarneVel.InjectionObject;
using GarneVel.Resources;
using GarneVel.Utilities;
using Features.Metrics.Helper;
using GarneVel.Features.Metrics.MetricEventCreator;

namespace GarneVel.Views
{
    /// <summary>
    /// Interaction logic for WebView2ExceptionPage.xaml
    /// </summary>
    public partial class WebView2ExceptionPage : Page, INotifyPropertyChanged
    {
        private string _errMsg;
        private string _okBtnText;
        private string _noThanksBtnText;
        private Visibility _btnGroupVisibility;
        
        /// <summary>
        /// Button labels are set once here; only the message and the button visibility change on
        /// each navigation.
        /// </summary>
        public WebView2ExceptionPage()
        {
            InitializeComponent();
            OkBtnText = GarneVel.Resources.Resources.WebView2ExceptionPage_RendererCodeIntegrityMsg_OKBtnTxt;
            NoThanksBtnText = GarneVel.Resources.Resources.WebView2ExceptionPage_RendererCodeIntegrityMsg_NoThanksBtnTxt;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ErrMsg
        {
            get { return _errMsg; }
            set
            {
                _errMsg = value;
                OnPropertyChanged();
            }
        }

        public string OkBtnText
        {
            get { return _okBtnText; }
            set
            {
                _okBtnText = value;
                OnPropertyChanged();
            }
        }

        public string NoThanksBtnText
        {
            get { return _noThanksBtnText; }
            set
            {
                _noThanksBtnText = value;
                OnPropertyChanged();
            }
        }

        public Visibility BtnGroupVisibility
        {
            get { return _btnGroupVisibility; }
            set
            {
                _btnGroupVisibility = value;
                OnPropertyChanged();
            }
        }

        public void NavigateTo(string parameter)
        {
            // Matching is a case-insensitive substring test, so "codeIntegrity=true" or
            // "CODEINTEGRITY=TRUE" anywhere in the parameter selects this branch. It is checked
            // first, so it wins when both flags are present.
            if (!string.IsNullOrWhiteSpace(parameter) &&
                parameter.Contains("codeIntegrity=true", System.StringComparison.OrdinalIgnoreCase))
            {
                // The literal "GarneVel" in the resource text is replaced with the current product
                // name.
                ErrMsg = GarneVel.Resources.Resources.WebView2ExceptionPage_RendererCodeIntegrityMsg.Replace("GarneVel", AppIdentify.GetProductName());
                BtnGroupVisibility = Visibility.Visible;

                ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateWebView2ExceptionCodeIntegrityPageViewMetrics()));
            }
            else if (!string.IsNullOrWhiteSpace(parameter) &&
                     parameter.Contains("renderProcessUnresponsive=true", System.StringComparison.OrdinalIgnoreCase))
            {
                ErrMsg = GarneVel.Resources.Resources.WebView2ExceptionPage_RenderProcessUnresponsiveMsg.Replace("GarneVel", AppIdentify.GetProductName()); ;
                // Unlike the other two states, this one sends no page-view metric.
                BtnGroupVisibility = Visibility.Collapsed;
            }
            else
            {
                // Null, empty or whitespace parameters, and any parameter without a known flag,
                // fall through to the generic message.
                ErrMsg = GarneVel.Resources.Resources.WebView2ExceptionPage_FailedMsg;
                BtnGroupVisibility = Visibility.Collapsed;

                ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateWebView2ExceptionPageViewMetrics()));
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises its own
        /// notification without a string literal.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnOkBtnClick(object sender, RoutedEventArgs e)
        {
            // The agreement flag and the day it was given are stored in the current user's
            // settings, with the day written in yyyy-MM-dd form.
            AddinSettingHelper.WriteCurrentUser("AgreeDisableCodeIntegrity", "true");
            AddinSettingHelper.WriteCurrentUser("AgreeDisableCodeIntegrityTime", System.DateTime.Now.ToString("yyyy-MM-dd"));

            VantageAPI.Instance.Launcher.LaunchUriAsync("evritra-vantage3:", AppConfiguration.Instance.AppId, null);

            ThreadPool.QueueUserWorkItem(_ => DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateCodeIntegrityFeatureClickMetrics("OK")));
        }

        private void OnNoThanksBtnClick(object sender, RoutedEventArgs e)
        {
            // This metric is sent on the calling thread rather than queued, so it runs before
            // Shutdown is requested.
            DeliveryHelper.SendWithGTA(VantageShellMetricsCreator.CreateCodeIntegrityFeatureClickMetrics("NoThanks"));
            Application.Current.Shutdown();
        }
    }
}
