/*
 * Holds the contract and command names that RequestDispatcher uses as dictionary keys to route
 * precision-touchpad requests. The support query uses a separate contract name,
 * ContractNameSupport, which the dispatcher's map does not include.
 */
namespace Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad
{
    public class ContractConstants
    {
        public const string ContractName = "SystemManagement.PrecisionTouchPad";

        public const string GetSettings = "Get-PrecisionTouchPad";

        public const string SetSettings = "Set-PrecisionTouchPad";

        public const string GetSettingsSystemChange = "Get-PrecisionTouchPadOnSystemChange";

        public const string ContractNameSupport = "SystemManagement.WMI";

        public const string GetSupport = "Get-PrecisionTouchPadSupport";
    }
}
