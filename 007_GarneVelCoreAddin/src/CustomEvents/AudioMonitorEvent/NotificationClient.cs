/*
 * Receives Windows Core Audio endpoint notifications and republishes device additions, removals,
 * state changes and default-device changes as named custom events with JSON arguments, each tagged
 * with a device category. The category comes from looking the endpoint up through the enumerator
 * given to the constructor. A connected 3.5 mm jack found through the device topology takes
 * precedence; otherwise the property store's enumerator name decides, and HD or Intel audio
 * endpoints are matched against present USB and Bluetooth setup devices by container ID.
 * Property-value changes are acknowledged without an event. Failures are logged and become an
 * unknown category or an E_FAIL result instead of exceptions.
 */
using System;
using Vanara.PInvoke;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using static Vanara.PInvoke.CoreAudio;
using static Vanara.PInvoke.FunDisc;
using static Vanara.PInvoke.Ole32;
using static Vanara.PInvoke.PropSys;
using static Vanara.PInvoke.SetupAPI;

namespace GarneVel.CoreAddin.CustomEvents.AudioMonitorEvent
{
    public class NotificationClient : IMMNotificationClient
    {
        /// <summary>
        /// Used only to resolve device ids into endpoints for classification; this class never
        /// releases it.
        /// </summary>
        private readonly IMMDeviceEnumerator _mmDeviceEnumerator;

        public NotificationClient(IMMDeviceEnumerator mmDeviceEnumerator)
        {
            _mmDeviceEnumerator = mmDeviceEnumerator;
        }

        /// <summary>
        /// Category lookup failures already give AudioTypeUnknown, so E_FAIL is returned only when
        /// building or firing the event throws.
        /// </summary>
        public HRESULT OnDeviceStateChanged(string pwstrDeviceId, DEVICE_STATE dwNewState)
        {
            try
            {
                var mmDeviceType = GetMmDeviceType(pwstrDeviceId);

                var audioDeviceStateChangedEventArgs = new AudioDeviceStateChangedEventArgs
                {
                    DeviceType = mmDeviceType,
                    DeviceId = pwstrDeviceId,
                    DeviceState = dwNewState
                };
                
                EventHelper.FireCustomEvent(new Event
                {
                    Name = "AudioDeviceStateChangedEvent",
                    EventArgs = audioDeviceStateChangedEventArgs.ToJson()
                });

                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while OnDeviceStateChanged, error message:{ex.Message}");
            }

            return HRESULT.E_FAIL;
        }

        /// <summary>
        /// Follows the same pattern as OnDeviceStateChanged: classify, fire
        /// "AudioDeviceAddedEvent", return S_OK, or return E_FAIL on an exception.
        /// </summary>
        public HRESULT OnDeviceAdded(string pwstrDeviceId)
        {
            try
            {
                var mmDeviceType = GetMmDeviceType(pwstrDeviceId);
                
                var audioDeviceAddedEventArgs = new AudioDeviceAddedEventArgs
                {
                    DeviceId = pwstrDeviceId,
                    DeviceType = mmDeviceType
                };

                EventHelper.FireCustomEvent(new Event
                {
                    Name = "AudioDeviceAddedEvent",
                    EventArgs = audioDeviceAddedEventArgs.ToJson()
                });

                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while OnDeviceAdded, error message:{ex.Message}");
            }

            return HRESULT.E_FAIL;
        }

        /// <summary>
        /// The device is looked up after removal, so classification may find no endpoint and report
        /// the category as unknown.
        /// </summary>
        public HRESULT OnDeviceRemoved(string pwstrDeviceId)
        {
            try
            {
                var mmDeviceType = GetMmDeviceType(pwstrDeviceId);

                var audioDeviceRemovedEventArgs = new AudioDeviceRemovedEventArgs
                {
                    DeviceType = mmDeviceType,
                    DeviceId = pwstrDeviceId
                };

                EventHelper.FireCustomEvent(new Event
                {
                    Name = "AudioDeviceRemovedEvent",
                    EventArgs = audioDeviceRemovedEventArgs.ToJson()
                });

                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while OnDeviceRemoved, error message:{ex.Message}");
            }

            return HRESULT.E_FAIL;
        }

