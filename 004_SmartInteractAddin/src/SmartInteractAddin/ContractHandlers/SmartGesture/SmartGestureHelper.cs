namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using Windows.ApplicationModel;
    using Windows.Management.Deployment;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;
    using Newtonsoft.Json;
    using Evritra.ImController.Contracts.SystemManagement.SmartGesture;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities;
    using LogUtil = Evritra.VantageService.Utilities.LogUtil;

    /// <summary>
    /// Static helpers that check whether a package family is installed in an accepted version, and
    /// match the SMBIOS family name against the cloud allowlists.
    /// </summary>
    public class SmartGestureHelper
    {
        /// <summary>
        /// The no error
        /// </summary>
        private const int NOERROR = 0;

        /// <summary>
        /// The errorinsufficientbuffer
        /// </summary>
        private const int ERRORINSUFFICIENTBUFFER = 122;

        /// <summary>
        /// The errorinvalidflags
        /// </summary>
        private const int ERRORINVALIDFLAGS = 1004;

        /// <summary>
        /// WTSs the get active console session identifier.
        /// </summary>
        /// <returns>Uint.</returns>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// WTSs the query session information.
        /// </summary>
        /// <param name="hServer">The h server.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="wtsInfoClass">The wts information class.</param>
        /// <param name="ppBuffer">The pp buffer.</param>
        /// <param name="pBytesReturned">The p bytes returned.</param>
        /// <returns>Bool.</returns>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        /// <summary>
        /// sid name use
        /// </summary>
        private enum SID_NAME_USE
        {
            /// <summary>
            /// sid type user
            /// </summary>
            SidTypeUser = 1,
            /// <summary>
            /// sid type group
            /// </summary>
            SidTypeGroup,
            /// <summary>
            /// sid type domain
            /// </summary>
            SidTypeDomain,
            /// <summary>
            /// sid type alias
            /// </summary>
            SidTypeAlias,
            /// <summary>
            /// sid type well known group
            /// </summary>
            SidTypeWellKnownGroup,
            /// <summary>
            /// sid type deleted account
            /// </summary>
            SidTypeDeletedAccount,
            /// <summary>
            /// sid type invalid
            /// </summary>
            SidTypeInvalid,
            /// <summary>
            /// sid type unknown
            /// </summary>
            SidTypeUnknown,
            /// <summary>
            /// sid typecomputer
            /// </summary>
            SidTypeComputer
        }

        /// <summary>
        /// The vantage family name
        /// </summary>
        public static string VantageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        /// <summary>
        /// wts info class
        /// </summary>
        private enum WTS_INFO_CLASS
        {

        /// <summary>
        /// The wtsinitial program
        /// </summary>
        WTSInitialProgram,
        /// <summary>
        /// The wts application name
        /// </summary>
        WTSApplicationName,
        /// <summary>
        /// The wtsworking directory
        /// </summary>
        WTSWorkingDirectory,
        /// <summary>
        /// The WTSOE mid
        /// </summary>
        WTSOEMId,
        /// <summary>
        /// The WTS session identifier
        /// </summary>
        WTSSessionId,
        /// <summary>
        /// The WTS user name
        /// </summary>
        WTSUserName,
        /// <summary>
        /// The wts win station name
        /// </summary>
        WTSWinStationName,
        /// <summary>
        /// The WTS domain name
        /// </summary>
        WTSDomainName,
        /// <summary>
        /// The wts connect state
        /// </summary>
        WTSConnectState,
        /// <summary>
        /// The wts client build number
        /// </summary>
        WTSClientBuildNumber,
        /// <summary>
        /// The wts client name
        /// </summary>
        WTSClientName,
        /// <summary>
        /// The wts client directory
        /// </summary>
        WTSClientDirectory,
        /// <summary>
        /// The wts client product identifier
        /// </summary>
        WTSClientProductId,
        /// <summary>
        /// The wts client hardware identifier
        /// </summary>
        WTSClientHardwareId,
        /// <summary>
        /// The wts client address
        /// </summary>
        WTSClientAddress,
        /// <summary>
        /// The wts client display
        /// </summary>
        WTSClientDisplay,
        /// <summary>
        /// The wts client protocol type
        /// </summary>
        WTSClientProtocolType,
        /// <summary>
        /// The wts idle time
        /// </summary>
        WTSIdleTime,
        /// <summary>
        /// The wts logon time
        /// </summary>
        WTSLogonTime,
        /// <summary>
        /// The wts incoming bytes
        /// </summary>
        WTSIncomingBytes,
        /// <summary>
        /// The wts outgoing bytes
        /// </summary>
        WTSOutgoingBytes,
        /// <summary>
        /// The wts incoming frames
        /// </summary>
        WTSIncomingFrames,
        /// <summary>
        /// The wts outgoing frames
        /// </summary>
        WTSOutgoingFrames,
        /// <summary>
        /// The wts client information
        /// </summary>
        WTSClientInfo,
        /// <summary>
        /// The wts session information
        /// </summary>
        WTSSessionInfo,
        /// <summary>
        /// The wts session information ex
        /// </summary>
        WTSSessionInfoEx,
        /// <summary>
        /// The wts configinfo
        /// </summary>
        WTSConfigInfo,
        /// <summary>
        /// The wts validation information
        /// </summary>
        WTSValidationInfo,
        /// <summary>
        /// The WTS session address V4
        /// </summary>
        WTSSessionAddressV4,
        /// <summary>
        /// The wts is remote session
        /// </summary>
        WTSIsRemoteSession
        }

        /// <summary>
        /// lookups the name of the account.
        /// </summary>
        /// <param name="lpSystemName">Name of the lp system.</param>
        /// <param name="lpAccountName">Name of the lp account.</param>
        /// <param name="sid">The sid.</param>
        /// <param name="cbSid">The cb sid.</param>
        /// <param name="referencedDomainName">Name of the referenced domain.</param>
        /// <param name="cchReferencedDomainName">Name of the cch referenced domain.</param>
        /// <param name="peUse">The pe use.</param>
        /// <returns>Bool.</returns>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupAccountName(string lpSystemName, string lpAccountName,
        [MarshalAs(UnmanagedType.LPArray)] byte[] sid, ref uint cbSid, StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        /// <summary>
        /// WTSs the free memory.
        /// </summary>
        /// <param name="memory">The memory.</param>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("wtsapi32.dll", ExactSpelling = true)]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Converts the sid to string sid.
        /// </summary>
        /// <param name="pSID">The p sid.</param>
        /// <param name="ptrSid">The PTR sid.</param>
        /// <returns>Bool.</returns>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
        [MarshalAs(UnmanagedType.LPArray)] byte[] pSID,
        out IntPtr ptrSid);

        /// <summary>
        /// locals the free.
        /// </summary>
        /// <param name="hMem">The h mem.</param>
        /// <returns>IntPtr.</returns>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// UIs the install check.
        /// </summary>
        /// <param name="packageName">Name of the package.</param>
        /// <returns>Bool.</returns>
        public static bool UIInstallCheck(string packageName)
        {
            // Any exception from the package lookup is logged and ends as false, so a failed
            // lookup looks the same as "not installed".
            try
            {
                var packageManager = new PackageManager();
                // An empty user SID asks for the packages of the account this process runs as.
                // Several versions of one family can come back, and each is checked in turn.
                IEnumerable<Package> packages = packageManager.FindPackagesForUser(string.Empty, packageName);

                foreach (Package appPackage in packages)
                {
                    // Packages whose status does not verify are skipped, and the loop moves on to
                    // the next one.
                    if (appPackage.Status.VerifyIsOK())
                    {
                        LogUtil.Logger.Info($"Current UI version: {appPackage.Id.Version.Major}.{appPackage.Id.Version.Minor}.{appPackage.Id.Version.Build}");

                        // The version gate applies only to the companion family, compared
                        // ordinally and case-sensitively. Any other family name passes with its
                        // first verified package.
                        if (string.Compare(packageName, VantageFamilyName) == 0)
                        {
                            ushort major = appPackage.Id.Version.Major;
                            ushort minor = appPackage.Id.Version.Minor;
                            // Accepted range: major 10 to 20 with minor 2202 or more. For example,
                            // 10.2202.x and 20.5000.x pass, 10.2201.x fails, and 21.3000.x falls
                            // through to the 0.0.0 check below and fails.
                            if ((major >= 10) && (major <= 20))
                            {
                                if (minor >= 2202)
                                {
                                    return true;
                                }

                                // Moving to the next package instead of returning false lets
                                // another installed version still qualify.
                                continue;
                            }

                            // Version 0.0.0 is also accepted. The revision number is never looked
                            // at.
                            if (major == 0 && minor == 0 && appPackage.Id.Version.Build == 0)
                            {
                                return true;
                            }

                            continue;
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Info level, and the method then returns false.
                LogUtil.Logger.Info("UIInstallCheck failed:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Determines whether [is device match] [the specified touchsupport].
        /// </summary>
        /// <param name="touchsupport">The touchsupport.</param>
        /// <param name="tofsupport">The tofsupport.</param>
        public static void IsDeviceMatch(ref int touchsupport, ref int tofsupport)
        {
            // The ref flags are only ever set to 1 on a match, never reset. On no match or any
            // failure, the caller's incoming values stay as they were.
            try
            {
                // The SMBIOS family string is the only key matched against both allowlists.
                string productName_whitelistStr = Evritra.VantageService.Utilities.DeviceInformation.Device.Smbios.Family;
                LogUtil.Logger.Info("Family name is " + productName_whitelistStr);
                // A problem with the setting, its JSON, or a null result from deserializing fails
                // at or just after this line. It is caught at the end, so neither list is checked.
                SGWhiteList whitelist = JsonConvert.DeserializeObject<SGWhiteList>(AddinEnvironment.CloudSettings["SmartGesture"]);
                // Each list may be missing independently. A null list just leaves its flag
                // unchanged.
                if (whitelist.TouchWhiteList != null)
                {
                    foreach (Item item in whitelist.TouchWhiteList)
                    {
                        // Matching is case-insensitive under the current culture, and the first
                        // match stops the search. An item with a null Set throws, which also skips
                        // the air-gesture list below.
                        if (item.Set.Contains(productName_whitelistStr, StringComparer.CurrentCultureIgnoreCase))
                        {
                            touchsupport = 1;
                            break;
                        }
                    }
                }

                // Checked independently of the touch list. A device can match one list, both
                // lists, or neither.
                if (whitelist.TofWhiteList != null)
                {
                    foreach (Item item in whitelist.TofWhiteList)
                    {
                        if (item.Set.Contains(productName_whitelistStr, StringComparer.CurrentCultureIgnoreCase))
                        {
                            tofsupport = 1;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("IsDeviceMatch failed:" + ex.Message);
            }
        }
    }
}
