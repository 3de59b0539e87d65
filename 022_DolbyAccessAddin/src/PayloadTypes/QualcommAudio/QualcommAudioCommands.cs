/*
 * Holds the Qualcomm audio contract name and its command strings, whose get and set commands name
 * a status rather than a mode.
 */
namespace DolbyAccessAddin.PayloadTypes.QualcommAudio
{
    public static class QualcommAudioCommands
    {
        public const string ContractName = "Qualcomm.Audio";
        public const string GetCapability = "Get-Capability";
        public const string GetStatus = "Get-Status";
        public const string SetStatus = "Set-Status";
    }
}
