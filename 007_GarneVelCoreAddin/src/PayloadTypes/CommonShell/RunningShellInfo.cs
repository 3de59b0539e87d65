using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.CommonShell
{
    /// <summary>
    /// The shell that is running now, as it last reported itself through Set-RunningShellInfo.
    /// </summary>
    public class RunningShellInfo : Serialization<RunningShellInfo>
    {
        [JsonProperty("shellName")]
        public string ShellName { get; set; }

        [JsonProperty("shellVersion")]
        public string ShellVersion { get; set; }

        [JsonProperty("processId")]
        public int ProcessId { get; set; }
    }
}
