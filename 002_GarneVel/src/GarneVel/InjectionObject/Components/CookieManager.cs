/*
 * Lets page script read and delete cookies of the app's WebView2 instance, which is reached
 * through AppConfiguration.Instance.WebAppContainer. Reads return their results through
 * COMHelper.InvokeJsCallBack as a JSON array of name, value, domain and path. Deletes take either
 * one JSON cookie or a URL. Each method catches and logs its own exceptions, so script sees a
 * failure only as a null or empty callback.
 */
using System.Runtime.InteropServices;
using System.Linq;
using GarneVel.Utilities.COM;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CookieManager
    {
        /// <summary>
        /// Serializable subset of a WebView2 cookie. The lowercase JsonProperty keys are used both
        /// for cookies sent to script and for the JSON passed to DeleteCookies.
        /// </summary>
        public class Cookie
        {
            public Cookie(string name, string value, string domain, string path)
            {
                Name = name;
                Value = value;
                Domain = domain;
                Path = path;
            }

            [JsonProperty("name")]
            public string Name
            {
                get;
                set;
            }

            [JsonProperty("value")]
            public string Value
            {
                get;
                set;
            }

            [JsonProperty("domain")]
            public string Domain
            {
                get;
                set;
            }

            [JsonProperty("path")]
            public string Path
            {
                get;
                set;
            }
        }

        /// <summary>
        /// This is async void, so the caller gets no task and the result arrives only through
        /// callback. An empty or null url skips the lookup and falls through to the null callback
        /// below.
        /// </summary>
        public async void GetCookiesAsync(string url, object callback)
        {
            try
            {
                if (!string.IsNullOrEmpty(url))
                {
                    var values = await AppConfiguration.Instance.WebAppContainer.WebView2.CoreWebView2.CookieManager.GetCookiesAsync(url);
                    var cookies = new System.Collections.Generic.List<Cookie>();
                    values.ForEach(cookie => cookies.Add(new Cookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path)));
                    COMHelper.InvokeJsCallBack(callback, new object[] { cookies.ToJson() });
                    return;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("VantageAPI::GetCookies() exception: " + e.Message);
            }
            // Reached on an empty url or after a logged exception. The success path returns early
            // so that it does not also send null.
            COMHelper.InvokeJsCallBack(callback, new object[] { null });
        }

        public void DeleteCookies(string cookieStr)
        {
            try
            {
                // Expects JSON such as {"name":"id","domain":"example.com","path":"/"}. A literal
                // null deserializes to null, and the method then returns without deleting
                // anything. The value key plays no part in the delete.
                var cookie = JsonConvert.DeserializeObject<Cookie>(cookieStr);
                if (cookie is null)
                {
                    return;
                }
                AppConfiguration.Instance.WebAppContainer.WebView2.CoreWebView2.CookieManager.DeleteCookiesWithDomainAndPath(cookie.Name, cookie.Domain, cookie.Path);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("VantageAPI::DeleteCookies() exception: " + e.Message);
            }
        }

        public async void DeleteCookiesByUrl(string url, bool strict, object callback)
        {
            try
            {
                IEnumerable<CoreWebView2Cookie> cookies = await AppConfiguration.Instance.WebAppContainer.WebView2.CoreWebView2.CookieManager.GetCookiesAsync(url);
                if (strict)
                {
                    var host = url.Substring(url.IndexOf("//", System.StringComparison.Ordinal) + 2);
                    host = host.Split('/', ':', '?', '#')[0];
                    cookies = cookies.Where(cookie => host.Equals(cookie.Domain, System.StringComparison.CurrentCultureIgnoreCase));
                }
                foreach (var cookie in cookies)
                {
                    AppConfiguration.Instance.WebAppContainer.WebView2.CoreWebView2.CookieManager.DeleteCookie(cookie);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("VantageAPI::DeleteCookiesByUrl() exception: " + e.Message);
            }
            // Called with no arguments after success and failure alike, so script learns only that
            // the operation ended.
            COMHelper.InvokeJsCallBack(callback, new object[0]);
        }
    }
}
