/*
 * Exposes the Aware feature settings and Dashboard queries as synchronous calls over the RPC
 * channel of the shared LvfPropertyAPI singleton. Each public method builds a JSON request of the
 * form {section: {key: value}}, and RpcCommand.GetCommand wraps it with a "get" or "set" verb, the
 * stamped _senderId and, for most features, a FeatureId. The method then reads the reply text back
 * under the same verb and section. Setters and getters return a long status: the raw SDK status
 * when the RPC call fails, the server's ErrorCode shifted by Aware_BaseErrorCode, or -1 on local
 * rejection or exceptions. The constructor must run before any call, because it installs the RPC
 * client that every method uses.
 */
using ObmeRio.Models;
using ObmeRio.RpcClient;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace ObmeRio
{
    /// <summary>
    /// Aware Service
    /// </summary>
    public class AwareService : IAwareService
    {
        #region const value
        /// <summary>
        /// Aware Module Id 
        /// </summary>
        public const string Aware_Dashboard = "D9C59E8D-B1BE-B406-A7BD-BAA5F0F365A6";
        /// <summary>
        /// Each feature id below is sent as RpcCommand.FeatureId only by that feature's own setters
        /// and getters. The Snooze-section calls, the AWARE_GENERAL_STATE calls and the battery
        /// calls leave FeatureId unset, so a change to one of these values affects only the
        /// per-feature methods.
        /// </summary>
        public const string Aware_PrivacyGuard = "AE0515B6-50EB-813D-5133-8E7BE0579603";
        public const string Aware_PrivacyAlert = "56CCCBA7-4E62-CCC3-2AF2-CAB206DB1F1D";
        public const string Aware_VirtualPresenter = "B8085719-8463-F9EB-7954-FD1610AF9C91";
        /// <summary>
        /// The PostureReminder methods send this id together with the "PostureWarning" section key,
        /// so a PostureReminder call and a PostureWarning snooze call address the same feature from
        /// two different request shapes.
        /// </summary>
        public const string Aware_PostureWarning = "DD417F46-7763-33FB-3B2E-C94B674B5D08";
        /// <summary>
        /// Used only by the EyeWellness active-state and snooze-time calls. The EyeWellness
        /// snooze-state calls go through the Snooze section with the literal name "EyeWellness" and
        /// carry no feature id.
        /// </summary>
        public const string Aware_EyeWellness = "E7AAA360-60BD-07D8-E135-40F724927839";

        /// <summary>
        /// Aware Module base error code
        /// </summary>
        public const long Aware_BaseErrorCode = 200000;

        /// <summary>
        /// Size of the buffer receiving RPC server return values
        /// </summary>
        private const int MaxBufferSize = 1048576;
       
        #endregion

        #region Member variables
        /// <summary>
        /// Sender app's id
        /// </summary>
        private string _senderId = "E046963F.cameraSettings_k1h2ywk1493x8";
        #endregion

        #region Construct and Destructor functions
        /// <summary>
        /// construct function
        /// </summary>
        public AwareService()
        {
            // The client is stored on the process-wide singleton and not on this object, so every
            // AwareService shares one client. Constructing a second instance replaces the client
            // that the first instance's calls will use from then on.
            LvfPropertyAPI.Instance().RPCClient = new LvfRpcClient();
            // Only logs the SDK version at Debug level. A failure to connect would not surface
            // here; it surfaces later as a non-success status from GetStatusFromRpcServer.
            LogUtil.Logger.Debug("LVF_SDK version: " + LvfSdkModel.SDK_Version);
        }

        #endregion

        #region IAwareService interface implementation
        /// <summary>
        /// Set sender's id
        /// </summary>
        /// <param name="senderId">Sender's Id</param>
        public void SetSenderId(string senderId)
        {
            // The new id is read when each later command is built, so it affects only calls that
            // start after this one. No check is made, and null or empty values are stored as given
            // and stamped into every later request.
            _senderId = senderId;
            LogUtil.Logger.Debug("SetSenderId--senderId:" + senderId);
        }

        /// <summary>
        /// Get worktime summary during the time period
        /// </summary>
        /// <param name="startTime">start time</param>
        /// <param name="endTime">end time</param>
        /// <returns></returns>
        public int[] GetWorkTime(DateTime startTime, DateTime endTime)
        {
            // Stays null unless the whole reply path get → DashBoard → WorkTime is present.
            // Because of that, a failed RPC status, a missing key and a caught exception all
            // produce the same null result for the caller.
            List<int> workTimeValues = null;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                // WorkTime, DistanceData and PostureData all use the Dashboard feature id and the
                // "DashBoard" section. They differ only in which null-valued key they request.
                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_Dashboard,
                    SenderId = _senderId
                };
                // The null WorkTime value marks the field the server should fill. Both bounds are
                // formatted with "yyyy-MM-dd", so any time of day on startTime or endTime is
                // dropped before sending and only the calendar days reach the server.
                JObject reqValues = new JObject()
                {
                    ["WorkTime"] = null,
                    ["DateTimeStart"] = startTime.ToString("yyyy-MM-dd"),
                    ["DateTimeEnd"] = endTime.ToString("yyyy-MM-dd")
                };

                JObject dashboardObj = new JObject();
                // The request body becomes {"DashBoard": {"WorkTime": null, "DateTimeStart":
                // "...", "DateTimeEnd": "..."}}. GetCommand then adds the "get" verb and the
                // sender and feature ids around it.
                dashboardObj["DashBoard"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", dashboardObj);

                // A fresh builder with a capacity of 1048576 characters is allocated on every
                // call. It is passed by ref along with the same limit, so the API can fill it or
                // hand back another builder, and the reply is read from whatever bufferGetValue
                // refers to afterwards.
                long returnStatus = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                // Any status other than success falls through without logging, and the method
                // returns null. The SDK status is not exposed to the caller here, unlike in the
                // setter and getter methods.
                if (returnStatus == (int)LvfSdkErrorCode.Status_Success)
                {
                    // Convert.ToString on the builder yields its text. An empty or cut-off reply
                    // makes JObject.Parse throw, which the catch below turns into a null result.
                    JToken getDashboard = JObject.Parse(Convert.ToString(bufferGetValue))["get"];
                    if (getDashboard != null)
                    {
                        JToken workTimeToken = getDashboard["DashBoard"];
                        if (workTimeToken != null && workTimeToken["WorkTime"] != null)
                        {
                            // ToObject throws if any element cannot convert to int, for example a
                            // nested object, and the result is then null. A JSON empty array gives
                            // an empty list, which returns as a zero-length array and not as null.
                            workTimeValues = workTimeToken["WorkTime"].ToObject<List<int>>();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, at Debug level, and the exception is not
                // rethrown. Callers see nothing beyond the null return.
                LogUtil.Logger.Debug("GetWorkTime is failed! Error:" + e.Message);
            }
            // The null-conditional operator returns null when the list was never assigned, and
            // otherwise copies the list into a new array.
            return workTimeValues?.ToArray();
        }

        /// <summary>
        /// Get distance summary during the time period
        /// </summary>
        /// <param name="startTime">start time</param>
        /// <param name="endTime">end time</param>
        /// <returns></returns>
        public JObject[] GetDistanceData(DateTime startTime, DateTime endTime)
        {
            // Same control flow as GetWorkTime, but each element of the reply array is kept as a
            // raw JObject, so the caller must know the field names inside each distance record.
            List<JObject> distanceData = null;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_Dashboard,
                    SenderId = _senderId
                };
                JObject reqValues = new JObject();
                // Requesting DistanceData with a null value asks the Dashboard section for that
                // series over the given day range. The request body is otherwise identical to the
                // WorkTime request.
                reqValues["DistanceData"] = null;
                reqValues["DateTimeStart"] = startTime.ToString("yyyy-MM-dd");
                reqValues["DateTimeEnd"] = endTime.ToString("yyyy-MM-dd");

                JObject dashboardObj = new JObject();
                dashboardObj["DashBoard"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", dashboardObj);

                long returnStatus = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (returnStatus == (int)LvfSdkErrorCode.Status_Success)
                {
                    // The reply must carry a top-level "get" object, and a reply that carries only
                    // a top-level ErrorCode yields null here, because the Dashboard methods never
                    // check for that shape.
                    JToken getDashboard = JObject.Parse(Convert.ToString(bufferGetValue))["get"];
                    if (getDashboard != null)
                    {
                        JToken distanceDataToken = getDashboard["DashBoard"];
                        if (distanceDataToken != null && distanceDataToken["DistanceData"] != null)
                        {
                            // Every element of DistanceData must be a JSON object. A bare number
                            // or string element makes ToObject<List<JObject>> throw, and the whole
                            // result becomes null and not a partial list.
                            distanceData = distanceDataToken["DistanceData"].ToObject<List<JObject>>();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // As in the other Dashboard methods, the failure is reduced to a Debug log line
                // and a null return.
                LogUtil.Logger.Debug("GetDistanceData is failed! Error:" + e.Message);
            }
            return distanceData?.ToArray();
        }

        /// <summary>
        /// Get posture summary during the time period
        /// </summary>
        /// <param name="startTime">start time</param>
        /// <param name="endTime">end time</param>
        /// <returns></returns>
        public JObject[] GetPostureData(DateTime startTime, DateTime endTime)
        {
            // Same pattern as GetDistanceData with the key "PostureData". A null result means
            // either no data came back or the request failed; the two cannot be told apart from
            // the return value.
            List<JObject> postureData = null;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_Dashboard,
                    SenderId = _senderId
                };
                JObject reqValues = new JObject();
                // Only the requested key differs from the other Dashboard queries. The date bounds
                // are formatted the same way and lose their time of day.
                reqValues["PostureData"] = null;
                reqValues["DateTimeStart"] = startTime.ToString("yyyy-MM-dd");
                reqValues["DateTimeEnd"] = endTime.ToString("yyyy-MM-dd");

                JObject dashboardObj = new JObject();
                dashboardObj["DashBoard"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", dashboardObj);

                long returnStatus = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (returnStatus == (int)LvfSdkErrorCode.Status_Success)
                {
                    JToken getDashboard = JObject.Parse(Convert.ToString(bufferGetValue))["get"];
                    if (getDashboard != null)
                    {
                        JToken postureDataToken = getDashboard["DashBoard"];
                        if (postureDataToken != null && postureDataToken["PostureData"] != null)
                        {
                            // Each posture record is passed through unchanged as a JObject, so any
                            // field names or value types inside it are set by the server and are
                            // not checked here.
                            postureData = postureDataToken["PostureData"].ToObject<List<JObject>>();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPostureData is failed! Error:" + e.Message);
            }
            // Returns null for every failure path, and an array, possibly empty, only when the
            // PostureData key was present and convertible.
            return postureData?.ToArray();
        }

        /// <summary>
        /// Set AwareResoucePath
        /// </summary>
        /// <param name="strDllPath">Aware resouce path</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetAwareResourcePath(string strDllPath)
        {
            // -1 is the local failure marker. It survives only if an exception is thrown before
            // the RPC call, because the call's status overwrites it.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                // No FeatureId is set. The path goes into the general "AWARE_GENERAL_STATE"
                // section, which SetAwarePackagePath, GetAwareState and SetStartToUse also use.
                RpcCommand rpcCommand = new RpcCommand
                {
                    SenderId = _senderId
                };
                JObject reqValues = new JObject();
                // The value is sent exactly as given, without any check for an empty string or for
                // whether the path exists.
                reqValues["AwareResoucePath"] = strDllPath;

                JObject awareObj = new JObject();
                awareObj["AWARE_GENERAL_STATE"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", awareObj);

                // The SDK status becomes the return value directly. When it is not success, that
                // raw status is returned without the Aware_BaseErrorCode offset, so callers get
                // two kinds of codes from one method.
                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    // The reply's ErrorCode is read straight from the "set" object and not from a
                    // section beneath it. There is also no fallback to a top-level ErrorCode,
                    // unlike the per-feature setters.
                    JToken setAware = JObject.Parse(Convert.ToString(bufferGetValue))["set"];
                    if (setAware != null)
                    {
                        // If "set" holds no ErrorCode, the lookup yields null,
                        // Convert.ToInt64(null) gives 0, and the call reports success. If "set"
                        // itself is missing, the SDK success status is returned unchanged.
                        errorCode = ConvertAwareErrorCode(setAware["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetAwareResourcePath is failed! Error:" + e.Message);
                // Any exception, including a JSON parse failure of the reply, collapses to -1
                // after a Debug log of the message.
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set AwarePackagePath
        /// </summary>
        /// <param name="strPackagePath">Aware package path</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetAwarePackagePath(string strPackagePath)

        {
            // Mirrors SetAwareResourcePath: the same local -1 marker, the same
            // "AWARE_GENERAL_STATE" section, and the same reading of the reply from "set" without
            // any fallback.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    SenderId = _senderId
                };
                JObject reqValues = new JObject();
                // The package path is sent unchecked under the key "AwarePackagePath". Only the
                // key differs from the resource-path request.
                reqValues["AwarePackagePath"] = strPackagePath;

                JObject awareObj = new JObject();
                awareObj["AWARE_GENERAL_STATE"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", awareObj);

                // A non-success SDK status is returned as it is, without the Aware offset, so a
                // caller comparing against Aware codes must also handle raw SDK statuses.
                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JToken setAware = JObject.Parse(Convert.ToString(bufferGetValue))["set"];
                    if (setAware != null)
                    {
                        // A missing ErrorCode inside "set" converts to 0 and so reads as success.
                        // A present non-zero code is shifted by Aware_BaseErrorCode.
                        errorCode = ConvertAwareErrorCode(setAware["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetAwarePackagePath is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PrivacyGuard feature Active state,The active state is off default
        /// </summary>
        /// <param name="bresult">PrivacyGuard Active State,such as true/false</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPrivacyGuardActiveState(bool bresult)
        {
            // The same -1 marker as the other setters. Because this method has no range check, it
            // is replaced by the RPC status on every normal path.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                // Both PrivacyGuard active-state calls and both PrivacyGuard snooze-time calls
                // send this feature id together with the "PrivacyGuard" section key.
                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyGuard,
                    SenderId = _senderId
                };

                // The bool is stored as a JSON true or false literal, so the request reads
                // {"PrivacyGuard": {"Active": true}} before GetCommand wraps it.
                JObject reqValues = new JObject
                {
                    ["Active"] = bresult
                };

                JObject privacyGuardObj = new JObject();
                privacyGuardObj["PrivacyGuard"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", privacyGuardObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    // The whole reply is parsed once, because two shapes are checked: a "set"
                    // object, or a bare top-level ErrorCode when the server answers without one.
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPrivacyGuard = responseMsg["set"];
                    // If "set" exists but has no "PrivacyGuard" child, neither branch below
                    // updates errorCode, and the SDK success status is returned as the result.
                    if (setPrivacyGuard != null)
                    {
                        //when call setfuction to write to service,return code will be recorded in errorcode in setPrivacyGuard.
                        JToken setPGErrorCode = setPrivacyGuard["PrivacyGuard"];
                        if (setPGErrorCode != null)
                        {
                            // The server's code is shifted by Aware_BaseErrorCode. For example,
                            // ErrorCode 7 becomes 200007, while 0 stays 0.
                            errorCode = ConvertAwareErrorCode(setPGErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        // This fallback runs only when "set" is absent. It applies the same
                        // conversion, so a top-level ErrorCode of 3 returns 200003.
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPrivacyGuardActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PrivacyGuard Active State.The active state is off default
        /// </summary>
        /// <param name="bPGState">PrivacyGuard active state, true or false</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPrivacyGuardActiveState(ref bool bPGState)
        {
            // The output parameter is written only from a parsed reply. On the -1 and RPC-failure
            // paths the caller's bPGState keeps whatever value it had.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyGuard,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // A null Active value asks the server to report the current state, in the same
                // request shape as the setter but with the "get" verb.
                reqValues["Active"] = null;

                JObject privacyGuardObj = new JObject();
                privacyGuardObj["PrivacyGuard"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", privacyGuardObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPG = responseMsg["get"];
                    if (getPG != null)
                    {
                        JToken getPGErrorCode = getPG["PrivacyGuard"];
                        if (getPGErrorCode != null)
                        {
                            // If Active is absent, bPGState is left unchanged, but the error code
                            // is still read below. A reply missing both keys therefore returns 0
                            // with the caller's old value.
                            if(getPGErrorCode["Active"] != null)
                            {
                                // A JSON true becomes the text "True", which bool.TryParse
                                // accepts. Text such as "1" fails the parse, and TryParse then
                                // sets bPGState to false while the method can still report
                                // success.
                                bool.TryParse(getPGErrorCode["Active"].ToString(), out bPGState);
                            }
                            // The ErrorCode is read from the same "PrivacyGuard" object as Active.
                            // A missing ErrorCode converts to 0, which reports success.
                            errorCode = ConvertAwareErrorCode(getPGErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        // Used only when the reply has no "get" object. In that case bPGState is
                        // never written.
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions return -1. bPGState may still have been written if the throw happened
                // after the parse, for example while converting ErrorCode.
                LogUtil.Logger.Debug("GetPrivacyGuardActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PrivacyGuard snooze time,The default PG snooze time is "Until a reboot".
        /// </summary>
        /// <param name="bPGSnoozeTime">The value of PrivacGuard Snooze time must be between 0 and 3.
        ///  0:1 hour,1:4 hours,2:8 hours,3:Until a reboot</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPrivacyGuardSnoozeTime(int bPGSnoozeTime)
        {
            // Returned unchanged when the range check below rejects the value, so an out-of-range
            // argument yields -1 and no RPC request is made.
            long errorCode = -1;
            try
            {
                // The bounds come from the SnoozeTime enum and both are inclusive. Going by the
                // documented range 0 to 3, a value of 3 is sent, while 4 or -1 is logged and
                // rejected.
                if (bPGSnoozeTime < (int)SnoozeTime.SnoozeTime_1Hour ||
                     bPGSnoozeTime > (int)SnoozeTime.SnoozeTime_UntilReboot)
                {
                    LogUtil.Logger.Debug(string.Format(
                        @"bPGSnoozeTime error.The value of bPGSnoozeTime must be between 0 and 3.Current bPGSnoozeTime:{0}",
                        bPGSnoozeTime
                        ));
                    // Returning from inside the try still returns -1. The buffer and command are
                    // never built for a rejected value.
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyGuard,
                    SenderId = _senderId
                };
                // The validated int is sent as a JSON number under "SnoozeTime" in the
                // "PrivacyGuard" section.
                JObject reqValues = new JObject
                {
                    ["SnoozeTime"] = bPGSnoozeTime
                };

                JObject privacyGuardObj = new JObject();
                privacyGuardObj["PrivacyGuard"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", privacyGuardObj);

                // From here on, the flow is the same as SetPrivacyGuardActiveState: a raw SDK
                // status on failure, otherwise the shifted ErrorCode from "set.PrivacyGuard".
                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPrivacyGuard = responseMsg["set"];
                    if (setPrivacyGuard != null)
                    {
                        //when call setfuction to write to service,return code will be recorded in errorcode in setPrivacyGuard.
                        JToken setPGErrorCode = setPrivacyGuard["PrivacyGuard"];
                        if (setPGErrorCode != null)
                        {
                            // A missing ErrorCode inside "set.PrivacyGuard" converts to 0, so a
                            // reply that only echoes the section counts as success.
                            errorCode = ConvertAwareErrorCode(setPGErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPrivacyGuardSnoozeTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PrivacyGuard Snooze time
        /// </summary>
        /// <param name="bPGSnoozeTime">The value of PrivacGuard snooze time,Value range 0 and 3.Value Description:
        ///  0:1 hour,1:4 hours,2:8 hours,3:Until a reboot</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPrivacyGuardSnoozeTime(ref int bPGSnoozeTime)
        {
            // The snooze value is not range-checked on the way back. Whatever integer the server
            // returns is passed to the caller.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyGuard,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // A null SnoozeTime marks the field being asked for. Only this key is requested,
                // so the reply is expected to carry SnoozeTime and ErrorCode.
                reqValues["SnoozeTime"] = null;

                JObject privacyGuardObj = new JObject();
                privacyGuardObj["PrivacyGuard"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", privacyGuardObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPG = responseMsg["get"];
                    if (getPG != null)
                    {
                        JToken getPGSnoozeTime = getPG["PrivacyGuard"];
                        if (getPGSnoozeTime != null)
                        {
                            if (getPGSnoozeTime["SnoozeTime"] != null)
                            {
                                // The token text must parse as an int. For example, "2" gives 2,
                                // while "2.5" or "true" fails and sets bPGSnoozeTime to 0, which
                                // is a valid-looking snooze value.
                                int.TryParse(getPGSnoozeTime["SnoozeTime"].ToString(), out bPGSnoozeTime);
                            }
                            // The error code is taken even when SnoozeTime was missing, so a
                            // success return does not prove that bPGSnoozeTime was updated.
                            errorCode = ConvertAwareErrorCode(getPGSnoozeTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPrivacyGuardSnoozeTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PrivacyAlert feature Active state,The active state is on default
        /// </summary>
        /// <param name="activeState">PrivacyAlert Active State,such as true/false</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPrivacyAlertActiveState(bool activeState)
        {
            // Same structure as the PrivacyGuard active-state setter, but with the PrivacyAlert id
            // and section key.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                // Every PrivacyAlert setting, whether active state, snooze time, display time or
                // stop time, travels under this feature id and the "PrivacyAlert" section.
                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyAlert,
                    SenderId = _senderId
                };

                // Sent as {"PrivacyAlert": {"Active": true|false}}, with no local validation since
                // a bool cannot be out of range.
                JObject reqValues = new JObject
                {
                    ["Active"] = activeState
                };

                JObject privacyAlertObj = new JObject();
                privacyAlertObj["PrivacyAlert"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", privacyAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPrivacyAlert = responseMsg["set"];
                    // The reply is looked up under "set.PrivacyAlert". When "set" exists without
                    // that child, the SDK success status is returned unchanged.
                    if (setPrivacyAlert != null)
                    {
                        //when call setfuction to write to service,return code will be recorded in errorcode in setPrivacyGuard.
                        JToken setPAErrorCode = setPrivacyAlert["PrivacyAlert"];
                        if (setPAErrorCode != null)
                        {
                            // For example, a server ErrorCode of 12 returns 200012, and 0 returns
                            // 0.
                            errorCode = ConvertAwareErrorCode(setPAErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPrivacyAlertActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        ///  Get PrivacyAlert Active State.The active state is on default
        /// </summary>
        /// <param name="activeState">PrivacyAlert active state, true or false</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPrivacyAlertActiveState(ref bool activeState)
        {
            // On RPC failure or an exception, activeState keeps the caller's value, so callers
            // should check the return before trusting it.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyAlert,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // A null Active value requests the current PrivacyAlert state.
                reqValues["Active"] = null;

                JObject privacyAlertObj = new JObject();
                privacyAlertObj["PrivacyAlert"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", privacyAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPA = responseMsg["get"];
                    if (getPA != null)
                    {
                        JToken getPAErrorCode = getPA["PrivacyAlert"];
                        if (getPAErrorCode != null)
                        {
                            if (getPAErrorCode["Active"] != null)
                            {
                                // A JSON boolean parses through its "True" or "False" text. Any
                                // other text fails and forces activeState to false.
                                bool.TryParse(getPAErrorCode["Active"].ToString(), out activeState);
                            }
                            // The code comes from the same "PrivacyAlert" object. A missing
                            // ErrorCode converts to 0 and reports success.
                            errorCode = ConvertAwareErrorCode(getPAErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPrivacyAlertActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PrivacyAlert snooze time.The default snooze time is "Until a reboot"
        /// </summary>
        /// <param name="bPASnoozeTime">The value of PrivacGuard Snooze time must be between 0 and 3
        /// 0:1 hour,1:4 hours,2:8 hours,3:Until a reboot</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPrivacyAlertSnoozeTime(int bPASnoozeTime)
        {
            long errorCode = -1;
            try
            {
                // The same inclusive SnoozeTime enum bounds as the other snooze setters. A
                // rejected value returns -1 without any request.
                if (bPASnoozeTime < (int)SnoozeTime.SnoozeTime_1Hour ||
                  bPASnoozeTime > (int)SnoozeTime.SnoozeTime_UntilReboot)
                {
                    LogUtil.Logger.Debug(string.Format(
                        @"bPASnoozeTime error.The value of bPASnoozeTime must be between 0 and 3.Current bPASnoozeTime:{0} ",
                        bPASnoozeTime
                        ));
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyAlert,
                    SenderId = _senderId
                };

                // Sent as a JSON number under "SnoozeTime" in the "PrivacyAlert" section.
                JObject reqValues = new JObject
                {
                    ["SnoozeTime"] = bPASnoozeTime
                };

                JObject privacyAlertObj = new JObject();
                privacyAlertObj["PrivacyAlert"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", privacyAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPrivacyAlert = responseMsg["set"];
                    if (setPrivacyAlert != null)
                    {
                        JToken setPASnoozeTime = setPrivacyAlert["PrivacyAlert"];
                        if (setPASnoozeTime != null)
                        {
                            // The returned code comes from "set.PrivacyAlert.ErrorCode", shifted
                            // by Aware_BaseErrorCode when it is non-zero.
                            errorCode = ConvertAwareErrorCode(setPASnoozeTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPrivacyAlertSnoozeTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PrivacyAlert Snooze time
        /// </summary>
        /// <param name="bPASnoozeTime">The value of PrivacActAlert snooze time,Value range 0 and 3.Value Description:
        ///  0:1 hour,1:4 hours,2:8 hours,3:Until a reboot</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPrivacyAlertSnoozeTime(ref int bPASnoozeTime)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyAlert,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Requests only SnoozeTime from the "PrivacyAlert" section. The reply is parsed
                // the same way as the PrivacyGuard snooze getter.
                reqValues["SnoozeTime"] = null;

                JObject privacyAlertObj = new JObject();
                privacyAlertObj["PrivacyAlert"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", privacyAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPA = responseMsg["get"];
                    if (getPA != null)
                    {
                        JToken getPASnoozeTime = getPA["PrivacyAlert"];
                        if (getPASnoozeTime != null)
                        {
                            if (getPASnoozeTime["SnoozeTime"] != null)
                            {
                                // A non-integer reply value makes TryParse write 0 into
                                // bPASnoozeTime. An absent value leaves it as it was.
                                int.TryParse(getPASnoozeTime["SnoozeTime"].ToString(), out bPASnoozeTime);
                            }
                            // Read even when SnoozeTime was absent, so success alone does not
                            // confirm that bPASnoozeTime was filled.
                            errorCode = ConvertAwareErrorCode(getPASnoozeTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPrivacyAlertSnoozeTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PrivacyAlert display time
        /// </summary>
        /// <param name="bPADisplayTime">The value of PrivacActAlert display time could be 0~4.Value Description:
        ///  0:3 seconds,1:5 seconds,2:10 seconds,3:30 seconds,4:Until  I move away</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPrivacyAlertDisplayTime(int bPADisplayTime)
        {
            // Stays -1 for an out-of-range display time, which is caught below before any request
            // is built.
            long errorCode = -1;
            try
            {
                // Both bounds come from the DisplayTime enum, from DisplayTime_3Seconds to
                // DisplayTime_UntilIMoveAway, inclusive. Going by the documented range 0 to 4, a
                // value of 4 passes and 5 is rejected.
                if (bPADisplayTime < (int)DisplayTime.DisplayTime_3Seconds ||
                  bPADisplayTime > (int)DisplayTime.DisplayTime_UntilIMoveAway)
                {
                    LogUtil.Logger.Debug(string.Format(
                        @"bPADisplayTime error.The value of bPADisplayTime must be between 0 and 3.Current bPADisplayTime:{0}",
                        bPADisplayTime
                        ));
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyAlert,
                    SenderId = _senderId
                };
                // The wire key is "DisplayTime" inside the "PrivacyAlert" section, sent as a JSON
                // number.
                JObject reqValues = new JObject
                {
                    ["DisplayTime"] = bPADisplayTime
                };

                JObject privacyAlertObj = new JObject();
                privacyAlertObj["PrivacyAlert"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", privacyAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPrivacyAlert = responseMsg["set"];
                    if (setPrivacyAlert != null)
                    {
                        JToken setPAErrorCode = setPrivacyAlert["PrivacyAlert"];
                        if (setPAErrorCode != null)
                        {
                            // A non-zero server code is offset, for example 4 becomes 200004. A
                            // missing code reads as 0, which is success.
                            errorCode = ConvertAwareErrorCode(setPAErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPrivacyAlertDisplayTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PrivacyAlert display time
        /// </summary>
        /// <param name="bPADisplayTime">The value of PrivacActAlert display time could be 0~4.Value Description:
        ///  0:3 seconds,1:5 seconds,2:10 seconds,3:30 seconds,4:Until  I move away</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPrivacyAlertDisplayTime(ref int bPADisplayTime)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyAlert,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Requests only DisplayTime. The other PrivacyAlert fields are fetched by their
                // own getters, each in its own round trip.
                reqValues["DisplayTime"] = null;

                JObject privacyAlertObj = new JObject();
                privacyAlertObj["PrivacyAlert"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", privacyAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPA = responseMsg["get"];
                    if (getPA != null)
                    {
                        JToken getPADisplayTime = getPA["PrivacyAlert"];
                        if (getPADisplayTime != null)
                        {
                            if (getPADisplayTime["DisplayTime"] != null)
                            {
                                // An integer text such as "3" is copied out. Non-integer text
                                // fails and sets bPADisplayTime to 0, and the value is not
                                // range-checked against DisplayTime.
                                int.TryParse(getPADisplayTime["DisplayTime"].ToString(),
                                    out bPADisplayTime);
                            }
                            errorCode = ConvertAwareErrorCode(getPADisplayTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPrivacyAlertDisplayTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PrivacyAlert Stop time
        /// </summary>
        /// <param name="bPAStopTime">The value of PrivacActAlert stop time could be 0~3.Value Description:
        /// The display alert for another 0:2 seconds, 1:4 seconds, 2: Until I Move away, 3:  None (stop immediately)</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPrivacyAlertStopTime(int bPAStopTime)
        {
            // -1 is returned both for a rejected argument and for any exception.
            long errorCode = -1;
            try
            {
                // The lower bound is the DisplayTimeAfter_2Seconds enum member, but the upper
                // bound is the literal 3 and not an enum member. Going by the documented range 0
                // to 3, a value of 3 is sent and 4 is rejected.
                if (bPAStopTime < (int)DisplayTimeAfter.DisplayTimeAfter_2Seconds ||
                 bPAStopTime > 3)
                {
                    LogUtil.Logger.Debug(string.Format(
                        @"bPAStopTime error.The value of bPAStopTime must be between 0 and 2.Current bPAStopTime:{0}",
                    bPAStopTime
                     ));
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyAlert,
                    SenderId = _senderId
                };
                // The stop time travels under the wire key "DisplayTimeAfter" and not under a key
                // named after StopTime, so the getter must request the same key.
                JObject reqValues = new JObject
                {
                    ["DisplayTimeAfter"] = bPAStopTime
                };

                JObject privacyAlertObj = new JObject();
                privacyAlertObj["PrivacyAlert"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", privacyAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPrivacyAlert = responseMsg["set"];
                    if (setPrivacyAlert != null)
                    {
                        JToken setPAErrorCode = setPrivacyAlert["PrivacyAlert"];
                        if (setPAErrorCode != null)
                        {
                            // The reply code sits in "set.PrivacyAlert", the same place as for
                            // every other PrivacyAlert setter.
                            errorCode = ConvertAwareErrorCode(setPAErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPrivacyAlertStopTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PrivacyAlert Stop time
        /// </summary>
        /// <param name="bPAStopTime">The value of PrivacActAlert stop time could be 0~3.Value Description:
        /// The display alert for another 0:2 seconds, 1:4 seconds, 2: Until I Move away, 3:  None (stop immediately)</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPrivacyAlertStopTime(ref int bPAStopTime)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PrivacyAlert,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Asks for "DisplayTimeAfter", the key that SetPrivacyAlertStopTime writes.
                reqValues["DisplayTimeAfter"] = null;

                JObject privacyAlertObj = new JObject();
                privacyAlertObj["PrivacyAlert"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", privacyAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPA = responseMsg["get"];
                    if (getPA != null)
                    {
                        JToken getPAStopTime = getPA["PrivacyAlert"];
                        if (getPAStopTime != null)
                        {
                            if (getPAStopTime["DisplayTimeAfter"] != null)
                            {
                                // Parses the reply as an int. If parsing fails, bPAStopTime
                                // becomes 0, which the documentation lists as a real stop-time
                                // choice.
                                int.TryParse(getPAStopTime["DisplayTimeAfter"].ToString(),
                                    out bPAStopTime);
                            }
                            // The error code is read from the same "PrivacyAlert" object, whether
                            // or not DisplayTimeAfter was present.
                            errorCode = ConvertAwareErrorCode(getPAStopTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPrivacyAlertStopTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set VirtuaPresenter feature Active State, default is OFF
        /// </summary>
        /// <param name="bVPActiveState">VirtuaPresenter Active State,such as true/false,default is false</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetVirtuaPresenterActiveState(bool bVPActiveState)
        {
            // No validation applies, so this marker survives only when an exception is thrown
            // before the RPC call.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                // All four presenter methods send the VirtualPresenter feature id and the
                // "VirtualPresenter" section key.
                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_VirtualPresenter,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                reqValues["Active"] = bVPActiveState;

                JObject virtualPresenterObj = new JObject();
                // The request reads {"VirtualPresenter": {"Active": true|false}} before GetCommand
                // wraps it with "set".
                virtualPresenterObj["VirtualPresenter"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", virtualPresenterObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setVirtualPresenter = responseMsg["set"];
                    if (setVirtualPresenter != null)
                    {
                        JToken setVPErrorCode = setVirtualPresenter["VirtualPresenter"];
                        if (setVPErrorCode != null)
                        {
                            // The status comes from "set.VirtualPresenter.ErrorCode". A missing
                            // code converts to 0.
                            errorCode = ConvertAwareErrorCode(setVPErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetVirtuaPresenterActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get VirtuaPresenter feature Active State
        /// </summary>
        /// <param name="bVPActiveState">VirtuaPresenter Active State,such as true/false</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetVirtuaPresenterActiveState(ref bool bVPActiveState)
        {
            // bVPActiveState is written only on the success path, and only when the reply holds an
            // Active field.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_VirtualPresenter,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // A null Active value requests the presenter state, in the same shape as the
                // setter.
                reqValues["Active"] = null;

                JObject virtualPresenterObj = new JObject();
                virtualPresenterObj["VirtualPresenter"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", virtualPresenterObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getVP = responseMsg["get"];
                    if (getVP != null)
                    {
                        JToken getVPErrorCode = getVP["VirtualPresenter"];
                        if (getVPErrorCode != null)
                        {
                            if (getVPErrorCode["Active"] != null)
                            {
                                // The same parse rule as the other active-state getters: text
                                // other than "True" or "False", in any case, forces the output to
                                // false.
                                bool.TryParse(getVPErrorCode["Active"].ToString(), out bVPActiveState);
                            }
                            // The ErrorCode is taken from the same "VirtualPresenter" object.
                            errorCode = ConvertAwareErrorCode(getVPErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetVirtuaPresenterActiveState is failed!Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set VirtuaPresenter feature Background type,default value is 0
        /// </summary>
        /// <param name="bVPBGType">VirtuaPresenter Background type,The value of bVPBGType is 0 or 1 or 2.Value Description:
        ///  0:Current face to 1 with plain green background; 1:Current face to 1 with plain white background;2:No virtual; original colors</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetVirtuaPresenterBGType(int bVPBGType)
        {
            // An out-of-range background type returns this -1 before any RPC request.
            long errorCode = -1;
            try
            {
                // The bounds are the BackgroundType enum members from
                // BackgroundType_GreenBackground to BackgroundType_Original, inclusive. Going by
                // the documented values 0 to 2, a value of 2 is sent and 3 is rejected.
                if (bVPBGType < (int)BackgroundType.BackgroundType_GreenBackground ||
                    bVPBGType > (int)BackgroundType.BackgroundType_Original)
                {
                    LogUtil.Logger.Debug(string.Format("bVPBGType error.The value of bVPBGType is 0 or 1 or 2.Current bVPBGType:{0}",
                        bVPBGType
                        ));
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_VirtualPresenter,
                    SenderId = _senderId
                };
                // The wire key is "Background", not a name containing BGType, and it is sent as a
                // JSON number.
                JObject reqValues = new JObject
                {
                    ["Background"] = bVPBGType
                };

                JObject virtualPresenterObj = new JObject();
                virtualPresenterObj["VirtualPresenter"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", virtualPresenterObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setVirtualPresenter = responseMsg["set"];
                    if (setVirtualPresenter != null)
                    {
                        JToken setVPErrorCode = setVirtualPresenter["VirtualPresenter"];
                        if (setVPErrorCode != null)
                        {
                            // A non-zero code is offset, for example 2 becomes 200002. A reply
                            // without "set" falls back to the top-level ErrorCode below.
                            errorCode = ConvertAwareErrorCode(setVPErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetVirtuaPresenterBGType is failed!Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get VirtuaPresenter feature Background type
        /// </summary>
        /// <param name="bVPBGType">VirtuaPresenter Background type,default value is 0.Value Description:
        ///  0:Current face to 1 with plain green background; 1:Current face to 1 with plain white background;2:No virtual; original colors</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetVirtuaPresenterBGType(ref int bVPBGType)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_VirtualPresenter,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Requests "Background", the key that SetVirtuaPresenterBGType writes.
                reqValues["Background"] = null;

                JObject virtualPresenterObj = new JObject();
                virtualPresenterObj["VirtualPresenter"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", virtualPresenterObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getVP = responseMsg["get"];
                    if (getVP != null)
                    {
                        JToken getVPBGType = getVP["VirtualPresenter"];
                        if (getVPBGType != null)
                        {
                            if (getVPBGType["Background"] != null)
                            {
                                // Non-integer text sets bVPBGType to 0, which is a valid
                                // background type, and an absent key leaves it unchanged.
                                int.TryParse(getVPBGType["Background"].ToString(), out bVPBGType);
                            }
                            errorCode = ConvertAwareErrorCode(getVPBGType["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetVirtuaPresenterBGType is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PostureReminder feature Active state,default value is OFF
        /// </summary>
        /// <param name="bPRActiveState">PostureReminder Active State,such as true/false</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPostureReminderActiveState(bool bPRActiveState)
        {
            // The same -1 marker. No validation applies, so it is replaced by the RPC status on
            // the normal path.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                // Every PostureReminder method sends the PostureWarning feature id and
                // "PostureWarning" section, so these calls and the PostureWarning snooze calls act
                // on one server-side feature.
                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                reqValues["Active"] = bPRActiveState;

                JObject postureWarningObj = new JObject();
                // The request reads {"PostureWarning": {"Active": true|false}}.
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPostureWarning = responseMsg["set"];
                    if (setPostureWarning != null)
                    {
                        JToken setPWErrorCode = setPostureWarning["PostureWarning"];
                        if (setPWErrorCode != null)
                        {
                            // The status comes from "set.PostureWarning.ErrorCode", shifted by
                            // Aware_BaseErrorCode when it is non-zero.
                            errorCode = ConvertAwareErrorCode(setPWErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPostureReminderActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PostureReminder feature Active state
        /// </summary>
        /// <param name="bPRActiveState">PostureReminder Active State,true or false</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPostureReminderActiveState(ref bool bPRActiveState)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // A null Active value requests the current PostureWarning state.
                reqValues["Active"] = null;

                JObject postureWarningObj = new JObject();
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPW = responseMsg["get"];
                    if (getPW != null)
                    {
                        JToken getPWErrorCode = getPW["PostureWarning"];
                        if (getPWErrorCode != null)
                        {
                            if (getPWErrorCode["Active"] != null)
                            {
                                // A failed parse sets bPRActiveState to false. An absent Active
                                // key leaves it unchanged, while the ErrorCode below is still
                                // read.
                                bool.TryParse(getPWErrorCode["Active"].ToString(), out bPRActiveState);
                            }
                            errorCode = ConvertAwareErrorCode(getPWErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPostureReminderActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PostureReminder feature reminder distance,default value is 50
        /// </summary>
        /// <param name="bPRdistance">PostureReminder reminder distance ,The value of bPRdistance must be between 30 and 90</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPostureReminderDistance(int bPRdistance)
        {
            // Returned as -1 when the distance is out of range or when an exception is thrown.
            long errorCode = -1;
            try
            {
                // PostureWarningConstant.MinDistance and MaxDistance are inclusive. Going by the
                // documented range 30 to 90, both 30 and 90 are sent, while 29 and 91 are logged
                // and rejected without a request.
                if (bPRdistance < (int)PostureWarningConstant.MinDistance ||
                bPRdistance > (int)PostureWarningConstant.MaxDistance)
                {
                    LogUtil.Logger.Debug(string.Format(
                        @"bPRdistance error.The value of bPRdistance must be between 30 and 90.current bPRdistance:{0}",
                        bPRdistance
                        ));
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };
                // Sent as a JSON number under "Distance". No unit conversion happens here, so the
                // value goes out exactly as the caller passed it.
                JObject reqValues = new JObject
                {
                    ["Distance"] = bPRdistance
                };

                JObject postureWarningObj = new JObject();
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPostureWarning = responseMsg["set"];
                    if (setPostureWarning != null)
                    {
                        JToken setPRErrorCode = setPostureWarning["PostureWarning"];
                        if (setPRErrorCode != null)
                        {
                            // For example, a server ErrorCode of 1 returns 200001, and a missing
                            // ErrorCode returns 0.
                            errorCode = ConvertAwareErrorCode(setPRErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPostureReminderDistance is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PostureReminder feature reminder distance
        /// </summary>
        /// <param name="bPRdistance">bPRdistance:PostureReminder reminder distance</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPostureReminderDistance(ref int bPRdistance)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Requests only "Distance", the configured reminder distance, not the live
                // "CurrentDistance".
                reqValues["Distance"] = null;

                JObject postureWarningObj = new JObject();
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPW = responseMsg["get"];
                    if (getPW != null)
                    {
                        JToken getPRdistance = getPW["PostureWarning"];
                        if (getPRdistance != null)
                        {
                            if (getPRdistance["Distance"] != null)
                            {
                                // The returned distance is not checked against the 30 to 90 bounds
                                // used by the setter. Non-integer text writes 0.
                                int.TryParse(getPRdistance["Distance"].ToString(), out bPRdistance);
                            }
                            errorCode = ConvertAwareErrorCode(getPRdistance["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPostureReminderDistance is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PostureReminder feature remind sensitivity
        /// </summary>
        /// <param name="bPRSensitivity">PostureReminder remind sensitivity.Default is 90.Value Description:
        ///  0-100,Higher number = more sensitive</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPostureReminderSensitivity(int bPRSensitivity)
        {
            // -1 for an out-of-range sensitivity or an exception.
            long errorCode = -1;
            try
            {
                // The bounds are PostureWarningConstant.MinReminderSensitivity and
                // MaxReminderSensitivity, inclusive. Going by the documented range 0 to 100, both
                // 0 and 100 are sent and 101 is rejected.
                if (bPRSensitivity < (int)PostureWarningConstant.MinReminderSensitivity ||
                  bPRSensitivity > (int)PostureWarningConstant.MaxReminderSensitivity)
                {
                    LogUtil.Logger.Debug(string.Format(
                        @"bPRSensitivity Error.The value of bPRSensitivity must be between 0 and 100.Current bPRSensitivity:{0}",
                        bPRSensitivity
                        ));
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };
                // The wire key is "ReminderSensitivity" inside "PostureWarning".
                JObject reqValues = new JObject
                {
                    ["ReminderSensitivity"] = bPRSensitivity
                };

                JObject postureWarningObj = new JObject();
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPostureWarning = responseMsg["set"];
                    if (setPostureWarning != null)
                    {
                        JToken setPRSensitivity = setPostureWarning["PostureWarning"];
                        if (setPRSensitivity != null)
                        {
                            // The status is read from "set.PostureWarning", the same object every
                            // PostureReminder setter uses.
                            errorCode = ConvertAwareErrorCode(setPRSensitivity["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPostureReminderSensitivity is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PostureReminder feature remind sensitivity
        /// </summary>
        /// <param name="bPRSensitivity">PostureReminder remind sensitivity.Default is 90.Value Description:
        ///  0-100,Higher number = more sensitive</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPostureReminderSensitivity(ref int bPRSensitivity)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Requests only "ReminderSensitivity".
                reqValues["ReminderSensitivity"] = null;

                JObject postureWarningObj = new JObject();
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPW = responseMsg["get"];
                    if (getPW != null)
                    {
                        JToken getSensitivity = getPW["PostureWarning"];
                        if (getSensitivity != null)
                        {
                            if (getSensitivity["ReminderSensitivity"] != null)
                            {
                                // Non-integer text writes 0, the lowest sensitivity, into
                                // bPRSensitivity, and the value is not range-checked.
                                int.TryParse(getSensitivity["ReminderSensitivity"].ToString(), out bPRSensitivity);
                            }
                            errorCode = ConvertAwareErrorCode(getSensitivity["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPostureReminderSensitivity is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set PostureReminder feature snooze time
        /// </summary>
        /// <param name="bPRSnoozeTime">PostureReminder Snooze time.The value of bPRSnoozeTime must be between 0 and 3
        /// 0:1 hour,1:4 hours,2:8 hours,3:Until a reboot</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPostureReminderSnoozeTime(int bPRSnoozeTime)
        {
            // Stays -1 for a snooze value outside the enum bounds checked below.
            long errorCode = -1;
            try
            {
                // The same inclusive SnoozeTime enum range as the PrivacyGuard, PrivacyAlert and
                // EyeWellness snooze setters.
                if (bPRSnoozeTime < (int)SnoozeTime.SnoozeTime_1Hour ||
              bPRSnoozeTime > (int)SnoozeTime.SnoozeTime_UntilReboot)
                {
                    LogUtil.Logger.Debug(string.Format(
                        @"bPRSnoozeTime error.The value of bPRSnoozeTime must be between 0 and 3. Current bPRSnoozeTime:{0}",
                        bPRSnoozeTime
                        ));
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };

                // Sent under "SnoozeTime" in "PostureWarning". The snooze duration is stored per
                // feature, so it does not change the other features' snooze time.
                JObject reqValues = new JObject
                {
                    ["SnoozeTime"] = bPRSnoozeTime
                };

                JObject postureWarningObj = new JObject();
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setPostureWarning = responseMsg["set"];
                    if (setPostureWarning != null)
                    {
                        JToken setPRSnoozeTime = setPostureWarning["PostureWarning"];
                        if (setPRSnoozeTime != null)
                        {
                            // A non-zero ErrorCode from "set.PostureWarning" is offset by 200000.
                            errorCode = ConvertAwareErrorCode(setPRSnoozeTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetPostureReminderSnoozeTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PostureReminder feature snooze time
        /// </summary>
        /// <param name="bPRSnoozeTime">PostureReminder Snooze time.
        /// 0:1 hour,1:4 hours,2:8 hours,3:Until a reboot</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPostureReminderSnoozeTime(ref int bPRSnoozeTime)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Requests the stored PostureWarning snooze duration, not whether the feature is
                // currently snoozed; that state comes from GetPostureWarningSnoozeState.
                reqValues["SnoozeTime"] = null;

                JObject postureWarningObj = new JObject();
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPW = responseMsg["get"];
                    if (getPW != null)
                    {
                        JToken getPRSnoozeTime = getPW["PostureWarning"];
                        if (getPRSnoozeTime != null)
                        {
                            if (getPRSnoozeTime["SnoozeTime"] != null)
                            {
                                // Non-integer text writes 0 into bPRSnoozeTime. An absent key
                                // leaves it as it was.
                                int.TryParse(getPRSnoozeTime["SnoozeTime"].ToString(), out bPRSnoozeTime);
                            }
                            errorCode = ConvertAwareErrorCode(getPRSnoozeTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPostureReminderSnoozeTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get PostureReminder feature current distance between user and PC 
        /// </summary>
        /// <param name="bPRCurrentDistance">User's current distance, set whenever Aware database is updated.</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPostureRemindeCurrentDistance(ref int bPRCurrentDistance)
        {
            // Only a getter exists for CurrentDistance in this class. There is no matching setter.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_PostureWarning,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // "CurrentDistance" is requested from the same "PostureWarning" section as the
                // configured distance, but under its own key.
                reqValues["CurrentDistance"] = null;

                JObject postureWarningObj = new JObject();
                postureWarningObj["PostureWarning"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", postureWarningObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getPW = responseMsg["get"];
                    if (getPW != null)
                    {
                        JToken getPRCurrentDistance = getPW["PostureWarning"];
                        if (getPRCurrentDistance != null)
                        {
                            if (getPRCurrentDistance["CurrentDistance"] != null)
                            {
                                // Copies the integer as reported. Non-integer text writes 0, and
                                // no bounds are applied.
                                int.TryParse(getPRCurrentDistance["CurrentDistance"].ToString(),
                                    out bPRCurrentDistance);
                            }
                            // The ErrorCode comes from the same "PostureWarning" object, whether
                            // or not CurrentDistance was present.
                            errorCode = ConvertAwareErrorCode(getPRCurrentDistance["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetPostureRemindeCurrentDistance is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set EyeWellness Active State,The active default state is off
        /// </summary>
        /// <param name="bEWActiveState">EyeWellness Active State, true or false, </param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetEyeWellnessActiveState(bool bEWActiveState)
        {
            // -1 only if an exception is thrown before the RPC status is assigned.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                // The EyeWellness active-state and snooze-time calls share this id and the
                // "EyeWellness" section key.
                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_EyeWellness,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                reqValues["Active"] = bEWActiveState;

                JObject eyeWellnessAlertObj = new JObject();
                // The request reads {"EyeWellness": {"Active": true|false}}.
                eyeWellnessAlertObj["EyeWellness"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", eyeWellnessAlertObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setEyeWellness = responseMsg["set"];
                    if (setEyeWellness != null)
                    {
                        JToken setEWErrorCode = setEyeWellness["EyeWellness"];
                        if (setEWErrorCode != null)
                        {
                            // The status comes from "set.EyeWellness.ErrorCode". A missing code
                            // converts to 0.
                            errorCode = ConvertAwareErrorCode(setEWErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetEyeWellnessActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get EyeWellness Active State
        /// </summary>
        /// <param name="bEWActiveState">EyeWellness Active State, true or false </param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetEyeWellnessActiveState(ref bool bEWActiveState)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_EyeWellness,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // A null Active value requests the current EyeWellness state.
                reqValues["Active"] = null;

                JObject eyeWellnessObj = new JObject();
                eyeWellnessObj["EyeWellness"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", eyeWellnessObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getEW = responseMsg["get"];
                    if (getEW != null)
                    {
                        JToken getEWErrorCode = getEW["EyeWellness"];
                        if (getEWErrorCode != null)
                        {
                            if (getEWErrorCode["Active"] != null)
                            {
                                // A failed parse sets bEWActiveState to false. The error code
                                // below is still read and may report success.
                                bool.TryParse(getEWErrorCode["Active"].ToString(), out bEWActiveState);
                            }
                            errorCode = ConvertAwareErrorCode(getEWErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetEyeWellnessActiveState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set EyeWellness snooze time
        /// </summary>
        /// <param name="bEWSnoozeTime">EyeWellness snooze time.
        /// 0:1 hour,1:4 hours,2:8 hours,3:Until a reboot</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetEyeWellnessSnoozeTime(int bEWSnoozeTime)
        {
            // Returned when the snooze value is out of range or an exception is thrown.
            long errorCode = -1;
            try
            {
                // The inclusive SnoozeTime enum bounds. A rejected value returns -1 before any
                // buffer or command is built.
                if (bEWSnoozeTime < (int)SnoozeTime.SnoozeTime_1Hour ||
            bEWSnoozeTime > (int)SnoozeTime.SnoozeTime_UntilReboot)
                {
                    LogUtil.Logger.Debug(string.Format(
                        @"bEWSnoozeTime error.The value of bEWSnoozeTime must be between 0 and 3.Current bEWSnoozeTime:{0}",
                        bEWSnoozeTime
                        ));
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_EyeWellness,
                    SenderId = _senderId
                };

                // Sent as a JSON number under "SnoozeTime" in the "EyeWellness" section.
                JObject reqValues = new JObject
                {
                    ["SnoozeTime"] = bEWSnoozeTime
                };

                JObject eyeWellnessObj = new JObject();
                eyeWellnessObj["EyeWellness"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", eyeWellnessObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setEyeWellness = responseMsg["set"];
                    if (setEyeWellness != null)
                    {
                        JToken setEWSnoozeTime = setEyeWellness["EyeWellness"];
                        if (setEWSnoozeTime != null)
                        {
                            // A non-zero ErrorCode from "set.EyeWellness" is offset, for example 9
                            // becomes 200009.
                            errorCode = ConvertAwareErrorCode(setEWSnoozeTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetEyeWellnessSnoozeTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get EyeWellness snooze time
        /// </summary>
        /// <param name="bEWSnoozeTime">EyeWellness snooze time.
        /// 0:1 hour,1:4 hours,2:8 hours,3:Until a reboot</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetEyeWellnessSnoozeTime(ref int bEWSnoozeTime)
        {
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    FeatureId = Aware_EyeWellness,
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Requests the stored EyeWellness snooze duration only.
                reqValues["SnoozeTime"] = null;

                JObject eyeWellnessObj = new JObject();
                eyeWellnessObj["EyeWellness"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", eyeWellnessObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getEW = responseMsg["get"];
                    if (getEW != null)
                    {
                        JToken getEWSnoozeTime = getEW["EyeWellness"];
                        if (getEWSnoozeTime != null)
                        {
                            if (getEWSnoozeTime["SnoozeTime"] != null)
                            {
                                // Non-integer text writes 0 into bEWSnoozeTime. An absent key
                                // leaves the caller's value.
                                int.TryParse(getEWSnoozeTime["SnoozeTime"].ToString(), out bEWSnoozeTime);
                            }
                            errorCode = ConvertAwareErrorCode(getEWSnoozeTime["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetEyeWellnessSnoozeTime is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get snooze state of specified feature and a time in minutes until snooze is over
        /// </summary>
        /// <param name="strFeature"> specified feature:PrivacyGuard/PrivacyAlert/PostureWarning/EyeWellness</param>
        /// <param name="featureState">true if such feature is snoozed, false of off</param>
        /// <param name="timeRemaining">a time in minutes until snooze is over</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetSnoozeStateByFeature(string strFeature, ref bool featureState, ref int timeRemaining)
        {
            // Both ref outputs are written only on the success path, and only for the keys the
            // reply contains.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                // No FeatureId is set. The feature is named instead by a key inside the "Snooze"
                // section, which is why the four snooze-state wrappers pass literal names.
                RpcCommand rpcCommand = new RpcCommand
                {
                    SenderId = _senderId
                };

                JObject snoozeObj = new JObject();
                // strFeature becomes a property name as given and is not checked against the four
                // documented names. A misspelled name asks the server for a key it may not answer,
                // and featureState then stays unchanged.
                snoozeObj[strFeature] = null;
                // TimeRemaining is requested in the same round trip, so the state and the
                // remaining minutes come from one server reply.
                snoozeObj["TimeRemaining"] = null;

                JObject awareStateObj = new JObject();
                awareStateObj["Snooze"] = snoozeObj;

                string strCommand = rpcCommand.GetCommand("get", awareStateObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getSnoozes = responseMsg["get"];
                    if (getSnoozes != null)
                    {
                        JToken getSnoozsCode = getSnoozes["Snooze"];
                        if (getSnoozsCode != null)
                        {
                            if (getSnoozsCode[strFeature] != null)
                            {
                                // The feature's value is parsed as a bool. Text other than "True"
                                // or "False", in any case, forces featureState to false even when
                                // the feature is snoozed.
                                bool.TryParse(getSnoozsCode[strFeature].ToString(), out featureState);
                            }
                            if (getSnoozsCode["TimeRemaining"] != null)
                            {
                                // The remaining minutes are parsed separately, so a missing
                                // TimeRemaining leaves timeRemaining unchanged while featureState
                                // may already have been updated.
                                int.TryParse(getSnoozsCode["TimeRemaining"].ToString(),
                                    out timeRemaining);
                            }
                            // The ErrorCode is read from the "Snooze" object. A missing code reads
                            // as 0, which is success.
                            errorCode = ConvertAwareErrorCode(getSnoozsCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                // The logged timeRemaining is the current ref value, which may be the caller's
                // input or a value already parsed before the exception.
                LogUtil.Logger.Debug(string.Format("GetSnoozeStateByFeature is failed!,strFeature:{0},timeRemaining:{1}. Error:{2}",
                    strFeature,
                    timeRemaining,
                    e.Message));
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get snooze state of PrivacyGuard and a time in minutes until snooze is over
        /// </summary>
        /// <param name="featureState">true if such feature is snoozed, false of off</param>
        /// <param name="timeRemaining">a time in minutes until snooze is over</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPrivacyGuardSnoozeState(ref bool featureState, ref int timeRemaining)
        {
            // The literal "PrivacyGuard" must match the key the server uses in its "Snooze"
            // section. The wrapper adds no logic of its own.
            return GetSnoozeStateByFeature("PrivacyGuard", ref featureState, ref timeRemaining);
        }

        /// <summary>
        ///  Get snooze state of PrivacyAlert and a time in minutes until snooze is over
        /// </summary>
        /// <param name="featureState">true if such feature is snoozed, false of off</param>
        /// <param name="timeRemaining">a time in minutes until snooze is over</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPrivacyAlertSnoozeState(ref bool featureState, ref int timeRemaining)
        {
            // Delegates with the literal "PrivacyAlert". The returned codes and ref outputs follow
            // GetSnoozeStateByFeature exactly.
            return GetSnoozeStateByFeature("PrivacyAlert", ref featureState, ref timeRemaining);
        }

        /// <summary>
        /// Get snooze state of PostureWarning and a time in minutes until snooze is over
        /// </summary>
        /// <param name="featureState">true if such feature is snoozed, false of off</param>
        /// <param name="timeRemaining">a time in minutes until snooze is over</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetPostureWarningSnoozeState(ref bool featureState, ref int timeRemaining)
        {
            // Delegates with "PostureWarning", the same section name that the PostureReminder
            // setting methods use.
            return GetSnoozeStateByFeature("PostureWarning",
                ref featureState, ref timeRemaining);
        }

        /// <summary>
        /// Get snooze state of EyeWellness and a time in minutes until snooze is over
        /// </summary>
        /// <param name="featureState">true if such feature is snoozed, false of off</param>
        /// <param name="timeRemaining">a time in minutes until snooze is over</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetEyeWellnessSnoozeState(ref bool featureState, ref int timeRemaining)
        {
            // Delegates with "EyeWellness". The ref outputs keep the caller's values on any
            // failure path.
            return GetSnoozeStateByFeature("EyeWellness",
                ref featureState, ref timeRemaining);
        }

        /// <summary>
        /// Set snooze state of PrivacyGuard
        /// </summary>
        /// <param name="bState">true to set the snooze state ,false to set the snooze state off.</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPrivacyGuardSnoozeState(bool bState)
        {
            // Delegates with the literal "PrivacyGuard" to the general toggle, which writes into
            // the "Snooze" section and not into the "PrivacyGuard" section.
            return ToggleSnoozeStateByFeature("PrivacyGuard", bState);
        }

        /// <summary>
        /// Set snooze state PrivacyAlert
        /// </summary>
        /// <param name="bState">true to set the snooze state ,false to set the snooze state off.</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPrivacyAlertSnoozeState(bool bState)
        {
            // Delegates with "PrivacyAlert". The same literal is used by
            // GetPrivacyAlertSnoozeState, so a set and a later get address the same key.
            return ToggleSnoozeStateByFeature("PrivacyAlert", bState);
        }

        /// <summary>
        /// Set snooze state PostureWarning
        /// </summary>
        /// <param name="bState">true to set the snooze state ,false to set the snooze state off.</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetPostureWarningSnoozeState(bool bState)
        {
            // Delegates with "PostureWarning".
            return ToggleSnoozeStateByFeature("PostureWarning", bState);
        }

        /// <summary>
        /// Set snooze state EyeWellness
        /// </summary>
        /// <param name="bState">true to set the snooze state ,false to set the snooze state off.</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetEyeWellnessSnoozeState(bool bState)
        {
            // Delegates with "EyeWellness".
            return ToggleSnoozeStateByFeature("EyeWellness", bState);
        }

        /// <summary>
        /// Toggle snooze state of specified feature on/off
        /// </summary>
        /// <param name="strFeature">Specified feature:PrivacyGuard/PrivacyAlert/PostureWarning/EyeWellness</param>
        /// <param name="bState">true to set the snooze state ,false to set the snooze state off.</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long ToggleSnoozeStateByFeature(string strFeature, bool bState)
        {
            // This method is public, so a caller can pass any feature name directly, not only the
            // four used by the wrappers.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    SenderId = _senderId
                };

                JObject snoozeObj = new JObject();
                // The state is sent as {"Snooze": {"<strFeature>": true|false}}. No duration is
                // sent here; the duration is the one set separately through each feature's
                // SnoozeTime setter.
                snoozeObj[strFeature] = bState;

                JObject awareStateObj = new JObject();
                awareStateObj["Snooze"] = snoozeObj;

                string strCommand = rpcCommand.GetCommand("set", awareStateObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getSnooze = responseMsg["set"];
                    if (getSnooze != null)
                    {
                        // The reply is read under "set.Snooze". When "set" exists without
                        // "Snooze", the SDK success status is returned unchanged.
                        JToken snoozeCode = getSnooze["Snooze"];
                        if (snoozeCode != null)
                        {
                            // A non-zero code is offset by Aware_BaseErrorCode, and a missing
                            // ErrorCode means success.
                            errorCode = ConvertAwareErrorCode(snoozeCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the feature name and requested state with the message, then returns -1.
                LogUtil.Logger.Debug(string.Format("ToggleSnoozeStateByFeature is failed!,strFeature:{0},bState:{1}. Error:{2}",
                    strFeature,
                    bState,
                    e.Message));
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Get state of aware service,looking away means that user are stil present but not look at the screen
        /// 
        /// </summary>
        /// <param name="awareState">looking away/user leaves/ user returns.0: LBL_AWARE_UNKNOWN,1: LBL_AWARE_LEFT, 2:LBL_AWARE_RETURNED,3 :LBL_AWARE_LOOKAWAY</param>
        /// <param name="additionalData"> if user looks the screen, return the additionalData value is 1, otherwise it is 0</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long GetAwareState(ref int awareState, ref int additionalData)
        {
            // awareState and additionalData are written only on the success path.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    SenderId = _senderId
                };

                // Requests only "AwareState" from the general section. AdditionalData is not named
                // in the request, but it is read from the reply if the server includes it.
                JObject reqValues = new JObject
                {
                    ["AwareState"] = null
                };

                JObject awareObj = new JObject();
                awareObj["AWARE_GENERAL_STATE"] = reqValues;

                string strCommand = rpcCommand.GetCommand("get", awareObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken getAware = responseMsg["get"];
                    if (getAware != null)
                    {
                        JToken getAwareCode = getAware["AWARE_GENERAL_STATE"];
                        if (getAwareCode != null)
                        {
                            if (getAwareCode["AwareState"] != null)
                            {
                                // The state is parsed as an int. Non-integer text writes 0, which
                                // the documentation lists as the unknown state.
                                int.TryParse(getAwareCode["AwareState"].ToString(), out awareState);
                                // AdditionalData is copied only when the parsed state equals
                                // LBL_AWARE_LOOKAWAY. For any other state, including a failed
                                // parse, additionalData keeps the caller's value, so callers
                                // should reset it before each call.
                                if (awareState == (int)AwareStateType.LBL_AWARE_LOOKAWAY &&
                                    getAwareCode["AdditionalData"] != null)
                                {
                                    // The same int parse rule applies, and a non-integer value
                                    // writes 0.
                                    int.TryParse(getAwareCode["AdditionalData"].ToString(), out additionalData);
                                }
                            }
                            // The ErrorCode is read from "AWARE_GENERAL_STATE", whether or not
                            // AwareState was present.
                            errorCode = ConvertAwareErrorCode(getAwareCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("GetAwareState is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set BatteryProfilePath, it is for AC-Battery mode switch. The default BatteryProfilePath is "C:\\ProgramData\\Evritra\\ImController\\Plugins\\Aware\\LvfBatteryProfile\\LvfBatteryProfile.json"
        /// This function is called while Evritra Vantage aware battery feature toggle state changes.
        /// </summary>
        /// <param name="jsonPath">Battery Json file full path,example format is "c:\\jsonPath\\lvfBatterysetting.json" </param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetBatteryProfilePath(string jsonPath)
        {
            // -1 for a null or empty path, and for any exception.
            long errorCode = -1;
            try
            {
                // Only null or empty strings are rejected. A path that does not exist, or that is
                // not JSON, is still sent to the server.
                if (string.IsNullOrEmpty(jsonPath))
                {
                    LogUtil.Logger.Debug(" SetBatteryProfile error. jsonPath is null");
                    return errorCode;
                }
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // Unlike the other setters, this body is not wrapped in a section object.
                // GetCommand receives {"LvfBatteryProfilePath": path} directly.
                reqValues["LvfBatteryProfilePath"] = jsonPath;

                string strCommand = rpcCommand.GetCommand("set", reqValues);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setBP = responseMsg["set"];
                    if (setBP != null)
                    {
                        // The reply is read under "set.LvfBatteryProfilePath", using the same key
                        // that was sent, and not under a feature section.
                        JToken setBPErrorCode = setBP["LvfBatteryProfilePath"];
                        if (setBPErrorCode != null)
                        {
                            // A missing ErrorCode reads as success. A non-zero one is offset, for
                            // example 6 becomes 200006.
                            errorCode = ConvertAwareErrorCode(setBPErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetBatteryProfile is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// SetStartToUse
        /// </summary>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetStartToUse()
        {
            // Takes no arguments, so the only outcomes are the RPC status, the converted server
            // code or -1.
            long errorCode = -1;
            try
            {
                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    SenderId = _senderId
                };

                // Always sends the LvfStartToUse_Enable enum value as an int. There is no
                // parameter for sending any other value.
                JObject reqValues = new JObject
                {
                    ["StartToUse"] = (int)LvfStartToUse.LvfStartToUse_Enable
                };

                JObject awareObj = new JObject();
                // Shares the "AWARE_GENERAL_STATE" section with the path setters and
                // GetAwareState. Unlike the path setters, it reads its reply under that section.
                awareObj["AWARE_GENERAL_STATE"] = reqValues;

                string strCommand = rpcCommand.GetCommand("set", awareObj);

                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setAware = responseMsg["set"];
                    if (setAware != null)
                    {
                        JToken setAwareStart = setAware["AWARE_GENERAL_STATE"];
                        if (setAwareStart != null)
                        {
                            // The status comes from "set.AWARE_GENERAL_STATE.ErrorCode", with the
                            // usual offset for non-zero values.
                            errorCode = ConvertAwareErrorCode(setAwareStart["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetStartToUse is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }

        /// <summary>
        /// Set LvfBatterysetting at battery mode
        /// </summary>
        /// <param name="strSettings">battery setting json format string</param>
        /// <returns>Evritra view error code.It is success if it is 0.</returns>
        public long SetLvfBatterySetting(string strSettings)
        {
            // -1 covers an empty argument, invalid JSON in strSettings, and any later exception.
            long errorCode = -1;
            try
            {
                // Rejects null or empty input before any parsing or RPC work.
                if (string.IsNullOrEmpty(strSettings))
                {
                    LogUtil.Logger.Debug(" SetLvfBatterySetting is null");
                    return errorCode;
                }
                // This empty object is always replaced by the parse below, or the method returns
                // before it is used.
                JObject batterySettings = new JObject();
                try
                {
                    // The text must be a JSON object. An array such as "[1]" or a bare value makes
                    // JObject.Parse throw, and the inner catch then returns -1.
                    batterySettings = JObject.Parse(strSettings);
                }
                catch
                {
                    // The rejected string is logged in full, then -1 is returned without an RPC
                    // request.
                    LogUtil.Logger.Debug(" strSettings formatting error. strSettings:" + strSettings);
                    return errorCode;
                }

                // get RPC server return values
                StringBuilder bufferGetValue = new StringBuilder(MaxBufferSize);

                RpcCommand rpcCommand = new RpcCommand
                {
                    SenderId = _senderId
                };

                JObject reqValues = new JObject();
                // The parsed object is embedded as nested JSON, not as a string, so the server
                // receives {"LvfBatterySetting": {...}} with the caller's structure unchanged.
                reqValues["LvfBatterySetting"] = batterySettings;

                string strCommand = rpcCommand.GetCommand("set", reqValues);
                errorCode = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strCommand, ref bufferGetValue, MaxBufferSize);
                if (errorCode == (int)LvfSdkErrorCode.Status_Success)
                {
                    JObject responseMsg = JObject.Parse(Convert.ToString(bufferGetValue));
                    JToken setBS = responseMsg["set"];
                    if (setBS != null)
                    {
                        JToken setBSErrorCode = setBS["LvfBatterySetting"];
                        if (setBSErrorCode != null)
                        {
                            // The reply is read under "set.LvfBatterySetting". A missing ErrorCode
                            // there reads as success.
                            errorCode = ConvertAwareErrorCode(setBSErrorCode["ErrorCode"]);
                        }
                    }
                    else if (responseMsg["ErrorCode"] != null)
                    {
                        errorCode = ConvertAwareErrorCode(responseMsg["ErrorCode"]);
                    }
                }

            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("SetLvfBatterySetting is failed! Error:" + e.Message);
                errorCode = -1;
            }
            return errorCode;
        }
        #endregion
        #region private function
        /// <summary>
        /// Convert aware error code
        /// </summary>
        /// <param name="errorCode">RPC server return error code</param>
        /// <returns></returns>
        private long ConvertAwareErrorCode(JToken errorCode)
        {
            // Convert.ToInt64 returns 0 for a missing token, so an absent ErrorCode counts as
            // success. A JSON number converts directly, while an object or array token cannot
            // convert and throws, and the caller's catch turns that into -1.
            long convertErrorCode = Convert.ToInt64(errorCode);
            //0 means error code is success
            if (convertErrorCode != 0)
            {
                // Shifts every non-zero server code into the Aware range. For example, 5 becomes
                // 200005, and a negative code such as -5 becomes 199995.
                convertErrorCode = Aware_BaseErrorCode + convertErrorCode;
            }
            // 0 passes through unchanged, so callers can test for success with 0 alone whenever
            // the server's code was used.
            return convertErrorCode;
        }
        #endregion
    }
}
