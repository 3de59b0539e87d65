/*
 * Sends control requests as custom service commands to the Windows service named LITSSvc, and
 * writes a per-user flag that turns off the ultra-performance toast. The two setters return 0 on
 * success and 1 when opening the service or sending the command throws. SetMMCSetting also returns
 * 2 for an unknown mode.
 */
using Microsoft.Win32;
using System;
using System.ServiceProcess;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin
{
    public class SetITSSetting
    {
        #region Constants
        const string ITS_SERVICE_NAME = "LITSSvc";
        /// <summary>
        /// IOCTL Function codes for LITSDrv
        /// </summary>
        private const Int32 ITSDRV_CONTROL_CODE_ENABLE_CQL_TIO = 135;//CQL/TIO GET/SET
        /// <summary>
        /// Windows delivers custom control codes to a service only in the range 128 to 255, and all
        /// five values here lie in it.
        /// </summary>
        private const Int32 ITSDRV_CONTROL_CODE_DISBALE_CQL_TIO = 134;//CQL/TIO GET/SET
        private const Int32 ITSDRV_CONTROL_CODE_SET_MMC_COOL = 146; //MMC Cool 
        private const Int32 ITSDRV_CONTROL_CODE_SET_MMC_OPTIMIZED = 147;//MMC Optimize 
        private const Int32 ITSDRV_CONTROL_CODE_SET_MMC_PERFORMANCE = 148;//MMC Performance
      
        #endregion

        public Int32 SetCQLTIOToggleSetting(string setting)
        {
            int errorCode = 0;
            ServiceController service = null;
            try
            {
                // Convert.ToBoolean accepts "true" or "false" in any case. null becomes false and
                // sends the disable code, while text such as "on" throws and returns 1.
                bool isCQLTIOToggleOn = Convert.ToBoolean(setting);
                service = new ServiceController(ITS_SERVICE_NAME);
                if (isCQLTIOToggleOn)
                {
                    service.ExecuteCommand(ITSDRV_CONTROL_CODE_ENABLE_CQL_TIO);
                }
                else
                {
                    service.ExecuteCommand(ITSDRV_CONTROL_CODE_DISBALE_CQL_TIO);
                }
            }
            catch
            {
                errorCode = 1;
            }
            finally
            {
                // Closing in finally releases the controller handle on every path, including after
                // a failed command.
                if (service != null)
                {
                    service.Close();
                }
            }
            return errorCode;
        }

        public Int32 SetMMCSetting(string setting)
        {
            int errorCode = 0;
            ServiceController service = null;
            try
            {
                service = new ServiceController(ITS_SERVICE_NAME);

                // Case-sensitive match: "Cool" sends 146, while "cool" or null falls through to
                // code 2 and no command is sent.
                if (setting == SmartSenseContractConstants.Get.szCool)
                {
                    service.ExecuteCommand(ITSDRV_CONTROL_CODE_SET_MMC_COOL);
                }
                else if (setting == SmartSenseContractConstants.Get.szOptimized)
                {
                    service.ExecuteCommand(ITSDRV_CONTROL_CODE_SET_MMC_OPTIMIZED);
                }
                else if (setting == SmartSenseContractConstants.Get.szPerformance)
                {
                    service.ExecuteCommand(ITSDRV_CONTROL_CODE_SET_MMC_PERFORMANCE);
                }
                else
                {
                    errorCode = 2;
                }

            }
            catch
            {
                errorCode = 1;
            }
            finally
            {
                if (service != null)
                {
                    service.Close();
                }
            }
            return errorCode;
        }

        public void disableUltraPerformanceToast()
        {
            RegistryKey regKey = null;
            try
            {
                // CreateSubKey opens the key under HKEY_CURRENT_USER, creating it if needed. Any
                // failure, including a null result, leaves the value unwritten, and the caller is
                // not told.
                regKey = Registry.CurrentUser.CreateSubKey(SmartSenseContractConstants.Get.registry_path_addin_data);
                if (regKey == null)
                    return;
                // An int argument is stored as a REG_DWORD with value 1.
                regKey.SetValue("DisableUPToast", 1);
            }
            catch
            {
            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
        }
    }
}
