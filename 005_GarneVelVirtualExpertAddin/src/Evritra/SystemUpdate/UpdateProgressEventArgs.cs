/*
 * Serializable event arguments for update progress: a stage plus downloaded and total byte counts.
 * The counts are unsigned 64-bit values, so they cannot be negative.
 */
using System;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.SystemUpdate
{
    public class UpdateProgressEventArgs : Serialization<UpdateProgressEventArgs>
    {
        [JsonProperty(ItemConverterType = typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Stage UpdateStage { get; set; }
        public UInt64 TotalBytesToDownload { get; set; }
        public UInt64 TotalBytesDownloaded { get; set; }
    }
}
