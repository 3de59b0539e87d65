/*
 * RequestDispatcher routes both of these smart-gesture commands to
 * SmartGestureResponder.HandleCommand.
 */
namespace Evritra.ImController.Contracts.SystemManagement.SmartGesture
{
    public class ContractConstants
    {
        public const string ContractName = "SystemManagement.SmartGesture";

        public const string GetSettings = "Get-AllSettings";

        public const string SetSettings = "Set-Settings";

    }
}
