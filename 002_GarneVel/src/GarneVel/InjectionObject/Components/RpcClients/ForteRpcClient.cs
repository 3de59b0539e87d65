/*
 * Drives a Fortemedia microphone audio-processing control for the default capture device. It
 * detects support, exposes per-feature flags, reads and switches voice modes, and relays effect
 * changes as events. The lazily created singleton runs InitAPO on the first GetInstance. InitAPO
 * skips all setup when a capture device name contains Synaptics. Otherwise it cuts an endpoint id
 * out of the default capture id and passes it to ConnectEndpoint, whose chain of checks sets
 * ErrorCode, IsClassicLayout and IsForteHSASupport. Once support is known, the flags of the
 * matching layout are filled and the effect-change handler is attached. Getters and setters check
 * their support flag before touching _fmControl, and setters read the value back to report
 * success.
 */
using ForteMicClient.FMAPOCTL;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.LogUtil;
using GarneVel.InjectionObject.Components.Shared;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class ForteRpcClient : EventListener
    {
        /// <summary>
        /// Milliseconds to wait after each switch before the next switch or a read-back.
        /// SetWithOrder raises it by 150 each time its verification fails, and the raise is kept
        /// for later calls.
        /// </summary>
        public int Tick { get; set; } = 100;
        /// <summary>
        /// Stays Unknown on the Synaptics path. Otherwise it ends as the code of the step that
        /// stopped setup, or as Success.
        /// </summary>
        public ForteErrorCode ErrorCode { get; private set; } = ForteErrorCode.Unknown;
        private ForteMicClient.FMAPOCTL.FMAPOControl _fmControl;
        /// <summary>
        /// Kept so UnregisterCallback can detach the same delegate that was attached.
        /// </summary>
        private FMAPOControl.RenleliaEffectChangeEventHandler _fmHander;
        private bool _isSynaptics;
        private bool _dynamicAdapt;
        /// <summary>
        /// Lazy defers construction. The constructor only wires Callback, and device setup happens
        /// later in InitAPO.
        /// </summary>
        private static readonly Lazy<ForteRpcClient> _instance = new(() => new ForteRpcClient());
        private ForteRpcClient()
        {
            Callback += DispatchEvent;
        }
        public event EventHandler<string> Callback;
        /// <summary>
        /// These flags stay false until InitAPO fills them, and only the set matching
        /// IsClassicLayout is filled. The classic layout uses VR, BF, FFP, KSS, VE and BYPASS; the
        /// other layout uses the Private, Shared and Envrionment flags.
        /// </summary>
        public bool IsForteHSASupport { get; private set; } = false;
        public bool IsForteBFSupport { get; private set; } = false;
        public bool IsForteFFPSupport { get; private set; } = false;
        public bool IsForteVRSupport { get; private set; } = false;
        public bool IsForteKSSSupport { get; private set; } = false;
        public bool IsForteVESupport { get; private set; } = false;
        public bool IsForteBYPASSSupport { get; private set; } = false;
        public bool IsFortePrivateSupport { get; private set; } = false;
        public bool IsForteSharedSupport { get; private set; } = false;
        public bool IsForteEnvrionmentSupport { get; private set; } = false;
        public bool IsFortePrivateVisible { get; private set; } = false;
        public bool IsForteSharedVisible { get; private set; } = false;
        public bool IsForteEnvrionmentVisible { get; private set; } = false;
        public bool IsClassicLayout { get; private set; } = false;
        /// <summary>
        /// InitAPO runs only when GetInstance creates the instance. GetInstanceAsync goes through
        /// GetInstance, so it also runs InitAPO when it is called first.
        /// </summary>
        public static ForteRpcClient GetInstance()
        {
            if (!_instance.IsValueCreated)
            {
                // Reading Value here creates the instance, so InitAPO runs right after
                // construction and before the first caller receives it.
                _instance.Value.InitAPO();
            }
            return _instance.Value;
        }

        public static Windows.Foundation.IAsyncOperation<ForteRpcClient> GetInstanceAsync()
        {
            // GetInstanceTask wraps the synchronous GetInstance in a completed task. Any InitAPO
            // work therefore runs on the calling thread before the async operation is returned.
            return GetInstanceTask().AsAsyncOperation();
        }

        public void RegisterCallback()
        {
            // Each call attaches the handler again when the control exists. Two calls add two
            // subscriptions, and one UnregisterCallback removes only one of them.
            _fmHander = OnFortemediaEffectChangeEvent;
            if (_fmControl is not null)
            {
                _fmControl.EventFunc += _fmHander;
            }
        }

        public void UnregisterCallback()
        {
            if (_fmHander is not null && _fmControl is not null)
            {
                _fmControl.EventFunc -= _fmHander;
                _fmHander = null;
            }
        }

        public bool GetHSASupported()
        {
            return IsForteHSASupport;
        }

        public string GetUIVersion()
        {
            if (IsForteHSASupport)
            {
                const int Len = 128;
                var info = new char[Len];
                // Fills a 128-char buffer. Unused slots hold nulls, which are stripped before
                // trimming.
                _fmControl.GetUIVersionNumber(out info, Len);
                return new string(info).Replace("\0", string.Empty).Trim();
            }
            return string.Empty;
        }

        public bool GetForteVREnabled()
        {
            // The support flag short-circuits the &&, so _fmControl is not read when the feature
            // is unsupported or the control was never created.
            return IsForteVRSupport && _fmControl.ForteMicVREnable;
        }

        public bool GetForteFFPEnabled()
        {
            return IsForteFFPSupport && _fmControl.ForteMicFFPEnable;
        }

        public bool GetForteBFEnabled()
        {
            return IsForteBFSupport && _fmControl.ForteMicBFEnable;
        }

        public bool GetForteKSSEnabled()
        {
            return IsForteKSSSupport && _fmControl.ForteMicKSSEnable;
        }


        public bool GetForteVEEnabled()
        {
            return IsForteVESupport && _fmControl.ForteMicAECEnable;
        }

        public bool GetForteBYPASSEnabled()
        {
            return IsForteBYPASSSupport && _fmControl.ForteMicBYPASSEnable;
        }

        /// <summary>
        /// Writes the switch, reads it back, and reports whether the control now holds the
        /// requested value.
        /// </summary>
        public bool SetForteKSSEnabled(bool enabled)
        {
            if (IsForteKSSSupport)
            {
                _fmControl.ForteMicKSSEnable = enabled;
                return (_fmControl.ForteMicKSSEnable == enabled);
            }
            return false;
        }

        public bool SetForteVEEnabled(bool enabled)
        {
            if (IsForteVESupport)
            {
                _fmControl.ForteMicAECEnable = enabled;
                return (_fmControl.ForteMicAECEnable == enabled);
            }
            return false;
        }

        public bool SetForteBYPASSEnabled(bool enabled)
        {
            if (IsForteBYPASSSupport)
            {
                _fmControl.ForteMicBYPASSEnable = enabled;
                return (_fmControl.ForteMicBYPASSEnable == enabled);
            }
            return false;
        }

        //To distinguish the classic control panel
        public string GetCurrentMode()
        {
            // Only the non-classic layout reports a mode. The classic layout and unsupported
            // devices get an empty string.
            if (IsForteHSASupport && !IsClassicLayout)
            {
                //post migration
                char[] c = new char[128];
                int Len = 128;
                _fmControl.GetCurrentMode(out c, Len);
                return new string(c).Replace("\0", string.Empty).Trim();
            }
            return string.Empty;
        }

        public bool SetPrivateMode(bool enabled)
        {
            if (IsFortePrivateSupport & IsFortePrivateVisible)
            {
                // The BYPASS switch is also environmental mode, since Envrionment support is read
                // from IsForteMicBYPASSSupport. It is turned off and given Tick milliseconds
                // before the voice mode changes, even when enabled is false.
                if (_fmControl.ForteMicBYPASSEnable)
                {
                    _fmControl.ForteMicBYPASSEnable = false;
                    Task.Delay(Tick).Wait();
                }
                _fmControl.ForteMicOnlyMyVoiceEnable = enabled;
                return (_fmControl.ForteMicOnlyMyVoiceEnable == enabled);
            }
            return false;
        }

        public bool SetSharedMode(bool enabled)
        {
            if (IsForteSharedSupport & IsForteSharedVisible)
            {
                // The same bypass-off step as in SetPrivateMode runs before the multi-voice
                // switch.
                if (_fmControl.ForteMicBYPASSEnable)
                {
                    _fmControl.ForteMicBYPASSEnable = false;
                    Task.Delay(Tick).Wait();
                }
                _fmControl.ForteMicMultiVoiceEnable = enabled;
                return (_fmControl.ForteMicMultiVoiceEnable == enabled);
            }
            return false;
        }

        public bool SetEnvironmentalMode(bool enabled)
        {
            if (IsForteEnvrionmentSupport & IsForteEnvrionmentVisible)
            {
                // Extra switch
                _fmControl.ForteMicBYPASSEnable = enabled;
                // Environmental mode is the BYPASS switch itself, so enabling it here is what
                // SetPrivateMode and SetSharedMode turn off.
                return (_fmControl.ForteMicBYPASSEnable == enabled);
            }
            return false;
        }

        //Note: Voice Recognition -> Multiple Voices -> Only My Voice
        public bool SetForteOptimizationModeAsync(string key)
        {
            // A null or empty key returns false. Keys are matched case-insensitively through
            // ToLower, and any other key returns true even if it matched no case and changed
            // nothing.
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            switch (key.ToLower())
            {
                case "voicerecognition":
                    // Each mode passes (vr, ff, bf). "onlymyvoice" maps to BF, and "normal" clears
                    // all three.
                    SetWithOrder(true, false, false);
                    break;
                case "multiplevoices":
                    SetWithOrder(false, true, false);
                    break;
                case "onlymyvoice":
                    // internally, bf represents only my voice
                    SetWithOrder(false, false, true);
                    break;
                case "normal":
                    SetWithOrder(false, false, false);
                    break;
                default:
                    break;
            }
            return true;
        }
        private static Task<ForteRpcClient> GetInstanceTask()
        {
            return Task.FromResult(GetInstance());
        }

        private bool IsSynaptics()
        {
            try
            {
                // The async device query is waited on synchronously, so the first GetInstance
                // blocks until enumeration finishes.
                var op = Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.AudioCapture);
                var devices = op.GetAwaiter().GetResult();
                foreach (var device in devices)
                {
                    // One matching capture device is enough to skip Fortemedia setup. An exception
                    // is logged and leaves the result as it was: false unless a match was already
                    // seen.
                    if (device.Name.Contains("Synaptics"))
                    {
                        _isSynaptics = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Forte:"+e.Message);
            }

            return _isSynaptics;
        }

        private void InitAPO()
        {
            string endId = string.Empty;

            if (IsSynaptics())
            {
                Logger.Info("Audio driver is Synaptics!");
                return;
            }

            // From here on _fmControl exists even if later steps fail. Setters then stay inert
            // because IsForteHSASupport remains false.
            _fmControl = new FMAPOControl();
            // Only the length of this template is used, to size the slice taken from the capture
            // id.
            string currentEndpointId = "{0.0.0.00000000}.{0473354f-99d0-4584-8e2b-6785ed8f2a70}";

            var defaultCaptureId = Windows.Media.Devices.MediaDevice.GetDefaultAudioCaptureId(Windows.Media.Devices.AudioDeviceRole.Default);

            const string prefix = "\\\\?\\\\SWD#MMDEVAPI#";

            // A missing or too-short capture id is recorded as GetEndpointIdFailed, and no
            // connection is tried.
            if (!string.IsNullOrEmpty(defaultCaptureId) && defaultCaptureId.Length >= prefix.Length + currentEndpointId.Length)
                {
                    try
                    {

                        // 设备ID 
                        endId = defaultCaptureId.Substring(prefix.Length - 1, currentEndpointId.Length);
                        // The slice starts at prefix.Length - 1 and has the template's length. Any
                        // exception from the connection steps is recorded as Exception.
                        ConnectEndpoint(endId);
                    }
                    catch
                    {
                        ErrorCode = ForteErrorCode.Exception;
                    }
                }
                else
                {
                    ErrorCode = ForteErrorCode.GetEndpointIdFailed;
                }

            // Feature flags are read from the control only after every ConnectEndpoint step has
            // succeeded.
            if (IsForteHSASupport)
            {
                if (IsClassicLayout)
                {
                    // The classic layout takes its support flags from the control's visibility
                    // properties.
                    IsForteVRSupport = _fmControl.IsForteMicVRVisible;
                    IsForteBFSupport = _fmControl.IsForteMicBFVisible;
                    IsForteFFPSupport = _fmControl.IsForteMicFFPVisible;
                    IsForteKSSSupport = _fmControl.IsForteMicKSSVisible;
                    IsForteVESupport = _fmControl.IsForteMicAECVisible;
                    IsForteBYPASSSupport = _fmControl.IsForteMicBYPASSVisible;
                }
                else
                {
                    IsFortePrivateSupport = _fmControl.IsForteMicOnlyMyVoiceSupport;
                    IsForteSharedSupport = _fmControl.IsForteMicMultiVoiceSupport;
                    IsForteEnvrionmentSupport = _fmControl.IsForteMicBYPASSSupport;
                    IsFortePrivateVisible = _fmControl.IsForteMicOnlyMyVoiceVisible;
                    IsForteSharedVisible = _fmControl.IsForteMicMultiVoiceVisible;
                    IsForteEnvrionmentVisible = _fmControl.IsForteMicBYPASSVisible;
                }
                // The effect-change handler is attached only for supported devices, so unsupported
                // ones raise no Callback events.
                RegisterCallback();
            }
        }

        private void ConnectEndpoint(string endId)
        {
            int uiType = default;

            // Steps run in a fixed order: init, app name, layout query, support check, endpoint
            // init. The first failure sets its own ErrorCode and stops, so IsForteHSASupport
            // becomes true only when all five pass.
            bool isInited = _fmControl.init();
            if (!isInited)
            {
                ErrorCode = ForteErrorCode.InitFailed;
                return;
            }

            // UWP专用
            isInited = _fmControl.SetUWPAppName("Vantage");
            if (!isInited)
            {
                ErrorCode = ForteErrorCode.SetUWPFailed;
                return;
            }

            isInited = _fmControl.GetFMUIType(out uiType);
            if (!isInited)
            {
                ErrorCode = ForteErrorCode.GetLayoutFailed;
                return;
            }
            // The layout is decided before the support check, so IsClassicLayout can be set even
            // when the endpoint later proves unsupported.
            IsClassicLayout = uiType == 0;

            isInited = _fmControl.IsSupport(endId);
            if (!isInited)
            {
                ErrorCode = ForteErrorCode.NotSupport;
                return;
            }

            isInited = _fmControl.initEndpoint(endId);
            if (!isInited)
            {
                ErrorCode = ForteErrorCode.InitEndpointFailed;
                return;
            }
            ErrorCode = ForteErrorCode.Success;
            IsForteHSASupport = isInited;
        }

        private void OnFortemediaEffectChangeEvent(string type, int value)
        {
            try
            {
                // Only the value reaches listeners and the type is dropped, so value 3 goes out as
                // "3". Exceptions thrown by subscribers are logged here instead of propagating
                // back to the control.
                string respons = $"{value}";
                Callback?.Invoke("Callback", respons);
            }
            catch (Exception e)
            {
                Logger.Error("Forte callback event error " + e.Message);
            }
        }

        /// <summary>
        /// These private setters use the same read-back check as the public ones and are called
        /// from SetWithOrder.
        /// </summary>
        private bool SetForteVREnabled(bool enabled)
        {
            if (IsForteVRSupport)
            {
                _fmControl.ForteMicVREnable = enabled;
                return (_fmControl.ForteMicVREnable == enabled);
            }
            return false;
        }

        private bool SetForteFFPEnabled(bool enabled)
        {
            if (IsForteFFPSupport)
            {
                _fmControl.ForteMicFFPEnable = enabled;
                return (_fmControl.ForteMicFFPEnable == enabled);
            }
            return false;
        }

        private bool SetForteBFEnabled(bool enabled)
        {
            if (IsForteBFSupport)
            {
                _fmControl.ForteMicBFEnable = enabled;
                return (_fmControl.ForteMicBFEnable == enabled);
            }
            return false;
        }

        private void SetWithOrder(bool vr, bool ff, bool bf)
        {
            // Turning VR on happens alone: FFP and BF are left untouched and no verification runs.
            // For example, "voicerecognition" with VR off sets VR, waits Tick and returns.
            if (vr && vr != GetForteVREnabled())
            {
                SetForteVREnabled(vr);
                Task.Delay(Tick).Wait();
                return;
            }
            // Otherwise the flags are applied in the order VR, FFP, BF, each followed by a Tick
            // wait before the next change.
            if (vr != GetForteVREnabled())
            {
                SetForteVREnabled(vr);
                Task.Delay(Tick).Wait();
            }
            if (ff != GetForteFFPEnabled())
            {
                SetForteFFPEnabled(ff);
                Task.Delay(Tick).Wait();
            }
            if (bf != GetForteBFEnabled())
            {
                SetForteBFEnabled(bf);
                Task.Delay(Tick).Wait();
            }
            // If any flag still differs, Tick grows by 150 and the sequence is retried once, with
            // _dynamicAdapt blocking deeper recursion. Example: two failures take Tick from 100 to
            // 250 to 400. _dynamicAdapt is cleared again on the way out.
            if (vr != GetForteVREnabled() || GetForteFFPEnabled() != ff || GetForteBFEnabled() != bf)
            {
                Tick += 150;
                if (!_dynamicAdapt)
                {
                    _dynamicAdapt = true;
                    SetWithOrder(vr, ff, bf);
                }
                _dynamicAdapt = false;
            }
        }
    }
}
