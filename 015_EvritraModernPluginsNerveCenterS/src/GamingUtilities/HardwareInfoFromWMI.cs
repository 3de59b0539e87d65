using System;
using System.Linq;
using System.Management;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.GamingUtilities
{
    /// <summary>
    /// Hardware facts from WMI: the chassis type (Win32_SystemEnclosure) and the gaming features of
    /// the firmware's game-zone WMI class (root\WMI). Where WMI or the class is missing, the
    /// feature counts as absent.
    /// </summary>
    public class HardwareInfoFromWMI
    {
        private static readonly int[] DesktopChassisTypes = { 3, 4, 5, 6, 7, 13, 15, 16, 24, 35 };

        public static bool IsDesktop()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
                {
                    return searcher.Get().Cast<ManagementObject>()
                        .Any(enclosure => ((ushort[])enclosure["ChassisTypes"] ?? new ushort[0]).Any(type => DesktopChassisTypes.Contains(type)));
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "IsDesktop: " + e.Message);
                return false;
            }
        }

        public static bool IsLiteGaming() => GameZoneMethod("IsLiteGaming", null) > 0;

        public bool IsSupportLedSwitchButton() => GameZoneMethod("IsSupportLedSwitchButton", null) > 0;

        public bool IsSupportGameRecordButton() => GameZoneMethod("IsSupportGameRecordButton", null) > 0;

        public bool SetLightingControlOwner(int owner) => GameZoneMethod("SetLightingControlOwner", owner) >= 0;

        /// <summary>Calls a method of the game-zone class; its Data output, or -1 where it can't be called.</summary>
        private static int GameZoneMethod(string method, int? data)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM EVRITRA_GAMEZONE_DATA"))
                {
                    foreach (ManagementObject zone in searcher.Get())
                    {
                        ManagementBaseObject input = null;
                        if (data != null)
                        {
                            input = zone.GetMethodParameters(method);
                            input["Data"] = data.Value;
                        }
                        return Convert.ToInt32(zone.InvokeMethod(method, input, null)["Data"]);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "{0}: {1}", method, e.Message);
            }
            return -1;
        }
    }
}
