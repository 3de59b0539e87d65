/*
 * Keeps one RunningShellInfo in memory for contract callers. The set handler parses the JSON
 * payload and swaps it in. The get handler returns the current object serialized back to JSON.
 * Both handlers ignore the progress callback and report failure through a Response with error code
 * 498 instead of throwing.
 */
using System;

using GarneVel.CoreAddin.PayloadTypes.CommonShell;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.CommonShell
{
    internal static class RunningShellInfoCommand
    {
        /// <summary>
        /// Starts as an empty object, so a get before any set returns its default JSON. Volatile
        /// lets readers see the newest reference without taking the lock.
        /// </summary>
        private static volatile RunningShellInfo runningShellInfo = new RunningShellInfo { };
        private static object objLock = new object();

        public static Response GetRunningShellInfoHandle(string payload, Action<Response> progressCallback)
        {
            var response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed" };

            try
            {
                response.Payload = runningShellInfo.ToJson();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                response.ErrorCode = 498;
                response.ErrorDesc = "GetRunningShellInfoHandle exception:" + e.Message;

            }

            return response;
        }

        public static Response SetRunningShellInfoHandle(string payload, Action<Response> progressCallback)
        {
            var response = new Response() { ErrorCode = 0, ErrorDesc = "Succeed" };

            try
            {
                var shellInfo = payload.FromJson<RunningShellInfo>();
                lock (objLock)
                {
                    // The whole object is replaced, never edited in place, so a concurrent get
                    // serializes either the old object or the new one.
                    runningShellInfo = shellInfo;
                }

                response.Payload = "true";
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                response.ErrorCode = 498;
                response.ErrorDesc = "SetRunningShellInfoHandle exception:" + e.Message;

            }

            return response;
        }
    }
}
