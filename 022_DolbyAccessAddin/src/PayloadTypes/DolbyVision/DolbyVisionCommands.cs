/*
 * Holds the Dolby Vision contract name and the command strings used with it.
 */
namespace DolbyAccessAddin.PayloadTypes.DolbyVision
{
    public static class DolbyVisionCommands
    {
        public const string ContractName = "DolbyAccess.Vision";
        /// <summary>
        /// Same text as the capability command of the other contracts, so this string alone does
        /// not identify the contract.
        /// </summary>
        public const string GetCapability = "Get-Capability";
        public const string GetActiveMode = "Get-ActiveMode";
        public const string SetActiveMode = "Set-ActiveMode";
    }
}
