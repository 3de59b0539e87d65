/*
 * WPF application subclass that attaches exit and unhandled-exception handlers in its constructor
 * and forwards activations to StartupHelper. OnStartup applies the theme synchronously. It then
 * queues front-end initialization, delivery-service setup and the launch and pin-status metrics on
 * the thread pool, so this work does not delay the UI thread. IsShuttingDown becomes true on Exit
 * for other code to read.
 */
using System;
using System.Threading;

using GarneVel.InjectionObject;
using GarneVel.Utilities;

using Evritra.VantageService.Utilities;
using System.Windows;

using Features.Metrics.Helper;

using GarneVel.Features.Metrics.Services;
using GarneVel.Features.Metrics.MetricEventCreator;

namespace GarneVel
{
    public class VantageApplication : System.Windows.Application
    {
        public static bool IsShuttingDown { get; private set; }

        public VantageApplication()
        {
            this.Exit += VantageApplication_Exit;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// async void means the caller cannot await this, and an exception from HandleOnActivated
        /// surfaces on the captured context instead of returning to the caller.
        /// </summary>
        public async void Activate(VantageActivationArgs args)
        {
            await StartupHelper.HandleOnActivated(args);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ThemeManager.Instance.Initialize();

            ThreadPool.QueueUserWorkItem(
                async _ =>
                {
                    // MetricsDeliveryService.Init runs before the first SendWithShell below, which
                    // queues through the same service instance.
                    MicroFrontEndsHelper.GetInstance().Initialize();

                    //initialize the metric delivery service for the shell
                    MetricsDeliveryService.Instance.Init();

                    // App launch metrics
                    AppLaunchMetricsCreator.CreateAppLaunchEvent().SendWithShell();

                    // The pin-status metric is sent only when pinning is supported, and only after
                    // the asynchronous pin check completes.
                    if (AppConfiguration.Instance.PinToTaskbarSupported)
                    {
                        // Feature status
                        bool pinned = await TaskbarManagerHelper.IsVantageAlreadyPinnedAsync();
                        FeatureStatusMetricsCreator.
                            CreateFeatureStatusEvent("PinToTaskbar", pinned ? "Pinned" : "NotPin").
                            SendWithShell();
                    }
                });
        }

        void VantageApplication_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // Set before stopping the audio monitor, so the flag is visible even if
                // StopMonitor throws; that exception is only logged, and exit continues.
                IsShuttingDown = true;

                VantageAPI.Instance.AudioClient.StopMonitor();
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn(exception.Message);
            }
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object; when it is not an Exception, nothing is logged.
            if (e.ExceptionObject is Exception exception)
            {
                LogUtil.Logger.Error(
                    $"CurrentDomain_UnhandledException: ErrMsg: {exception.Message}, ExceptionType:{exception.GetType().FullName}, "
                    + $"InnerErrMsg: {exception.InnerException?.Message}, InnerExceptionType: {exception.InnerException?.GetType()?.FullName}");
            }
        }
    }
}
