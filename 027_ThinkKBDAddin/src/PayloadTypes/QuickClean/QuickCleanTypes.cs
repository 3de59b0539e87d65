using Newtonsoft.Json;

namespace ThinkKBDAddin.PayloadTypes.QuickClean
{
    /// <summary>
    /// One answer of the QuickClean contract: the command name as key and the agent's value as
    /// text.
    /// </summary>
    public class Capability
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// A Set request: the key names the command and the value carries its argument as text.
    /// </summary>
    public class CapabilityRequest
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// The contract and command names that RequestDispatcher routes and that the handlers put in
    /// the Capability key.
    /// </summary>
    public sealed class QuickCleanConstants
    {
        private static QuickCleanConstants _contractConstants;

        public string ContractName { get; } = "SystemManagement.QuickClean";
        public string CommandName_GetLockState { get; } = "Get-LockState";
        public string CommandName_GetTimeRemaining { get; } = "Get-TimeRemaining";
        public string CommandName_SetLockTime { get; } = "Set-LockTime";

        public static QuickCleanConstants Get
        {
            get
            {
                if (_contractConstants == null)
                {
                    _contractConstants = new QuickCleanConstants();
                }
                return _contractConstants;
            }
        }
    }
}
