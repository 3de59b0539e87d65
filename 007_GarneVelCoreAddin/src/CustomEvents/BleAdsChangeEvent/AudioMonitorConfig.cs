using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent
{
    /// <summary>
    /// The cloud setting "AudioMonitorConfig": the filter that switches audio and BLE monitoring on,
    /// the BLE devices to watch, and the sampling interval in seconds.
    /// </summary>
    public class AudioMonitorConfig
    {
        [JsonProperty("Filter")]
        public JObject Filter { get; set; }

        [JsonProperty("BluetoothDevices")]
        public List<BleDeviceInfo> BluetoothDevices { get; set; }

        [JsonProperty("BleAdsSamplingInterval")]
        public string BleAdsSamplingInterval { get; set; }
    }

    /// <summary>
    /// One BLE device: the advertisement data type and the vendor and product ids, as hex text.
    /// </summary>
    public class BleDeviceInfo
    {
        [JsonProperty("DataType")]
        public string DataType { get; set; }

        [JsonProperty("VendorId")]
        public string VendorId { get; set; }

        [JsonProperty("ProductId")]
        public string ProductId { get; set; }

        /// <summary>
        /// The key of the device among the watchers, e.g. "FF:17EF:60A0".
        /// </summary>
        public override string ToString()
        {
            return $"{DataType}:{VendorId}:{ProductId}";
        }
    }
}
