/*
 * Enforces a domain block list on desktop browser windows by overwriting the address bar with a
 * configured block URL. DomainUtil holds string helpers that lowercase and normalise URLs and pull
 * out their hosts. BrowserMonitor subscribes to every IBrowser's OnTextChanged. Start then watches
 * for new top-level windows and passes existing ones to MonitorBrowser, which matches a window's
 * title to a browser name and starts that browser's address-bar monitor. When a reported host
 * matches an entry, the bar is set to the block URL and Enter is sent. Stop removes every UI
 * Automation handler in the process.
 */
using BrivoRix.ContractHandlers.Focus;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;

namespace BrivoRix.ContractHandlers.Focus
{
    public static class DomainUtil
    {
        public static bool ValidateUrlWithRegex(string url)
        {
            var pattern = @"(http:// www\.| https:// www\.| http://| https://)*([a-zA-Z0-9@:%._+~#=]{2,256})((\.){1})([a-zA-Z]{2,6})(?![\w.])([-a-zA-Z0-9@:%_+.~#?&//=]*)$";
            // Null or empty input is rejected; the match is case-insensitive on the trimmed text.
            if (string.IsNullOrEmpty(url)) { return false; }

            url = url.Trim();

            var regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return regex.IsMatch(url);
        }

        public static string[] ExtractDomains(string sanitizedUrl)
        {
            string[] domains = new string[2];
            var host = string.Empty;

            // IP addresses and other non-DNS hosts leave host empty, so both slots are returned
            // null.
            if (Uri.TryCreate(SanitiseUrl(sanitizedUrl), UriKind.Absolute, out var uri) && uri.HostNameType == UriHostNameType.Dns)
            {
                host = uri.Host;
            }

            if(string.IsNullOrWhiteSpace(host)) { return domains; }

            var hostArr = host.Split('.');

            if (hostArr.Length < 2) { return domains; }

            var domainName = $"{hostArr[hostArr.Length - 2]}.{hostArr[hostArr.Length - 1]}";
            if (hostArr.Length > 2)
            {
                domainName = string.Join(".", hostArr.Skip(1));
                domains[1] = host;
            }
            domains[0] = domainName;

            return domains;
        }

        /// <summary>
        /// In effect returns the sanitised host itself whenever it has at least two labels;
        /// otherwise it returns null.
        /// </summary>
        public static string ParseDomain(string url)
        {
            if (string.IsNullOrEmpty(url)) { return null; }

            string[] domains = ExtractDomains(url);

            if(!string.IsNullOrEmpty(domains[1]))
            {
                return domains[1];
            }

            return domains[0];
        }

        public static string SanitiseUrl(string url)
        {
            url = url.ToLower().Replace("www.", string.Empty);

            if (url.IndexOf("http") == -1)
            {
                url = "https://" + url;
            }

            // remove the trailing / if there is one
            if (url.EndsWith("/"))
            {
                url = url.Remove(url.Length - 1);
            }

            return url;
        }
    }

    public class BrowserMonitor : IBrowserMonitor
    {
        private const string EnterKeyString = "{ENTER}";

        private readonly string _replacedUrl;
        private readonly string _replacedUrlHost;
        private readonly IEnumerable<IBrowser> _browsers;
        private volatile bool _isRunning;
        private IEnumerable<string> _blockDomains;

        public BrowserMonitor(IEnumerable<IBrowser> browsers)
        {
            // The block URL's host is cached so that redirects to the block page are never
            // themselves blocked.
            this._replacedUrl = AddinEnvironment.CloudSettings["blockUrl"];
            this._replacedUrlHost = new UriBuilder(this._replacedUrl).Uri.Host;
            this._browsers = browsers;

            this._browsers.ToList()
                .ForEach(b =>
                {
                    // Handlers are attached once here, so Start and Stop only control whether
                    // windows are hooked.
                    b.OnTextChanged += OnTextChangedHandler;
                });
        }

        /// <summary>
        /// An empty or null list stops monitoring; a non-empty one starts it, or updates the list
        /// if monitoring is already running.
        /// </summary>
        public void ResetBlackDomains(IEnumerable<string> blackDomains)
        {
            if (blackDomains != null && blackDomains.Count() > 0)
            {
                this.Start(blackDomains);
            }
            else
            {
                this.Stop();
            }
        }

