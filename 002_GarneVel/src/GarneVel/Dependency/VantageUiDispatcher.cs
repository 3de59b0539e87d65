using System;
using System.Threading.Tasks;
using System.Windows;
using Evritra.VantageService.Utilities;

namespace GarneVel.Dependency
{
    /// <summary>Runs work on the UI thread of the application.</summary>
    public static class VantageUiDispatcher
    {
        /// <summary>Queues the action on the UI thread; an exception of it goes to the error handler, or to the log.</summary>
        public static void Run(Action action, Action<Exception> errorHandler = null)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    if (errorHandler != null)
                    {
                        errorHandler(e);
                    }
                    else
                    {
                        LogUtil.Logger.Error("VantageUiDispatcher: " + e.Message);
                    }
                }
            }));
        }

        public static Task RunAsync(Action action) =>
            Application.Current?.Dispatcher.InvokeAsync(action).Task ?? Task.CompletedTask;
    }
}