        /// <summary>
        /// The flow and role are passed through unchanged so listeners can tell which default
        /// changed, for example render or capture and console or communications.
        /// </summary>
        public HRESULT OnDefaultDeviceChanged(EDataFlow flow, ERole role, string pwstrDefaultDeviceId)
        {
            try
            {
                var mmDeviceType = GetMmDeviceType(pwstrDefaultDeviceId);
                var eventArgs = new AudioDefaultDeviceChangedEventArgs
                {
                    DeviceType = mmDeviceType,
                    DeviceId = pwstrDefaultDeviceId,
                    Flow = flow,
                    Role = role
                };
    
                EventHelper.FireCustomEvent(new Event
                {
                    Name = "AudioDefaultDeviceChangedEvent",
                    EventArgs = eventArgs.ToJson()
                });
                
                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while OnDefaultDeviceChanged, error message:{ex.Message}");
            }

            return HRESULT.E_FAIL;
        }

        /// <summary>
        /// Acknowledged with S_OK and ignored; no event is raised for property changes.
        /// </summary>
        public HRESULT OnPropertyValueChanged(string pwstrDeviceId, PROPERTYKEY key)
        {
            return HRESULT.S_OK;
        }

        /// <summary>
        /// True when any present device of the given setup class has a base container ID equal to
        /// containerId. Any failure gives false.
        /// </summary>
        private static bool IsDeviceContained(Guid guid, string containerId)
        {
            try
            {
                // DIGCF_PRESENT limits the list to devices currently present in the given setup
                // class.
                var device = SetupDiGetClassDevs(guid, null, HWND.NULL, DIGCF.DIGCF_PRESENT);
                {
                    // The device info list is destroyed on every exit path, including the early
                    // return inside the loop.
                    using (new DisposeAction(() => { SetupDiDestroyDeviceInfoList(device); }))
                    {
                        // SP_DEVINFO_DATA must carry its own size before enumeration, which
                        // InitWithSize sets.
                        var deviceInfo = StructHelper.InitWithSize<SP_DEVINFO_DATA>();
                        // Enumeration stops when SetupDiEnumDeviceInfo returns false at the end of
                        // the list.
                        for (uint i = 0; SetupDiEnumDeviceInfo(device, i, ref deviceInfo); i++)
                        {
                            // A fixed 78-byte buffer; when the property does not fit or is absent
                            // the call fails and that device is skipped.
                            using (var buffer = new Vanara.InteropServices.SafeCoTaskMemHandle(78))
                            {
                                if (!SetupDiGetDeviceRegistryProperty(device, ref deviceInfo, SPDRP.SPDRP_BASE_CONTAINERID,
                                    out var _,
                                    buffer, (uint) buffer.Size, out _))
                                {
                                    continue;
                                }

                                // Braces are stripped so that a value such as "{abc}" compares as
                                // "abc", the brace-free form that Guid.ToString gives the caller.
                                var id = System.Runtime.InteropServices.Marshal.PtrToStringAuto(buffer)
                                    ?.TrimStart('{')
                                    .TrimEnd('}');
                                if (id == containerId)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while check IsDeviceContained, error message:{ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// True only when at least one jack is both connected and of the 3.5 mm connection type; a
        /// missing jack interface or any failure gives false.
        /// </summary>
        private static bool Is3Point5MmDevice(IMMDevice device)
        {
            try
            {
                var pJackDescIpt = GetJackInfo(device);
                if (pJackDescIpt == null)
                {
                    return false;
                }

                // This method owns the jack interface from GetJackInfo and releases it after the
                // scan.
                using (new DisposeAction(() =>
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pJackDescIpt);
                }))
                {
                    var count = pJackDescIpt.GetJackCount();
                    for (uint i = 0; i < count; i++)
                    {
                        var info = pJackDescIpt.GetJackDescription(i);
                        if (info.IsConnected && info.ConnectionType == EPcxConnectionType.eConnType3Point5mm)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while check device type, error message:{ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Walks the endpoint's topology from its first connector to the part it is connected to,
        /// then activates that part's jack description. The intermediate COM objects are released
        /// here and the caller owns the result. An endpoint without a connector or jack interface
        /// throws, which is logged and gives null.
        /// </summary>
        private static IKsJackDescription GetJackInfo(IMMDevice device)
        {
            try
            {
                object ptnItf;
                {
                    device.Activate(typeof(IDeviceTopology).GUID, CLSCTX.CLSCTX_ALL, null, out ptnItf);
                    var connector = ((IDeviceTopology)ptnItf).GetConnector(0);
                    var part = (IPart)connector.GetConnectedTo();
                    var result =
                        (IKsJackDescription)part.Activate(CLSCTX.CLSCTX_INPROC_SERVER,
                            typeof(IKsJackDescription).GUID);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(ptnItf);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(connector);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(part);
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while get device jack information, error message:{ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Maps the endpoint's enumerator name to a category. For example "BTHHFENUM" gives
        /// Bluetooth and "USB" gives USB. "HDAUDIO" or "INTELAUDIO" gives USB or Bluetooth when a
        /// present device of that class shares the container ID, and internal otherwise. Any other
        /// name gives unknown.
        /// </summary>
        private static MmDeviceType GetDeviceType(IMMDevice device)
        {
            var store = device.OpenPropertyStore(STGM.STGM_READ);
            string enumerator;
            string containerId;
            using (new DisposeAction(() => { System.Runtime.InteropServices.Marshal.ReleaseComObject(store); }))
            {
                enumerator = (string) store.GetValue(PKEY_Device_EnumeratorName);
                // There is no catch here, so a missing or non-Guid container ID throws and is
                // turned into AudioTypeUnknown by GetMmDeviceType.
                containerId = ((Guid) store.GetValue(PKEY_Device_ContainerId)).ToString();
                switch (enumerator)
                {
                    case "BTHENUM":
                    case "BTHHFENUM":
                        return MmDeviceType.AudioTypeBlueTooth;

                    case "USB":
                        return MmDeviceType.AudioTypeUsb;

                    case "HDAUDIO":
                    case "INTELAUDIO":
                        if (IsDeviceContained(GUID_DEVCLASS_USB, containerId))
                        {
                            return MmDeviceType.AudioTypeUsb;
                        }

                        if (IsDeviceContained(GUID_DEVCLASS_BLUETOOTH, containerId))
                        {
                            return MmDeviceType.AudioTypeBlueTooth;
                        }

                        return MmDeviceType.AudioTypeInternal;

                    default:
                        return MmDeviceType.AudioTypeUnknown;
                }
            }
        }

        /// <summary>
        /// The 3.5 mm check runs before the enumerator mapping, so a headset on an analog jack of
        /// an HD audio endpoint is reported as 3.5 mm rather than internal. Any exception during
        /// lookup or classification gives AudioTypeUnknown.
        /// </summary>
        private MmDeviceType GetMmDeviceType(string pwstrDeviceId)
        {
            try
            {
                var device = _mmDeviceEnumerator.GetDevice(pwstrDeviceId);
                // The endpoint COM object is released when classification finishes, on every path
                // out of this block.
                using (new DisposeAction(() => { System.Runtime.InteropServices.Marshal.ReleaseComObject(device); }))
                {
                    if (device == null)
                    {
                        return MmDeviceType.AudioTypeUnknown;
                    }

                    if (Is3Point5MmDevice(device))
                    {
                        return MmDeviceType.AudioType3Point5Mm;
                    }

                    return GetDeviceType(device);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Exception while GetMmDeviceType, error message:{ex.Message}");
            }
            return MmDeviceType.AudioTypeUnknown;
        }
    }
}
