/*
 * Reads and writes camera video-effect settings (mode, brightness, contrast, saturation) through
 * the shared LvfPropertyAPI singleton, and switches low-light enhancement on or off with JSON
 * commands sent over RPC. Each setter refreshes the singleton's fields with GetDeviceProperty,
 * reads the allowed ranges with GetEffectsScope where a range applies, writes the new value into
 * those fields, and then pushes them with SetDeviceProperty. Getters refresh the same fields and
 * copy them out through ref parameters. Most calls return a long status where 0 is success, and
 * setters return 8 for an out-of-range argument and -1 after a caught exception. State changes
 * raised by the singleton are forwarded as OnVideoEnhancePropertyChanged, and the singleton's
 * notification timer is started and stopped from here.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using ObmeRio.Models;
using ObmeRio.RpcClient;
using Logger = Evritra.VantageService.Utilities.LogUtil.Logger;

namespace ObmeRio
{
    /// <summary>
    /// Holds almost no device state of its own: every value lives on LvfPropertyAPI.Instance(), so
    /// two instances of this class read and change the same settings.
    /// </summary>
    public class VideoEnhancement : IVideoEnhancement
    {
        /// <summary>
        /// Read and written only while _isInitializedLock is held, so concurrent
        /// InitVideoEnhancement calls run the initial queries at most once.
        /// </summary>
        private bool _isInitialized = false;
        private readonly object _isInitializedLock = new object();

        /// <summary>
        /// Copied into the SenderId of every RPC command built by the low-light methods;
        /// SetSenderId replaces it with no check on the value.
        /// </summary>
        private string _senderId = "E046963F.cameraSettings_k1h2ywk1493x8";
        /// <summary>
        /// Put into RpcCommand.FeatureId for both low-light commands, while
        /// FeatureName_EffectSwitcher is the JSON key used in the request body and looked up again
        /// in the response.
        /// </summary>
        public const string FeatureId_EffectSwitcher = "CF03E4B3-CB8F-4049-8B9C-C1CDA2D7E1F5";
        public const string FeatureName_EffectSwitcher = "EffectSwitcher";

        public event VideoEnhancePropertyChanged OnVideoEnhancePropertyChanged;

        /// <summary>
        /// Each construction assigns a new LvfRpcClient to the singleton and adds one more
        /// state-change handler, so every instance created adds its own forwarding of the event.
        /// </summary>
        public VideoEnhancement()
        {
            //Obtain Client and Register the Callback Object
            LvfPropertyAPI.Instance().RPCClient = new LvfRpcClient();

            LvfPropertyAPI.Instance().OnLVFCurrentStateChanged += VideoEnhancerViewModel_OnLVFCurrentStateChanged;

            Logger.Debug("LVF_SDK version: " + LvfSdkModel.SDK_Version);
        }

        /// <summary>
        /// Forwards a working/not-working change as the property "currentState" with a bool value;
        /// any exception thrown by a subscriber is caught and logged here, so it does not reach the
        /// singleton that raised the event.
        /// </summary>
        public void VideoEnhancerViewModel_OnLVFCurrentStateChanged(bool bIsWorking)
        {
            try
            {
                OnVideoEnhancePropertyChanged?.Invoke("currentState", bIsWorking);
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhancerViewModel_OnLVFCurrentStateChanged:" + e.Message);
            }
        }

        /// <summary>
        /// The first call queries device properties, LVF configuration and low-light support once;
        /// later calls do nothing.
        /// </summary>
        public void InitVideoEnhancement()
        {
            lock (_isInitializedLock)
            {
                if (false == _isInitialized)
                {
                    try
                    {
                        // The flag is set before the three queries run, so if one of them throws,
                        // the failure is only logged and later calls still skip initialization;
                        // the status values the queries return are not checked.
                        _isInitialized = true;
                        LvfPropertyAPI.Instance().GetDeviceProperty();
                        LvfPropertyAPI.Instance().GetLvfConfiguration();
                        LvfPropertyAPI.Instance().GetLLESupported();
                        return;
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("VideoEnhance--initVideoEnhancement is failed:" + e.Message);
                        return;
                    }
                }
            }
        }

        public void SetSenderId(string senderId)
        {
            _senderId = senderId;
            Logger.Debug("SetSenderId--senderId:" + senderId);
        }

        /// <summary>
        /// Returns the GetDeviceProperty status unchanged when it is nonzero, and in that case
        /// writes nothing.
        /// </summary>
        public long SetToggle(uint uFlag)
        {
            long retValue = -1;

            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    // Accepts modes 0 through 3: for example uFlag 2 is stored in lvfMode and
                    // sent, while uFlag 4 returns 8 without calling SetDeviceProperty.
                    if (0u <= uFlag && 3u >= uFlag)
                    {
                        LvfPropertyAPI.Instance().lvfMode = uFlag;
                        retValue = LvfPropertyAPI.Instance().SetDeviceProperty();
                    }
                    else
                    {
                        retValue = 8;
                    }
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--SetToggle is failed:" + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// uFlag is left untouched unless the refresh returns 0, so callers should check the status
        /// before using it.
        /// </summary>
        public long GetToggle(ref uint uFlag)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    uFlag = LvfPropertyAPI.Instance().lvfMode;
                }
                return retValue;
            }
            catch (Exception e)
            {
                // Getters return retValue from the catch block, so the result is -1 if the refresh
                // threw and the refresh status if a later step threw, unlike the setters, which
                // always return -1.
                Logger.Debug("VideoEnhance--GetToogle is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Needs two successful reads, device properties and then effect ranges, before the value
        /// is checked; the first nonzero status is returned as is.
        /// </summary>
        public long SetLight(uint uLight)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    retValue = LvfPropertyAPI.Instance().GetEffectsScope();
                    if (0 == retValue)
                    {
                        // Both bounds are compared as long so that a uint argument and signed
                        // bounds compare by value; for example, with a range of -5 to 100, uLight
                        // 3 passes and uLight 150 returns 8.
                        if ((LvfPropertyAPI.Instance().lightScopeMin <= (long)uLight) && ((long)uLight <= LvfPropertyAPI.Instance().lightScopeMax))
                        {
                            LvfPropertyAPI.Instance().brightness = uLight;
                            retValue = LvfPropertyAPI.Instance().SetDeviceProperty();
                        }
                        else
                        {
                            retValue = 8;
                        }
                    }
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--SetLight is failed:" + e.Message);
                return -1;
            }
        }

        public long GetLight(ref uint uLight)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    uLight = LvfPropertyAPI.Instance().brightness;
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--GetLight is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Follows the same refresh, range-read, check and write steps as SetLight, but for
        /// contrast with a signed argument and the intensity bounds.
        /// </summary>
        public long SetIntensity(int iIntensity)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    retValue = LvfPropertyAPI.Instance().GetEffectsScope();
                    if (0 == retValue)
                    {
                        if ((LvfPropertyAPI.Instance().intensityScopeMin <= iIntensity) && (iIntensity <= LvfPropertyAPI.Instance().intensityScopeMax))
                        {
                            LvfPropertyAPI.Instance().contrast = iIntensity;
                            retValue = LvfPropertyAPI.Instance().SetDeviceProperty();
                        }
                        else
                        {
                            retValue = 8;
                        }
                    }
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--SetIntensity is failed:" + e.Message);
                return -1;
            }
        }

        public long GetIntensity(ref int iIntensity)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    iIntensity = LvfPropertyAPI.Instance().contrast;
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--GetIntensity is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Follows the same steps as SetIntensity, checking the color bounds and storing the value
        /// in saturation.
        /// </summary>
        public long SetColor(int iColor)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    retValue = LvfPropertyAPI.Instance().GetEffectsScope();
                    if (0 == retValue)
                    {
                        if ((LvfPropertyAPI.Instance().colorScopeMin <= iColor) && (iColor <= LvfPropertyAPI.Instance().colorScopeMax))
                        {
                            LvfPropertyAPI.Instance().saturation = iColor;
                            retValue = LvfPropertyAPI.Instance().SetDeviceProperty();
                        }
                        else
                        {
                            retValue = 8;
                        }
                    }
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--SetColor is failed:" + e.Message);
                return -1;
            }
        }

        public long GetColor(ref int iColor)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    iColor = LvfPropertyAPI.Instance().saturation;
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--GetColor is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Sets all three effects with a single SetDeviceProperty call, but only if each value is
        /// inside its own range.
        /// </summary>
        public long SetEffects(uint uLight, int iIntensity, int iColor)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    retValue = LvfPropertyAPI.Instance().GetEffectsScope();
                    // Once one check fails, allInRange stays false and the later checks fail too.
                    // For example, with an out-of-range light value, contrast and saturation are
                    // not assigned and the method returns 8.
                    bool allInRange = true;
                    if (0 == retValue)
                    {

                        // Each value that passes is written to the singleton's field straight
                        // away, before the later values are checked.
                        if ((LvfPropertyAPI.Instance().lightScopeMin <= (long)uLight)
                            && ((long)uLight <= LvfPropertyAPI.Instance().lightScopeMax)
                            && allInRange)
                        {
                            LvfPropertyAPI.Instance().brightness = uLight;
                        }
                        else
                        {
                            allInRange = false;
                        }

                        if ((LvfPropertyAPI.Instance().intensityScopeMin <= iIntensity)
                            && (iIntensity <= LvfPropertyAPI.Instance().intensityScopeMax)
                            && allInRange)
                        {
                            LvfPropertyAPI.Instance().contrast = iIntensity;
                        }
                        else
                        {
                            allInRange = false;
                        }

                        if ((LvfPropertyAPI.Instance().colorScopeMin <= iColor)
                            && (iColor <= LvfPropertyAPI.Instance().colorScopeMax)
                            && allInRange)
                        {
                            LvfPropertyAPI.Instance().saturation = iColor;
                        }
                        else
                        {
                            allInRange = false;
                        }

                        // SetDeviceProperty is reached only when all three checks passed;
                        // otherwise nothing is pushed and the result is 8.
                        if (allInRange)
                        {
                            retValue = LvfPropertyAPI.Instance().SetDeviceProperty();
                        }
                        else
                        {
                            retValue = 8;
                        }
                    }
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--SetEffect is failed:" + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Fills all three outputs from one refresh, or none of them if the refresh returns
        /// nonzero.
        /// </summary>
        public long GetEffects(ref uint uLight, ref int iIntensity, ref int iColor)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetDeviceProperty();
                if (0 == retValue)
                {
                    uLight = LvfPropertyAPI.Instance().brightness;
                    iIntensity = LvfPropertyAPI.Instance().contrast;
                    iColor = LvfPropertyAPI.Instance().saturation;
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--GetEffect is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Reads only the effect ranges and not the device properties, so it works without a
        /// successful GetDeviceProperty; the outputs are set only on status 0.
        /// </summary>
        public long GetLightScope(ref int iMin, ref int iMax)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetEffectsScope();
                if (0 == retValue)
                {
                    iMin = LvfPropertyAPI.Instance().lightScopeMin;
                    iMax = LvfPropertyAPI.Instance().lightScopeMax;
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--GetLightScope is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Same as GetLightScope, but returns the intensity bounds used by SetIntensity and
        /// SetEffects.
        /// </summary>
        public long GetIntensityScope(ref int iMin, ref int iMax)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetEffectsScope();
                if (0 == retValue)
                {
                    iMin = LvfPropertyAPI.Instance().intensityScopeMin;
                    iMax = LvfPropertyAPI.Instance().intensityScopeMax;
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--GetIntensityScope is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Same as GetLightScope, but returns the color bounds that SetColor checks against.
        /// </summary>
        public long GetColorScope(ref int iMin, ref int iMax)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetEffectsScope();
                if (0 == retValue)
                {
                    iMin = LvfPropertyAPI.Instance().colorScopeMin;
                    iMax = LvfPropertyAPI.Instance().colorScopeMax;
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--GetColorScope is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Uses the LVF configuration query rather than the device property refresh, and reports
        /// lvfCurrentState only when that query returns 0.
        /// </summary>
        public long GetCurrentState(ref bool bCurrentState)
        {
            long retValue = -1;
            try
            {
                retValue = LvfPropertyAPI.Instance().GetLvfConfiguration();
                if (0 == retValue)
                {
                    bCurrentState = LvfPropertyAPI.Instance().lvfCurrentState;
                }
                return retValue;
            }
            catch (Exception e)
            {
                Logger.Debug("VideoEnhance--GetCurrentState is failed:" + e.Message);
                return retValue;
            }
        }

        /// <summary>
        /// Set low light enhancement mode
        /// </summary>
        /// <param name="bState">true:on;false:off</param>
        public long SetLLEActiveState(bool bState)
        {
            // Stays -1 only if an exception occurs; otherwise it holds the RPC status or an
            // ErrorCode from the response.
            long retValue = -1;

            try
            {
                // The same 1048576 figure is passed as the buffer size to GetStatusFromRpcServer,
                // so the capacity and the stated size must be kept equal.
                var rpcRetInfo = new StringBuilder(1048576);
                var rpcCmd = new RpcCommand();
                rpcCmd.FeatureId = FeatureId_EffectSwitcher;
                rpcCmd.SenderId = _senderId;
                // Builds the body {"EffectSwitcher": {"Active": bState}}, which GetCommand wraps
                // under the verb "set" together with the feature and sender ids.
                var requestFieldJson = new JObject()
                {
                    ["Active"] = bState
                };
                var requestFuncJson = new JObject();
                requestFuncJson[FeatureName_EffectSwitcher] = requestFieldJson;

                var commandJson = rpcCmd.GetCommand("set", requestFuncJson);
                // A nonzero RPC status is returned directly, and the response buffer is parsed
                // only when the call returns 0.
                retValue = LvfPropertyAPI.Instance().GetStatusFromRpcServer(commandJson, ref rpcRetInfo, 1048576);
                if (0 == retValue)
                {
                    // The whole buffer must be one JSON object: text that fails to parse throws,
                    // and the catch then turns the result into -1.
                    var responseFuncJson = JObject.Parse(Convert.ToString(rpcRetInfo));
                    // If the response has no "set" member, retValue stays at the RPC status 0, so
                    // an empty answer counts as success.
                    var responseVerbJson = responseFuncJson["set"];
                    if (responseVerbJson != null)
                    {
                        if (responseVerbJson[FeatureName_EffectSwitcher] != null)
                        {
                            // An ErrorCode inside the feature object replaces the status, and when
                            // that object has no ErrorCode the 0 from the RPC call is kept.
                            var responseFieldJson = responseVerbJson[FeatureName_EffectSwitcher];
                            if (responseFieldJson["ErrorCode"] != null)
                            {
                                retValue = Convert.ToInt64(responseFieldJson["ErrorCode"]);
                            }
                        }
                        else
                        {
                            // When "set" is present but has no feature object, an ErrorCode at the
                            // top level of the response is used instead.
                            if (responseFuncJson["ErrorCode"] != null)
                            {
                                retValue = Convert.ToInt64(responseFuncJson["ErrorCode"]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug("SetLLEActiveState is failed!:" + e.Message);
                retValue = -1;
            }
            return retValue;
        }

        /// <summary>
        /// Get low light enhancement mode state
        /// </summary>
        /// <param name="bState">true:on;false:off</param>
        public long GetLLEActiveState(ref bool bState)
        {
            long retValue = -1;

            try
            {
                var rpcRetInfo = new StringBuilder(1048576);
                var rpcCmd = new RpcCommand();
                rpcCmd.FeatureId = FeatureId_EffectSwitcher;
                rpcCmd.SenderId = _senderId;
                // A null Active value asks the server to fill in the current state; the body is
                // {"EffectSwitcher": {"Active": null}} under the verb "get".
                var requestFieldJson = new JObject()
                {
                    ["Active"] = null
                };
                var requestFuncJson = new JObject();
                requestFuncJson[FeatureName_EffectSwitcher] = requestFieldJson;
                var commandJson = rpcCmd.GetCommand("get", requestFuncJson);
                retValue = LvfPropertyAPI.Instance().GetStatusFromRpcServer(commandJson, ref rpcRetInfo, 1048576);
                if (0 == retValue)
                {   
                    var responseFuncJson = JObject.Parse(Convert.ToString(rpcRetInfo));
                    var responseVerbJson = responseFuncJson["get"];
                    if (responseVerbJson != null)
                    {
                        // The response is looked up along the same path as in SetLLEActiveState,
                        // but under "get", falling back to a top-level ErrorCode when the feature
                        // object is missing.
                        var responseFieldJson = responseVerbJson[FeatureName_EffectSwitcher];
                        if (responseFieldJson != null)
                        {
                            if (responseFieldJson["Active"] != null)
                            {
                                // A JSON true gives the text "True", which bool.TryParse accepts
                                // regardless of case; because bState is an out argument, any text
                                // that does not parse sets it to false.
                                bool.TryParse(responseFieldJson["Active"].ToString(), out bState);
                            }
                            // The ErrorCode is read after Active, so the state can be updated even
                            // when a nonzero error code is returned.
                            if (responseFieldJson["ErrorCode"] != null)
                            {
                                retValue = Convert.ToInt64(responseFieldJson["ErrorCode"]);
                            }
                        }
                        else
                        {
                            if (responseFuncJson["ErrorCode"] != null)
                            {
                                retValue = Convert.ToInt64(responseFuncJson["ErrorCode"]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug("GetLLEActiveState is failed:" + e.Message);
                retValue = -1;
            }
            return retValue;
        }

        /// <summary>
        /// Use this api to start to dectect State Change Notification
        /// </summary>
        public void SubscribeNotification()
        {
            // Starts the timer on the singleton, so the change affects every user of that shared
            // instance, not only this object.
            LvfPropertyAPI.Instance()._TimerDMFTListening.Start();
        }

        /// <summary>
        /// Use this api to Unsubscribe Device State Change Notification
        /// </summary>
        public void UnsubscribeNotification()
        {
            // Stops the same shared timer that SubscribeNotification starts, so it also ends
            // notifications for every other user of the singleton.
            LvfPropertyAPI.Instance()._TimerDMFTListening.Stop();
        }
    }

}
