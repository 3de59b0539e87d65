namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// Machines allowed to use the Intel CUI service: the SMBIOS family names listed in the cloud
    /// setting "EyeCareModeAllowList" (a JSON array).
    /// </summary>
    public static class MachineAllowList
    {
        public static bool IsMachineInAllowList()
        {
            return WhiteList.IsFamilyListed("EyeCareModeAllowList");
        }
    }
}
