/*
 * Watches a browser window's address bar through UI Automation and reports the host of the URL it
 * shows. AddBrowserMonitor finds the address-bar edit control and subscribes to its value changes.
 * It raises OnTextChanged once straight away, then again on each change made while the control
 * lacks keyboard focus. Subclasses supply the browser name and may override how the edit control
 * is found.
 */
using BrivoRix.ContractHandlers.Focus;
using Evritra.VantageService.Utilities;
using System;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace BrivoRix.ContractHandlers.Focus
{
    public abstract class BaseBrowser : IBrowser
    {
        public string Name { get; }

        public BaseBrowser(string name)
        {
            this.Name = name;
        }

        public event Action<AutomationElement, string> OnTextChanged;

        /// <summary>
        /// Any subscriber must be attached before this runs, or the initial report is lost.
        /// </summary>
        public async Task AddBrowserMonitor(AutomationElement element)
        { 
            AutomationElement editControl = null;
            // The control may not exist yet in a newly opened window, so the lookup is polled. It
            // gives up after 11 attempts (retry 0 to 10) with ten 500 ms waits, about 5 seconds.
            int retry = 0;
            while(true)
            {
                editControl = GetEditControl(element);
                if(editControl != null || retry > 9){ break; }

                retry++;
                LogUtil.Logger.Warn($"Cannot find editControl. retry {retry} time");
                await Task.Delay(500);
            }

            if (editControl != null)
            {
                // For Firefox, the window's title is also watched, and that handler looks the edit
                // control up again.
                if (this.Name == "Firefox")
                {
                    Automation.AddAutomationPropertyChangedEventHandler(
                        element,
                        TreeScope.Element,
                        OnTitleChangedHandler,
                        AutomationElement.NameProperty);
                }

                Automation.AddAutomationPropertyChangedEventHandler(
                   editControl,
                   TreeScope.Element,
                   OnTextChangedHandler,
                   ValuePattern.ValueProperty);

                // Reports the URL already showing, so a page open before monitoring began is still
                // checked.
                OnTextChanged?.Invoke(editControl, ReadHostByControl(editControl));
            }
        }

        protected virtual AutomationElement GetEditControl(AutomationElement element)
        {
            return element.FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
        }

        private void OnTextChangedHandler(object src, AutomationEventArgs e)
        {
            try
            {
                AutomationElement element = src as AutomationElement;
                if (element == null) { return; }

                // Changes made while the user is typing in the address bar are ignored; only
                // changes made while focus is elsewhere, such as after navigation, are reported.
                if (!element.Current.HasKeyboardFocus)
                {
                    OnTextChanged?.Invoke(element, this.ReadHostByControl(element));
                }
            }
            catch (ElementNotAvailableException ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Element is invalid, error: {ex.Message}.");
            }
        }

        /// <summary>
        /// A null element or an empty value yields an empty string. UriBuilder accepts text without
        /// a scheme, so "example.com/a" gives the host "example.com". Text that cannot be parsed
        /// also gives an empty string.
        /// </summary>
        private string ReadHostByControl(AutomationElement element)
        {
            var url = element == null? string.Empty: ((ValuePattern)element.GetCurrentPattern(ValuePattern.Pattern)).Current.Value;
            if (string.IsNullOrEmpty(url)) { return url; }

            try
            {
                return new UriBuilder(url).Uri.Host;
            }
            catch (UriFormatException)
            {
                return string.Empty;
            }
        }

        private void OnTitleChangedHandler(object src, AutomationEventArgs e)
        {
            try
            {
                // The title change comes from the window, so the edit control is resolved from it
                // before being read.
                AutomationElement element = GetEditControl(src as AutomationElement);
                if (element == null) { return; }

                if (!element.Current.HasKeyboardFocus)
                {
                    OnTextChanged?.Invoke(element, this.ReadHostByControl(element));
                }
            }
            catch (ElementNotAvailableException ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"Element is invalid, error: {ex.Message}.");
            }
        }
    }

    public class ChromeBrowser : BaseBrowser
    {
        public ChromeBrowser() : base("Chrome") { }
    }

    public class FirefoxBrowser : BaseBrowser
    {
        public FirefoxBrowser() : base("Firefox") { }

        /// <summary>
        /// In Firefox the URL edit control is looked for inside the first combo box below the
        /// window, not anywhere in the subtree.
        /// </summary>
        protected override AutomationElement GetEditControl(AutomationElement element)
        {
            return element.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox))
                ?.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
        }
    }

    public class EdgeBrowser : BaseBrowser
    {
        public EdgeBrowser() : base("Edge") { }
    }

}
