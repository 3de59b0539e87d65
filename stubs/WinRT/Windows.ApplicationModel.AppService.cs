// Stand-in for the WinRT app-service client (Windows.ApplicationModel.AppService.AppServiceConnection),
// through which an add-in talks to a packaged app's background service. No packaged app runs here:
// opening a connection answers AppUnavailable, as on Windows when the app is not installed.
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled,
        AppUnavailable,
        AppServiceUnavailable,
        Unknown
    }

    public enum AppServiceResponseStatus
    {
        Success,
        Failure,
        ResourceLimitsExceeded,
        Unknown
    }

    public sealed class AppServiceResponse
    {
        public AppServiceResponse(AppServiceResponseStatus status, ValueSet message)
        {
            Status = status;
            Message = message;
        }

        public AppServiceResponseStatus Status { get; }
        public ValueSet Message { get; }
    }

    public sealed class AppServiceConnection : IDisposable
    {
        private bool _open;

        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            _open = false;
            return Task.FromResult(AppServiceConnectionStatus.AppUnavailable).AsAsyncOperation();
        }

        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message) =>
            Task.FromResult(new AppServiceResponse(_open ? AppServiceResponseStatus.Success : AppServiceResponseStatus.Failure, null)).AsAsyncOperation();

        public void Dispose()
        {
            _open = false;
        }
    }
}
