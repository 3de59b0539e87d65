/*
 * Opens a window that hosts a WebView2 control and loads a given URL into it once the browser
 * engine is ready. The constructor starts asynchronous engine setup. The Loaded handler waits on a
 * pool thread for a manual-reset event that setup sets on success or failure. Only when setup did
 * not fail is the URL assigned as the control's source, through VantageUiDispatcher.Run. The event
 * and a volatile failure flag are the only state the two paths share.
 */
#region

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Evritra.VantageService.Utilities;
using GarneVel.Dependency;
using GarneVel.InjectionObject;
using Microsoft.Web.WebView2.Core;

#endregion

namespace GarneVel.Views.Dialog
{
    public partial class NewVantageWindow : Window
    {
        public NewVantageWindow(string url)
        {
            InitializeComponent();
            Loaded += NewVantageWindow_Loaded;
            _url = url;
            InitWebView();
        }

        /// <summary>
        /// The wait runs on a pool thread because the awaited setup resumes on the UI thread, so
        /// blocking the UI thread here would stop setup from ever signalling.
        /// </summary>
        private void NewVantageWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Title = "GarneVel";
            
            Task.Run(() => {
                try
                {
                    // wait for _webViewInitializedEvent.WaitOne() to be set
                    _webViewInitializedEvent.WaitOne();
                    if (_webViewInitFailed)
                    {
                        return;
                    }
                    VantageUiDispatcher.Run(
                        delegate
                        {
                            webView.Source = new Uri(_url);
                        }, 
                        null
                    );
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Error(exception.Message);
                }
            });
        }

        private readonly string _url;

        private readonly ManualResetEvent _webViewInitializedEvent = new(false);

        /// <summary>
        /// Written before the event is set, so a waiter that wakes after a failed setup sees true.
        /// </summary>
        private volatile bool _webViewInitFailed;

        private async void InitWebView()
        {
            try
            {
                CoreWebView2Environment environment =
                    await CoreWebView2Environment.CreateAsync(
                        userDataFolder: AppConfiguration.Instance.WebAppContainer.UserDataFolder, options:
                        new CoreWebView2EnvironmentOptions(AppConfiguration.Instance.WebAppContainer
                            .AdditionalBrowserArguments));
                await webView.EnsureCoreWebView2Async(environment);
                VantageAPI.Instance.StartUpInfo.EndWv2InitTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // On success the event is set only after EnsureCoreWebView2Async completes.
                _webViewInitializedEvent.Set();

                // These settings are applied after the event is already set, so an exception here
                // still reaches the catch block, where the event check below keeps the success
                // that was already signalled.
                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                webView.CoreWebView2.Settings.IsWebMessageEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"NewVantageWindow: Exception while InitWebView. ErrMsg: {e.Message}");
                // A zero timeout only tests the event. If it is already set, setup succeeded and
                // the failure flag must stay false; otherwise the flag is raised and the event
                // set, so the Loaded waiter never blocks forever.
                if (!_webViewInitializedEvent.WaitOne(0))
                {
                    _webViewInitFailed = true;
                    _webViewInitializedEvent.Set();
                }
            }
        }
    }
}
