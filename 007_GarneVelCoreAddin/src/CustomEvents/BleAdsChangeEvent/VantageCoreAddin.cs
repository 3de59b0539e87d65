/*
 * Watches Bluetooth LE advertisements for devices listed in the cloud "AudioMonitorConfig" setting
 * and publishes changes as custom events. BleDevicesManager is a lazy singleton. Its constructor
 * hooks registry changes on the Bluetooth control panel key, loads the config, keys the device
 * list by each entry's ToString, and creates a disarmed one-shot timer. KickOff arms the timer for
 * 10 seconds, and the timer then runs Subscribe. Subscribe builds one BleAdsWatcher per device and
 * starts or stops every watcher from the registry "State" value, and a registry change reruns that
 * step. Each watcher passively scans for a matching data section and fires "BleAdvertisementEvent"
 * only when the payload for an address changes.
 */
using GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    public class BleDevicesManager
    {
        /// <summary>
        /// The "State" value under this key decides whether watchers are started or stopped;
        /// SubscribeRegChangeEvent hard-codes the same path.
        /// </summary>
        private const string BluetoothStatusKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks";
        /// <summary>
        /// Seconds, as a string, because BleAdsWatcher converts it with double.Parse.
        /// </summary>
        private const string DefaultSamplingInterval = "1";

        /// <summary>
        /// Watchers are keyed like _bleDeviceDict, so later subscription passes reuse an existing
        /// watcher instead of building another.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BleAdsWatcher> BleAdsWatchers = new ConcurrentDictionary<string, BleAdsWatcher>();
        private static readonly Lazy<BleDevicesManager> InstanceLazy = new Lazy<BleDevicesManager>(() => new BleDevicesManager());
        /// <summary>
        /// Replaced in the constructor; it becomes null when the config or its BluetoothDevices
        /// list is missing.
        /// </summary>
        private static Dictionary<string, BleDeviceInfo> _bleDeviceDict = new Dictionary<string, BleDeviceInfo>();
        private static AudioMonitorConfig _audioMonitorConfig;
        private readonly Timer _timer;

        private BleDevicesManager()
        {
            SubscribeRegChangeEvent();
            _audioMonitorConfig = GetAudioMonitorConfig();
            // ToDictionary throws if two devices produce the same ToString key, which aborts the
            // constructor.
            _bleDeviceDict = _audioMonitorConfig?.BluetoothDevices?.ToDictionary(it => it.ToString());
            // Due time and period are both Infinite, so the timer does nothing until KickOff arms
            // it.
            _timer = new Timer(state => { Instance.Subscribe(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        public static BleDevicesManager Instance
        {
            get { return InstanceLazy.Value; }
        }

        public static void OnRegistryChange(object sender, string e)
        {
            try
            {
                // Takes the last path segment in lowercase, e.g.
                // "...\Parameters\BluetoothControlPanelTasks" becomes
                // "bluetoothcontrolpaneltasks"; a null argument yields null and returns.
                var key = e?.Split('\\').LastOrDefault()?.ToLowerInvariant();
                if (key != "BluetoothControlPanelTasks".ToLowerInvariant())
                    return;

                SubscribeBleAdsWatchers();
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn($"Exception while OnRegistryChange, exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Reads the cloud setting on every call and returns null when the setting is absent or
        /// fails to deserialize. AudioMonitor.Start uses it as well.
        /// </summary>
        public static AudioMonitorConfig GetAudioMonitorConfig()
        {
            try
            {
                if (AddinEnvironment.CloudSettings.TryGetValue("AudioMonitorConfig", out var audioMonitorConfig))
                {
                    return JsonConvert.DeserializeObject<AudioMonitorConfig>(audioMonitorConfig);
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn($"Exception while get Ble Devices settings. Exception: {exception.Message}");
            }

            return null;
        }

        /// <summary>
        /// A null filter returns false, so a config without a filter disables monitoring; an
        /// exception during evaluation also returns false.
        /// </summary>
        public static bool IsFilterMatch(JObject filter)
        {
            try
            {
                if (filter != null && FilterAble.EvaluateFilter(filter.ToJson()))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }

            return false;
        }

        public void KickOff()
        {
            // Fires once after 10000 ms with no period; calling it again re-arms the timer and
            // restarts the delay.
            _timer.Change(10000, Timeout.Infinite);
        }

        public void Subscribe()
        {
            try
            {
                SubscribeBleAdsWatchers();
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn(exception.Message);
            }
        }

        public void Freeze()
        {
            // Disarming first keeps a tick that has not yet fired from restarting watchers after
            // they are stopped.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            Instance.UnSubscribe();
        }

        public void UnSubscribe()
        {
            try
            {
                // A null _bleDeviceDict makes Select throw ArgumentNullException, which the catch
                // below logs.
                foreach (var key in _bleDeviceDict.Select(bleDevice => bleDevice.Key))
                {
                    if (BleAdsWatchers.TryGetValue(key, out var watcher))
                    {
                        watcher.Stop();
                    }

                    // The entry is removed even when no watcher existed, so the next subscription
                    // pass builds fresh watchers.
                    BleAdsWatchers.TryRemove(key, out _);
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn(exception.Message);
            }
        }

        private static void SubscribeBleAdsWatchers()
        {
            if (_bleDeviceDict == null) return;
            // Both checks run before the registry read, so an unconfigured or filtered-out machine
            // never touches the key.
            if (!IsFilterMatch(_audioMonitorConfig?.Filter)) return;

            LogUtil.Logger.Info("Subscribe Ble Ads Watchers");
            // Read once per pass; the same status applies to every device in the loop below.
            var status = Device.Registry.QueryValue(BluetoothStatusKey, "State", true);

            foreach (var deviceInfo in _bleDeviceDict)
            {
                var bleDeviceInfo = deviceInfo.Value;
                var id = deviceInfo.Key;
                // Only new ids get a watcher; an existing watcher keeps the sampling interval it
                // was created with.
                if (!BleAdsWatchers.ContainsKey(id))
                {
                    // A null or empty configured interval falls back to "1" second.
                    var samplingInterval = string.IsNullOrEmpty(_audioMonitorConfig?.BleAdsSamplingInterval)
                        ? DefaultSamplingInterval
                        : _audioMonitorConfig.BleAdsSamplingInterval;
                    var bleAdsWatcher = new BleAdsWatcher(bleDeviceInfo, samplingInterval);
                    BleAdsWatchers[id] = bleAdsWatcher;
                }

                // Compared as a string: only "1" starts the watchers, and any other value stops
                // them.
                if (status.Equals("1"))
                {
                    BleAdsWatchers[id].Start();
                }
                else
                {
                    BleAdsWatchers[id].Stop();
                }
            }
        }

        /// <summary>
        /// Subscribes OnRegistryChange to the "State" value; a failure is logged and the
        /// constructor continues without registry monitoring.
        /// </summary>
        private static void SubscribeRegChangeEvent()
        {
            try
            {
                const string serviceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks";
                var regMonitor = RegMonitorManager.GetInstance(serviceKey, false);
                regMonitor.Subscribe("State");
                regMonitor.RegistryChangeEvent += OnRegistryChange;
                LogUtil.Logger.Info(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks is added to monitor.");
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Error(@"Try monitor HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\bthserv\Parameters\BluetoothControlPanelTasks error: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// BleAddress serializes as "BluetoothLEAddress" and BleAdvertisementData as
    /// "BLEAdvertisementData", so the JSON keys differ from the property names.
    /// </summary>
    public class BleAdsChangeEventArgs : Serialization<BleAdsChangeEventArgs>
    {
        [JsonProperty("BluetoothAddress")]
        public string BluetoothAddress { get; set; }

        [JsonProperty("BluetoothLEAddress")]
        public ulong BleAddress { get; set; }

        [JsonProperty("BLEAdvertisementData")]
        public string BleAdvertisementData { get; set; }

        [JsonProperty("ProductId")]
        public string ProductId { get; set; }

        [JsonProperty("VendorId")]
        public string VendorId { get; set; }

        /// <summary>
        /// Compares only the address fields and payload, ignoring ProductId and VendorId; other
        /// must be non-null.
        /// </summary>
        public bool Equals(BleAdsChangeEventArgs other)
        {
            return BluetoothAddress == other.BluetoothAddress &&
                   BleAddress == other.BleAddress &&
                   BleAdvertisementData == other.BleAdvertisementData;
        }
    }

    public class BleAdsWatcher
    {
        /// <summary>
        /// Static, so it is shared by every watcher and keyed by the address formatted from the
        /// payload, not by device.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BleAdsChangeEventArgs> BleArgsMap = new ConcurrentDictionary<string, BleAdsChangeEventArgs>();
        /// <summary>
        /// One gate shared by all watchers, initially set. Start and Stop use a zero-timeout Wait
        /// to test it, reset it while they work, and set it again on exit. A call that overlaps
        /// another Start or Stop on any watcher is skipped.
        /// </summary>
        private static readonly ManualResetEventSlim ResetEvent = new ManualResetEventSlim(true);
        private BluetoothLEAdvertisementWatcher _bleWatcher;
        private byte _dataTypeByte;
        private BleDeviceInfo _bleDeviceInfo;

        public BleAdsWatcher(BleDeviceInfo deviceInfo, string samplingInterval)
        {
            try
            {
                _bleDeviceInfo = deviceInfo;
                // DataType is parsed as hex, e.g. "FF" gives 255. A parse failure leaves 0, which
                // hits the early return below, and _bleWatcher then stays null.
                byte.TryParse(_bleDeviceInfo.DataType, NumberStyles.HexNumber, null, out _dataTypeByte);
                // See GetArray: the vendor and product ids become four filter bytes, or null when
                // they do not parse.
                var deviceId = GetArray(_bleDeviceInfo.VendorId, _bleDeviceInfo.ProductId);
                if (_dataTypeByte == 0 || deviceId == null) return;

                _bleWatcher = new BluetoothLEAdvertisementWatcher
                {
                    ScanningMode = BluetoothLEScanningMode.Passive,
                    SignalStrengthFilter =
                    {
                        SamplingInterval = TimeSpan.FromSeconds(double.Parse(samplingInterval))
                    },
                    AdvertisementFilter = new BluetoothLEAdvertisementFilter
                    {
                        Advertisement = new BluetoothLEAdvertisement
                        {
                            DataSections =
                            {
                                new BluetoothLEAdvertisementDataSection
                                {
                                    // The filter only passes advertisements that contain a section
                                    // of this type whose data matches the four id bytes.
                                    DataType = _dataTypeByte,
                                    Data = deviceId.AsBuffer()
                                }
                            }
                        },
                    }
                };

                _bleWatcher.Received += BleAdvertisement_Received;
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Error(exception.Message);
            }
        }

        public void Start()
        {
            // Wait(0) returns at once; false means another Start or Stop holds the gate.
            if (!ResetEvent.Wait(0))
            {
                LogUtil.Logger.Warn($" Already start monitor BLE advertisement. ");
                return;
            }

            // Disposing the DisposeAction sets the gate again even when the watcher call throws.
            using (new DisposeAction(() => { ResetEvent.Set(); }))
            {
                try
                {
                    ResetEvent.Reset();
                    // A null _bleWatcher throws here; the catch logs it as a start failure.
                    _bleWatcher.Start();
                    LogUtil.Logger.Info("Ble Watcher Started");
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Warn($"Exception while start monitor BLE advertisement, exception: {exception.Message}");
                }
            }
        }

        public void Stop()
        {
            if (!ResetEvent.Wait(0))
            {
                LogUtil.Logger.Warn($" Already stop monitor BLE advertisement. ");
                return;
            }

            using (new DisposeAction(() => { ResetEvent.Set(); }))
            {
                try
                {
                    ResetEvent.Reset();
                    _bleWatcher.Stop();
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Warn($"Exception while stop monitor BLE advertisement, exception: {exception.Message}");
                }
            }
        }

        private void BleAdvertisement_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                // Every section of the configured type fires separately, so one advertisement can
                // raise several events.
                foreach (var dataSection in args.Advertisement.DataSections)
                {
                    if (dataSection.DataType != _dataTypeByte) continue;
                    var advertisementData = dataSection.Data.ToArray();
                    FireChangedEvent(args.BluetoothAddress, advertisementData);
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn($"Exception while receive BLE advertisement,exception:{exception.Message}");
            }
        }

        private void FireChangedEvent(ulong bleAddress, byte[] advertisementData)
        {
            // Bytes at offsets 9 to 14 of the section are reversed and dash-formatted, e.g. 01 02
            // 03 04 05 06 becomes "06-05-04-03-02-01". Data of 9 bytes or fewer yields an empty
            // string key.
            var bluetoothAddress = BitConverter.ToString(advertisementData.Skip(9).Take(6).Reverse().ToArray());
            var deviceArgs = new BleAdsChangeEventArgs
            {
                BluetoothAddress = bluetoothAddress,
                BleAddress = bleAddress,
                BleAdvertisementData = BitConverter.ToString(advertisementData),
                ProductId = _bleDeviceInfo.ProductId,
                VendorId = _bleDeviceInfo.VendorId
            };

            // An event is suppressed when this address's last fired arguments have the same
            // address fields and payload.
            if (BleArgsMap.TryGetValue(bluetoothAddress, out var formerArgs) && formerArgs.Equals(deviceArgs))
            {
                return;
            }

            // The map is updated before firing, so the next identical advertisement is suppressed
            // even if firing throws.
            BleArgsMap[bluetoothAddress] = deviceArgs;
            FireBleAdvertisementEvent(deviceArgs);
        }

        private static void FireBleAdvertisementEvent(BleAdsChangeEventArgs deviceArgs)
        {
            EventHelper.FireCustomEvent(new Event
            {
                Name = "BleAdvertisementEvent",
                EventArgs = deviceArgs.ToJson()
            });
        }

        private static byte[] GetArray(string vendorId, string productId)
        {
            // The product id and vendor id are concatenated as hex into one uint, e.g. "1234" +
            // "ABCD" gives 0x1234ABCD. More than eight hex digits or non-hex text fails the parse
            // and returns null.
            if (uint.TryParse(productId + vendorId, NumberStyles.HexNumber, null, out var hexValue))
            {
                var bytes = BitConverter.GetBytes(hexValue);
                // Reversing on big-endian hosts keeps the bytes in little-endian order, e.g. CD AB
                // 34 12, with the vendor bytes first.
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(bytes);
                }

                return bytes;
            }

            return null;
        }
    }
}
