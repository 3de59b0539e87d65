/*
 * Sends a string request through a shared RPC client on a thread-pool thread and reports the
 * response, errors and progress through script callbacks, recording a timing metric for each
 * request. A per-instance flag allows one request at a time. Cancel makes the next progress or
 * heartbeat callback tell the RPC layer to stop.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Features.Metrics.Helper;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities;
using GarneVel.Utilities.COM;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class VantageRpcClient
    {
        /// <summary>
        /// Static, so every instance shares one client, built with a fixed identifier string.
        /// </summary>
        private static readonly GarneVel.RpcClient RpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
        private bool _cancel;
        private bool _taskRunning;

        public void MakeRequestAsync(string request, object successCallback, object errorCallback, object progressCallback)
        {
            string response = string.Empty;
            string errorMsg = string.Empty;
            // A request that arrives while another is running is rejected at once: the error
            // callback gets "TaskRunning", and a metric with 0 elapsed milliseconds is sent.
            if (_taskRunning)
            {
                errorMsg = "TaskRunning";
                COMHelper.InvokeJsCallBack(errorCallback, new object[] { errorMsg });
                DeliveryHelper.SendWithGTA(GarneVel.Features.Metrics.MetricEventCreator.ContractPerformanceMetricsCreator.CreateEvent(request, 0L, null, errorMsg));
                return;
            }

            var timer = new Stopwatch();
            timer.Start();
            _taskRunning = true;
            // Resetting the flag here keeps a Cancel aimed at an earlier request from stopping
            // this one.
            _cancel = false;
            ThreadPool.QueueUserWorkItem(context =>
            {
                try
                {
                    response = RpcClient.MakeRequest(request, callbackData => OnProgress(progressCallback, callbackData), OnHeartBeat);
                    COMHelper.InvokeJsCallBack(successCallback, new object[] { response });
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    LogUtil.Logger.Error(errorMsg);
                    COMHelper.InvokeJsCallBack(errorCallback, new object[] { errorMsg });
                }

                // The metric carries the elapsed time and either the response or the error
                // message. The running flag is cleared last, so a new request is accepted only
                // after the metric has been sent.
                timer.Stop();
                DeliveryHelper.SendWithGTA(GarneVel.Features.Metrics.MetricEventCreator.ContractPerformanceMetricsCreator.CreateEvent(request, timer.ElapsedMilliseconds, response, errorMsg));
                _taskRunning = false;
            });
        }

        public void Cancel()
        {
            _cancel = true;
        }

        private RpcCallbackResult OnProgress(object progressCallback, string callbackData)
        {
            if (VantageApplication.IsShuttingDown || _cancel)
            {
                return RpcCallbackResult.Cancel;
            }

            // A nonzero result from the script's progress callback also cancels the request.
            if (COMHelper.InvokeJsCallBack(progressCallback, new object[] { callbackData }) != 0)
            {
                return RpcCallbackResult.Cancel;
            }

            return RpcCallbackResult.Success;
        }

        private RpcCallbackResult OnHeartBeat()
        {
            if (!VantageApplication.IsShuttingDown && !_cancel)
            {
                return RpcCallbackResult.Success;
            }

            return RpcCallbackResult.Cancel;
        }
    }
}
