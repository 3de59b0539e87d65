/*
 * Asks a device-filter service, through an RpcClient, to evaluate expressions for the current
 * device. Both methods build the same request, with contract Utilities.DeviceFilter and command
 * calc, and differ only in the payload. Each reads its answer from the result property of the JSON
 * in the response Payload. Any exception after the input check is logged and becomes a default
 * value, false or null, so callers never see it.
 */
using System;
using GarneVel;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json.Linq;

namespace GenericMessagingPlugin.Utilities
{
    /// <summary>
    /// DeviceFilterHelper
    /// </summary>
    internal class DeviceFilterHelper: IDeviceFilterHelper
    {
        /// <summary>
        /// Cacl the filter by invoke COMMS
        /// </summary>
        /// <param name="filter">the filter string</param>
        /// <returns>true, the device is in the filter scope, otherwise false</returns>
        public bool CalcFilter(string filter)
        {
            // A null or empty filter counts as out of scope, and no request is sent.
            if(string.IsNullOrEmpty(filter))
                return false;

            var result = false;

            try
            {
                var rpc = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = filter
                };

                // The reply is parsed in two steps: the whole string into a Response, then its
                // Payload into a JObject that must carry result.
                var responseStrng = rpc.MakeRequest(request.ToJson(), null, null);
                var response = Response.FromJson(responseStrng);
                var jObjResult = JObject.Parse(response.Payload);

                if (jObjResult.ContainsKey("result"))
                {
                    var token = jObjResult["result"];
                    if (token != null)
                    {
                        // Value<bool> converts the token. A token that can't become a bool throws,
                        // and the catch makes the method return false.
                        return token.Value<bool>();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception while CalcFilter. filter: "+filter+", ErrMsg: " + ex.Message);
            }

            // Reached when the reply has no result property or any step threw. The local result is
            // never changed from false.
            return result;
        }

        /// <summary>
        /// return the hypothesis group of the specific group
        /// </summary>
        /// <param name="group">the group we want to get</param>
        /// <returns>the hypothesis group</returns>
        public string GetHypothesisGroup(string group)
        {
            try
            {
                var rpc = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                // The payload asks for the HypothesisGroups variable instead of a filter
                // expression. The group argument is not sent; the selection happens locally on the
                // reply.
                var request = new Request
                {
                    Contract = "Utilities.DeviceFilter",
                    Command = "calc",
                    Payload = "{'var':'HypothesisGroups'}"
                };

                var responseStrng = rpc.MakeRequest(request.ToJson(), null, null);
                var response = Response.FromJson(responseStrng);
                var jObjResult = JObject.Parse(response.Payload);

                if (jObjResult.ContainsKey("result"))
                {
                    var token = jObjResult["result"];
                    if (token != null)
                    {
                        // The result is read as a map from group names to values. For example, a
                        // result of {"MessagingDailySchedulerHandler":"GMP"} asked for
                        // MessagingDailySchedulerHandler returns GMP, and a missing key returns
                        // null.
                        var str = token[group];
                        return str != null ? str.ToString() : null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception while GetHypothesisGroup. group: " + group + ", ErrMsg: " + ex.Message);
            }

            return null;
        }
    }
}
