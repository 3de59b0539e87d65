/*
 * Hosts the web app in a WebView2 container: navigation sets the container's URL, and every basic
 * authentication request it raises is cancelled.
 */
using GarneVel.Utilities;
using Microsoft.Web.WebView2.Core;

namespace GarneVel.Views
{
    /// <summary>
    /// HomePage Implement the VantageHomePage of GarneVel
    /// </summary>
    public partial class HomePage : VantageHomePage
    {
        public HomePage()
        {
            InitializeComponent();
            WebAppContainer.WebView2BasicAuthenticationRequested += WebAppContainer_WebView2BasicAuthenticationRequested;
        }

        public override void OnNavigate(string url)
        {
            WebAppContainer.NavigationUrl = url;
        }

        private void WebAppContainer_WebView2BasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs args)
        {
            // Cancelling ends the request without supplying any credentials.
            args.Cancel = true;
        }
    }
}