        public void Start(IEnumerable<string> blackDomains)
        {
            // The list is stored before the running check, so a new list takes effect on windows
            // already hooked.
            this._blockDomains = blackDomains;

            if (_isRunning || !(this._blockDomains?.Count() > 0)) { return; }

            this._isRunning = true;

            // get all children
            AutomationElementCollection col = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
            // Hooks top-level windows opened later. Existing ones are handled below, but only
            // those that already have a name.
            Automation.AddAutomationEventHandler(WindowPattern.WindowOpenedEvent, AutomationElement.RootElement, TreeScope.Children, OnWindowOpen);

            col.Cast<AutomationElement>()
                .Where(window => 
                                !string.IsNullOrEmpty(window?.GetCurrentPropertyValue(AutomationElement.NameProperty) as string)
                )
                .ToList()
                .ForEach(this.MonitorBrowser);
        }

        public void Stop()
        {
            if (!_isRunning) { return; }
            _isRunning = false;

            // This also removes the address-bar handlers added by AddBrowserMonitor. Calling Start
            // again re-enumerates and re-hooks open windows.
            Automation.RemoveAllEventHandlers();
        }

        private void OnWindowOpen(object window, AutomationEventArgs e)
        {
            MonitorBrowser(window as AutomationElement);
        }

        private void OnTextChangedHandler(AutomationElement element, string domain)
        {
            if (!string.IsNullOrEmpty(domain))
            {
                // Matches the entry itself or a subdomain of it on the sanitised host, so the entry
                // "example.com" blocks "mail.example.com" but not "myexample.com". The host is
                // lowercased but the entries are not, so only lowercase entries can match.
                if (this._blockDomains?.Count() > 0 && domain != this._replacedUrlHost &&
                    this._blockDomains.Any(x => !string.IsNullOrEmpty(x) &&
                        ("." + DomainUtil.SanitiseUrl(domain).Split('/').Last()).EndsWith("." + x)))
                {
                    SetBrowserToReplacedUrl(element);
                }
            }
        }

        private void SetBrowserToReplacedUrl(AutomationElement control)
        {
            try
            {
                if (!(control.GetCurrentPattern(ValuePattern.Pattern) is ValuePattern valuePattern))
                {
                    return;
                }

                // Focus comes first so that SendKeys, which types into the active window, reaches
                // the address bar. With focus set, BaseBrowser also skips reporting the value it
                // sets.
                control.SetFocus();
                valuePattern.SetValue(this._replacedUrl);
                SendKeys.SendWait(BrowserMonitor.EnterKeyString);
            }
            catch (InvalidOperationException)
            {
                LogUtil.Logger.Warn($"The pattern is not supported by the {control.Current.Name} element.");
            }
            catch (ElementNotAvailableException)
            {
                LogUtil.Logger.Info($"The {control.Current.Name} element no longer exists.");
            }
        }

        /// <summary>
        /// Async void, so all failures are caught and logged here rather than surfacing to callers.
        /// </summary>
        private async void MonitorBrowser(AutomationElement window)
        {
            try
            {
                string name = null;
                int retry = 0;

                // The title is read up to five times, with four 500 ms waits between attempts.
                while(true)
                {
                    name = window?.GetCurrentPropertyValue(AutomationElement.NameProperty) as string;
                    if(!string.IsNullOrEmpty(name) || retry > 3){ break; }
                    retry++;
                    await Task.Delay(500);
                }

                LogUtil.Logger.Trace($"Monitor {name} Browser");

                // A browser name must occur after position 0 of the title, so a title that begins
                // with the name does not match.
                var browsers = this._browsers.ToList()
                               .FindAll(b => name.LastIndexOf(b.Name) > 0);


                if (browsers.Any())
                {
                    // When several names match, the one appearing latest wins. In "Compare Edge
                    // and Chrome - Mozilla Firefox", Firefox has the highest index and is chosen.
                    await browsers.OrderByDescending(b => name.LastIndexOf(b.Name)).First().AddBrowserMonitor(window);
                }
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Monitor Browser is invalid, error: {e.Message}.");
            }
        }
    }
}
