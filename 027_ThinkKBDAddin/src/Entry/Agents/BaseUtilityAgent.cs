/*
 * Wraps each BaseUtilityAPI call in an instance method that returns true only when the call gives
 * BaseUtilErrorCode.SUCCESS, and false for any other code or for any exception. Results come back
 * through ref parameters. Except in GetKeyboardVersion, these are handed straight to the API, so
 * after a false result they hold whatever the API left there, which may be the caller's own value.
 * The class keeps no state, and FnCtrlAgent and FnStateAgent create a fresh instance for each
 * call. Exceptions are swallowed, so at this level a thrown native error looks the same as a
 * non-success code.
 */
using System;

namespace ThinkKBDAddin.Entry.Agents
{
    class BaseUtilityAgent
    {
        private const uint KBDVERSIONCS16 = 0x00001600;
        private const uint KBDVERSIONRETRO = 0x00000000;

        public BaseUtilityAgent()
        {

        }

        /// <summary>
        /// strDirectory is passed to the API as it stands; read it only after a true result.
        /// </summary>
        public bool GetRainbowDllInstallDirectory(ref string strDirectory)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.GetRainbowDllInstallDirectory(ref strDirectory) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        public bool GetAppSelDlgInstallPath(ref string strInstallPath)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.GetAppSelDlgInstallPath(ref strInstallPath) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }
            }
            catch (Exception)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// options receives the raw layout bit field from the API; no masking is done here.
        /// </summary>
        public bool GetKBDLayoutOptions(ref uint options)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.GetKeyboardLayoutOptions(ref options) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// state receives the raw Fn bit field that FnStateAgent decodes; the same word carries
        /// both the current flags in its low bits and the capability flags in its high bits.
        /// </summary>
        public bool GetFunctionState(ref uint state)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.GetFunctionState(ref state) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        public bool GetKeyboardVersion(ref uint state)
        {
            bool bRet = false;

            try
            {
                // Unlike the other getters, this one reads into a local preset to uint.MaxValue
                // and copies it to state only on SUCCESS, so a failed call leaves the caller's
                // state untouched.
                uint version = uint.MaxValue;
                if (BaseUtilityAPI.GetKeyboardVersion(ref version) == BaseUtilErrorCode.SUCCESS)
                {
                    state = version;
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }
        /// <summary>
        /// False does not separate a file that is not executable from a call that failed or threw.
        /// </summary>
        public bool IsExecutable(string fileName)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.IsExecutable(fileName) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// bReboot is written by the API, so the caller learns in the same call whether a restart
        /// is needed before the change takes effect.
        /// </summary>
        public bool SelectPrimaryFunction(bool bEnable, ref bool bReboot)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.SelectPrimaryFunction(bEnable, ref bReboot) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// FnCtrlAgent.SetFnKeyLocation calls this with a temporary and copies bReboot back to its
        /// caller only when this returns true.
        /// </summary>
        public bool SetFnKeyLocation(bool bLocation, ref bool bReboot)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.SetFnKeyLocation(bLocation, ref bReboot) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        public bool GetFnKeyLocation(ref bool bLocation)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.GetFnKeyLocation(ref bLocation) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }
        /// <summary>
        /// This wraps GetFnAsCtrlState. The one value carries the on bit 0x1 and the capability bit
        /// 0x10000, which FnCtrlAgent masks apart; for example, 0x10001 means capable and on.
        /// </summary>
        public bool GetFnAsCtrlSetting(ref uint value)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.GetFnAsCtrlState(ref value) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// value is forwarded unchanged, and it is not checked against the capability bit.
        /// </summary>
        public bool SetFnAsCtrlSetting(uint value)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.SetFnAsCtrl(value) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        public bool EnableFnSticky(bool bEnable)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.EnableFnSticky(bEnable) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        public bool LockFnLock(bool bLock)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.LockFnLock(bLock) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// true only means the API returned SUCCESS for the request.
        /// </summary>
        public bool RestartMachine()
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.RestartMachine() == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// This is the only wrapper that logs its exception, as a warning carrying the message,
        /// before it returns false.
        /// </summary>
        public bool GetShadowConfig(ref uint config)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.GetShadowConfig(ref config) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }
            }
            catch (Exception ex)
            {
                bRet = false;
                Evritra.VantageService.Utilities.LogUtil.Logger.Warn("GetShadowConfig thrown exception. Ex:" + ex.Message);
            }

            return bRet;
        }

        /// <summary>
        /// Both flags go in one call, so the Windows and application password settings are always
        /// sent together.
        /// </summary>
        public bool EnablePasswordPrivacy(bool bWindowsPwd, bool bApplicationPwd)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.EnablePasswordPrivacy(bWindowsPwd, bApplicationPwd) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// level is forwarded unchanged; no range check is made here.
        /// </summary>
        public bool SetShadowLevel(uint level)
        {
            bool bRet = false;

            try
            {
                if (BaseUtilityAPI.SetShadowLevel(level) == BaseUtilErrorCode.SUCCESS)
                {
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

    }
}
