using System;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// Think and gaming machines, whose own software drives the display colour, by their SMBIOS
    /// family name.
    /// </summary>
    public static class MachineInfoAgent
    {
        public static bool IsThinkOrGaming()
        {
            string family = Evritra.VantageService.Utilities.DeviceInformation.Device.Smbios.Family ?? string.Empty;
            return family.StartsWith("Think", StringComparison.OrdinalIgnoreCase)
                || family.IndexOf("Gaming", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
