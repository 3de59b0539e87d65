// Stand-in for the maker's toast library (Evritra.Modern.Notifications.Toast): the Windows toast is the
// OS and no person is here to act on it, so a shown toast ends as a toast that nobody touched: it times
// out (Windows then keeps it in the action center, a dismissal by time). A template that is no toast
// XML, a toast with no app id, or a toast of an app whose toasts are off (the user's toast settings in
// the registry), fails as Windows refuses it.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Win32;
using Evritra.Modern.Notifications.Toast.Templates;

namespace Evritra.Modern.Notifications.Toast.Templates
{
    public class CustomToastXmlTemplate
    {
        public CustomToastXmlTemplate(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
    }
}

namespace Evritra.Modern.Notifications.Toast
{
    public class ModernToast
    {
        private readonly CustomToastXmlTemplate _template;
        private readonly ToastConfiguration _configuration;

        public ModernToast(CustomToastXmlTemplate template, ToastConfiguration configuration)
        {
            _template = template;
            _configuration = configuration;
        }

        public Task<ToastResult> ShowAsync(CancellationToken cancellationToken)
        {
            var valid = _template?.Content?.DocumentElement?.Name == "toast" && !string.IsNullOrEmpty(_configuration?.AppUserModelId)
                && _configuration.ExpirationTime > DateTimeOffset.Now
                // nor a toast while the user has toasts off, for all apps or for this one
                && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", null)?.ToString() != "0"
                && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\" + _configuration.AppUserModelId, "Enabled", null)?.ToString() != "0";
            return Task.FromResult(new ToastResult
            {
                CompletionReason = valid ? ToastResult.ToastCompleteReason.Timeout : ToastResult.ToastCompleteReason.Error,
                ResultArguments = string.Empty
            });
        }

        public class ToastConfiguration
        {
            public ToastConfiguration(string appUserModelId, DateTimeOffset expirationTime)
            {
                AppUserModelId = appUserModelId;
                ExpirationTime = expirationTime;
            }

            public string AppUserModelId { get; }

            public DateTimeOffset ExpirationTime { get; }
        }

        public class ToastResult
        {
            /// <summary>Two generations of names for the same four outcomes.</summary>
            public enum ToastCompleteReason
            {
                Activated,
                Dismissed,
                Displayed,
                Faulted,
                CloseButton,
                Clicked = Activated,
                Timeout = Dismissed,
                Error = Faulted
            }

            public ToastCompleteReason CompletionReason { get; set; }

            public string ResultArguments { get; set; }
        }
    }
}
