/*
 * Holds the Dolby Voice contract name and its capability, get-mode and set-mode command strings as
 * constants.
 */
namespace DolbyAccessAddin.PayloadTypes.DolbyVoice
{
    public static class DolbyVoiceCommands
    {
        public const string ContractName = "DolbyAccess.Voice";
        public const string GetCapability = "Get-Capability";
        public const string GetMode = "Get-Mode";
        public const string SetMode = "Set-Mode";
    }
}
