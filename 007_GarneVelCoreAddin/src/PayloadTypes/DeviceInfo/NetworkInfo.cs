/*
 * Newtonsoft payload describing one network connection: WLAN flag, security strings, connectivity
 * level, signal bars, category, link speed and transfer rates. FromJson reads it, and ToString and
 * ToJson return identical JSON. Missing string keys stay null, and missing numeric keys stay 0.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class NetworkInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isWlan")]
        public bool IsWlan { get; set; }

        [JsonProperty("authenticationType")]
        public string AuthenticationType { get; set; }

        [JsonProperty("encryptionType")]
        public string EncryptionType { get; set; }

        [JsonProperty("connectivityLevel")]
        public string ConnectivityLevel { get; set; }

        /// <summary>
        /// Nullable, so a connection without a signal reading is written as null instead of 0.
        /// </summary>
        [JsonProperty("signalBars")]
        public byte? SignalBars { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("speed")]
        public long Speed { get; set; }

        /// <summary>
        /// Keys here end in "Bps", while NetworkAdapterInfo's same-named properties use "KBps"
        /// keys. Values from the two types are not directly interchangeable.
        /// </summary>
        [JsonProperty("downloadSpeedBps")]
        public double DownloadSpeed { get; set; }

        [JsonProperty("uploadSpeedBps")]
        public double UploadSpeed { get; set; }

        public static NetworkInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<NetworkInfo>(jsonPayload);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
