/*
 * Wraps a human presence detection RPC client for COM callers: reads all of its settings as JSON,
 * changes single settings, and forwards setting changes as JSON through StatusUpdated. The client
 * is held in a static field, so every instance shares it. Each constructor calls Init, which
 * creates the client only while none exists, and then routes StatusUpdated to the inherited
 * DispatchEvent. Setter and reset methods report their outcome as a number instead of throwing: 0
 * for success, -255 when no client exists, -1 when the call threw, and -2 when an integer is not a
 * defined value of the target enum. Change notifications flow only after RegisterCallback
 * subscribes to the client's SettingUpdated event.
 */
using System;
using System.Threading.Tasks;
using AioSmartSenseHsaRpcClient;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities;
using GarneVel.InjectionObject.Components.Shared;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class AIOHumanPresenceDetectionRpcClient : EventListener
    {
        /// <summary>
        /// Init assigns this only while it is null, so once one creation succeeds every instance
        /// reuses the same client. If creation throws, the field stays null, every public member
        /// falls back to its no-client path, and the next constructor tries again.
        /// </summary>
        private static HumanPresenceDetection _rpcClient;
        /// <summary>
        /// Init runs first so the shared client is in place, or known to be missing, before any
        /// caller can use this instance. The DispatchEvent subscription means every StatusUpdated
        /// raise from RpcClient_SettingUpdated also reaches the inherited listener.
        /// </summary>
        public AIOHumanPresenceDetectionRpcClient()
        {
            Init();

            this.StatusUpdated += DispatchEvent;
        }

        /// <summary>
        /// Raised with the serialized settings as its payload and the fixed string "statusupdated"
        /// as its sender argument.
        /// </summary>
        public event EventHandler<string> StatusUpdated;
        /// <summary>
        /// Incremented by each successful RegisterCallback and decremented by UnRegisterCallback
        /// while a client exists. The public setter lets callers overwrite it directly.
        /// </summary>
        public int EventUsedCount { get; set; }

        /// <summary>
        /// Starts from a default-constructed setting, so a JSON object is still returned when the
        /// client is missing or the call throws. In those cases the caller gets the default field
        /// values and no error code, unlike the setters, and the failure shows only in the log.
        /// </summary>
        public string GetAllSetting()
        {
            HumanPresenceDetectionSetting rlt = new HumanPresenceDetectionSetting();
            HumanPresenceDetectionSettingWrap hpdSettingWrap = new HumanPresenceDetectionSettingWrap();
            try
            {
                if (_rpcClient != null)
                {
                    rlt = _rpcClient.GetAllSetting();
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to GetAllSetting " + ex.Message);
            }

            // Runs on every path, so the returned JSON reflects either the client's result or the
            // untouched defaults.
            Copy(ref hpdSettingWrap, rlt);
            return JsonConvert.SerializeObject(hpdSettingWrap);
        }

        #region HPD only
        /// <summary>
        /// A missing client is logged and returned as -255 without throwing. Any exception from the
        /// RPC call becomes -1, so callers must check the return value rather than rely on
        /// exceptions. The int code is widened to the long return type.
        /// </summary>
        public long ResetAllSetting()
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.ResetAllSetting();
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to ResetAllSetting {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient ResetAllSetting error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Uses the same 0 / -255 / -1 scheme as ResetAllSetting, but for the approach settings
        /// only.
        /// </summary>
        public long ResetApproachSetting()
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.ResetApproachSetting();
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to ResetApproachSetting {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient ResetApproachSetting error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Resets only the presence-leave group, with the same result codes.
        /// </summary>
        public long ResetPresentLeaveSetting()
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.ResetPresentLeaveSetting();
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to ResetPresentLeaveSetting {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient ResetPresentLeaveSetting error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Resets only the privacy guard group, with the same result codes.
        /// </summary>
        public long ResetPrivacyGuardSetting()
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.ResetPrivacyGuardSetting();
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to ResetPrivacyGuardSetting {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient ResetPrivacyGuardSetting error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Boolean settings pass straight through with no range check, so besides 0 only -255 and
        /// -1 can come back.
        /// </summary>
        public long SetApproachEnabled(bool enabled)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetApproachEnabled(enabled);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetApproachEnabled status {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetApproachEnabled error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// The int from the script side is checked with Enum.IsDefined against ApproachDistanceType
        /// before the cast, because a cast alone accepts any integer. For example, a value that
        /// matches no declared member returns -2 and the RPC is never called. The null-client test
        /// comes first, so a missing client reports -255 even for an invalid value.
        /// </summary>
        public long SetApproachDistance(int distance)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    // Enum.IsDefined with an int compares against the declared members' numeric
                    // values, not their order.
                    if (Enum.IsDefined(typeof(ApproachDistanceType), distance))
                    {
                        _rpcClient.SetApproachDistance((ApproachDistanceType)distance);
                    }
                    else
                    {
                        errorCode = -2;
                        LogUtil.Logger.Error($"Failed to SetApproachDistance {errorCode}");
                    }
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetApproachDistance {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetApproachDistance error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Auto-adjust is a plain flag, so only the no-client and exception codes apply.
        /// </summary>
        public long SetApproachDistanceAutoAdjust(bool enabled)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetApproachDistanceAutoAdjust(enabled);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetApproachDistanceAutoAdjust {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetApproachDistanceAutoAdjust error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Same pass-through pattern as SetApproachEnabled, for the presence-leave flag.
        /// </summary>
        public long SetPresenceLeaveEnabled(bool enabled)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPresenceLeaveEnabled(enabled);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveEnabled {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetPresenceLeaveEnabled error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Validated against PresenceLeaveWaitTimeType with the same -2 rule. The value is the
        /// enum's integer, not a number of seconds.
        /// </summary>
        public long SetPresenceLeaveWaitTime(int waitTime)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    if (Enum.IsDefined(typeof(PresenceLeaveWaitTimeType), waitTime))
                    {
                        _rpcClient.SetPresenceLeaveWaitTime((PresenceLeaveWaitTimeType)waitTime);
                    }
                    else
                    {
                        errorCode = -2;
                        LogUtil.Logger.Error($"Failed to SetPresenceLeaveWaitTime {errorCode}");
                    }
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveWaitTime {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetPresenceLeaveWaitTime error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Validated against PresenceLeaveDistanceType. The order of checks is client first, then
        /// enum, then the RPC call.
        /// </summary>
        public long SetPresenceLeaveDistance(int distance)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    if (Enum.IsDefined(typeof(PresenceLeaveDistanceType), distance))
                    {
                        _rpcClient.SetPresenceLeaveDistance((PresenceLeaveDistanceType)distance);
                    }
                    else
                    {
                        errorCode = -2;
                        LogUtil.Logger.Error($"Failed to SetPresenceLeaveDistance {errorCode}");
                    }
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveDistance {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetPresenceLeaveDistance error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Validated against PresenceLeaveActionType; an undefined action returns -2 without
        /// calling the client.
        /// </summary>
        public long SetPresenceLeaveAction(int action)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    if (Enum.IsDefined(typeof(PresenceLeaveActionType), action))
                    {
                        _rpcClient.SetPresenceLeaveAction((PresenceLeaveActionType)action);
                    }
                    else
                    {
                        errorCode = -2;
                        LogUtil.Logger.Error($"Failed to SetPresenceLeaveDistance {errorCode}");
                    }
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveDistance {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetPresenceLeaveDistance error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Plain flag passed through; only the no-client and exception codes besides 0.
        /// </summary>
        public long SetPresenceLeaveDistanceAutoAdjust(bool enabled)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPresenceLeaveDistanceAutoAdjust(enabled);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetPresenceLeaveDistanceAutoAdjust {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetPresenceLeaveDistanceAutoAdjust error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Plain flag passed through for privacy guard; result codes as in the other boolean
        /// setters.
        /// </summary>
        public long SetPrivacyGuardEnabled(bool enabled)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SetPrivacyGuardEnabled(enabled);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetPrivacyGuardEnabled {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetPrivacyGuardEnabled error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Validated against PrivacyGuardDistanceType with the same -2 rule for undefined values.
        /// </summary>
        public long SetPrivacyGuardDistance(int distance)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    if (Enum.IsDefined(typeof(PrivacyGuardDistanceType), distance))
                    {
                        _rpcClient.SetPrivacyGuardDistance((PrivacyGuardDistanceType)distance);
                    }
                    else
                    {
                        errorCode = -2;
                        LogUtil.Logger.Error($"Failed to SetPrivacyGuardDistance {errorCode}");
                    }
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetPrivacyGuardDistance {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetPresenceLeaveDistance error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Validated against PrivacyGuardActionType; the client is only called once both the null
        /// check and the enum check pass.
        /// </summary>
        public long SetPrivacyGuardAction(int privacyGuardAction)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    if (Enum.IsDefined(typeof(PrivacyGuardActionType), privacyGuardAction))
                    {
                        _rpcClient.SetPrivacyGuardAction((PrivacyGuardActionType)privacyGuardAction);
                    }
                    else
                    {
                        errorCode = -2;
                        LogUtil.Logger.Error($"Failed to SetPrivacyGuardAction {errorCode}");
                    }
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to SetPrivacyGuardAction {errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient SetPrivacyGuardAction error:" + ex.Message);
            }

            return errorCode;
        }
        #endregion

        /// <summary>
        /// Each call adds another subscription of the same handler, and the event keeps duplicates,
        /// so calling it twice makes each update raise StatusUpdated twice. The returned count
        /// shows how many are active. With no client nothing is subscribed and the unchanged count
        /// is returned.
        /// </summary>
        public int RegisterCallback()
        {
            try
            {
                if (_rpcClient != null)
                {
                    // The client is shared, so each registering instance adds its own handler to
                    // the same event.
                    _rpcClient.SettingUpdated += this.RpcClient_SettingUpdated;
                    EventUsedCount++;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient RegisterCallback error:" + ex.Message);
            }

            return EventUsedCount;
        }

        /// <summary>
        /// Call it once for each earlier RegisterCallback. Each call removes one occurrence of the
        /// handler, and the counter drops by one whenever a client exists.
        /// </summary>
        public int UnRegisterCallback()
        {
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SettingUpdated -= this.RpcClient_SettingUpdated;
                    EventUsedCount--;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient UnRegisterCallback error:" + ex.Message);
            }

            return EventUsedCount;
        }

        /// <summary>
        /// Leaves an existing shared client in place, so further instances do not create another
        /// one. A NullReferenceException during creation is logged at Info level as a sign that the
        /// sensing driver is absent. Other exceptions are logged as errors. In both cases the field
        /// stays null.
        /// </summary>
        private void Init()
        {
            try
            {
                if (_rpcClient == null)
                {
                    _rpcClient = new HumanPresenceDetection();
                }

                if (_rpcClient == null)
                {
                    LogUtil.Logger.Error("cannot create new instance of AIOHumanPresenceDetectionRpcClient");
                }
            }
            catch (NullReferenceException)
            {
                // Logged at Info rather than Error, so a machine without the driver does not
                // produce error entries for each new instance.
                LogUtil.Logger.Info($"AIOHumanPresenceDetectionRpcClient: smart sense driver may not installed or doesn't work");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed init AIOHumanPresenceDetectionRpcClient, error:" + ex.Message);
            }
        }

        /// <summary>
        /// Copies each scalar field one to one into the caller's wrap, which is filled in place.
        /// The per-option values are flattened into comma-separated strings: approach options 300,
        /// 600 and 900 give "300,600,900".
        /// </summary>
        private void Copy(ref HumanPresenceDetectionSettingWrap wrap, HumanPresenceDetectionSetting hpdSetting)
        {
            wrap.Capability = hpdSetting.Capability;
            wrap.ApproachEnabled = hpdSetting.ApproachEnabled;
            wrap.ApproachDistance = hpdSetting.ApproachDistance;
            wrap.ApproachCapable = hpdSetting.ApproachCapable;
            wrap.ApproachApplicable = hpdSetting.ApproachApplicable;
            wrap.ApproachDistanceAutoAdjust = hpdSetting.ApproachDistanceAutoAdjust;
            wrap.PresenceLeaveCapable = hpdSetting.PresenceLeaveCapable;
            wrap.PresenceLeaveApplicable = hpdSetting.PresenceLeaveApplicable;
            wrap.PresenceLeaveEnabled = hpdSetting.PresenceLeaveEnabled;
            wrap.PresenceLeaveDistance = hpdSetting.PresenceLeaveDistance;
            wrap.PresenceLeaveDistanceAutoAdjust = hpdSetting.PresenceLeaveDistanceAutoAdjust;
            wrap.PresenceLeaveWaitTime = hpdSetting.PresenceLeaveWaitTime;
            wrap.PresenceLeaveAction = hpdSetting.PresenceLeaveAction;
            wrap.PrivacyGuardCapable = hpdSetting.PrivacyGuardCapable;
            wrap.PrivacyGuardApplicable = hpdSetting.PrivacyGuardApplicable;
            wrap.PrivacyGuardEnabled = hpdSetting.PrivacyGuardEnabled;
            wrap.PrivacyGuardDistance = hpdSetting.PrivacyGuardDistance;
            wrap.PrivacyGuardAction = hpdSetting.PrivacyGuardAction;
            wrap.FaceIdRegistered = hpdSetting.FaceIdRegistered;
            wrap.HelloFaceSupported = hpdSetting.HelloFaceSupported;
            wrap.ApproachDistanceOptionsInMm = $"{hpdSetting.ApproachDistanceOption1InMm},{hpdSetting.ApproachDistanceOption2InMm},{hpdSetting.ApproachDistanceOption3InMm}";
            wrap.PresenceLeaveDistanceOptionsInMm = $"{hpdSetting.PresenceLeaveDistanceOption1InMm},{hpdSetting.PresenceLeaveDistanceOption2InMm},{hpdSetting.PresenceLeaveDistanceOption3InMm}";
            wrap.PresenceLeaveWaitTimeOptionsInSec = $"{hpdSetting.PresenceLeaveWaitTimeOption1InSec},{hpdSetting.PresenceLeaveWaitTimeOption2InSec},{hpdSetting.PresenceLeaveWaitTimeOption3InSec}";
            // Privacy guard has only two options, so its string holds two values, for example
            // "300,600".
            wrap.PrivacyGuardDistanceOptionsInMm = $"{hpdSetting.PrivacyGuardDistanceOption1InMm},{hpdSetting.PrivacyGuardDistanceOption2InMm}";
        }

        /// <summary>
        /// The outer catch only covers a failure to schedule the task; everything else runs inside
        /// Task.Run.
        /// </summary>
        private void RpcClient_SettingUpdated(object sender, HumanPresenceDetectionSetting e)
        {
            try
            {
                // Serializing and raising StatusUpdated run on a thread-pool task, so the thread
                // that raised SettingUpdated returns at once. Listeners run asynchronously and may
                // see updates out of order when two arrive close together.
                Task.Run(() =>
                {
                    try
                    {
                        HumanPresenceDetectionSettingWrap hpdSettingWrap = new HumanPresenceDetectionSettingWrap();
                        Copy(ref hpdSettingWrap, e);
                        this.StatusUpdated?.Invoke("statusupdated", JsonConvert.SerializeObject(hpdSettingWrap));
                    }
                    catch (Exception ex)
                    {
                        // Needed because an exception thrown inside the task would otherwise stay
                        // in the unobserved task rather than reach the outer catch.
                        LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient StatusUpdated invoke error. " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("AIOHumanPresenceDetectionRpcClient StatusUpdated error. " + ex.Message);
            }
        }
    }
}
