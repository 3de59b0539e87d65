/*
 * Runs the system-update service behind a command contract. Constructing an agent starts a message
 * pump that sends suspend and resume events to this instance's handlers. It then builds the defer,
 * schedule, schedule-XML and active-hours helpers through factory methods and runs the migration
 * search-and-install check. Requests are answered through process-wide singletons: USBDevInfo for
 * docks, EnvironmentManager for metrics, and UpdateHistoryRecorder, PluginDataBase and DataBase
 * for history. Each history request writes to these stores and then returns a freshly read record
 * through GetUpdateRecord, so callers always get the post-change state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.Utilities.Services.SystemContext.Settings;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.PayloadTypes;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities.Impersonate;
using Newtonsoft.Json;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvt.DataTypes;
using Tvt.Util;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        // MessageBox flags.
        private const int MB_DEFAULT_DESKTOP_ONLY = 0x00020000;

        // MessageBox constants.
        private const int MB_OK = 0x0;
        /// <summary>
        /// Win32 MessageBox style bits, which are OR-ed into one style value, for example
        /// MB_OKCANCEL | MB_ICONWARNING gives 0x31.
        /// </summary>
        private const int MB_OKCANCEL = 0x1;
        private const int MB_ICONWARNING = 0x30;
        private const int MB_YESNO = 0x04;
        /// <summary>
        /// Win32 MessageBox return codes: IDYES is returned for the Yes button and IDOK for the OK
        /// button.
        /// </summary>
        private const int IDYES = 6;
        private const int IDOK = 1;

        private SystemUpdateAgent.getAvailableUpdatesDelegate _getavailableupdatesdelegate;
        private SystemUpdateAgent.downloadAndinstallDelegate _downloadandinstalldelegate;
        /// <summary>
        /// These four helpers are readonly and are each assigned exactly once, by the factory calls
        /// in the constructor.
        /// </summary>
        private readonly DeferUpdatesAgent _DeferUpdatesAgent;
        private readonly ScheduleUpdateBaseAgent _ScheduleUpdateAgent;
        private readonly IScheduleUpdateXMLReader _ScheduleUpdateXMLReader;
        private readonly IScheduleUpdateActiveHours _ScheduleUpdateActiveHours;
        private const string UAP_FAMILYNAME = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string UAP_FAMILYNAME_BETA = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
        private const string UAP_VANTAGE_LE_FAMILYNAME = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        private const string CURRENT_UAP_NAME = "Evritra Vantage";
        private const string CURRENT_LE_UAP_NAME = "Evritra Commercial Vantage";
        public const string CURRENT_BAIYING_APP_NAME = "联想百应";

        private const string OLD_UAP_NAME = "Evritra Companion";

        private const string PRELOAD_TAG_BAIYING = "Baiying";
        private const string PRELOAD_TAG_CONSUMER = "Consumer";
        private const string PRELOAD_TAG_COMMERCIAL = "Commercial";

        public const string CURRENT_LDM_NAME = "Evritra Device Manager";
        public const string CURRENT_BAIYING_NAME = "Baiying";

        /// <summary>
        /// Client IDs share their text with the preload tags and display names above, for example
        /// CLIENTID_LDM and CURRENT_LDM_NAME hold the same string, so comparisons between them
        /// match.
        /// </summary>
        public const string CLIENTID_BAIYING = "Baiying";
        public const string CLIENTID_CONSUMER = "Consumer";
        public const string CLIENTID_COMMERCIAL = "Commercial";
        public const string CLIENTID_LDM = "Evritra Device Manager";

        /// <summary>
        /// Declares the WinINet InternetGetConnectedState call, which returns true when the machine
        /// has an internet connection and writes the connection flags to the out argument. The
        /// search-path attribute restricts loading of wininet.dll to the System32 directory.
        /// </summary>
        [DllImport("wininet.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        /// <summary>
        /// The pump is started first, then the helpers are created, and the migration check runs
        /// last, once all four helper fields are set.
        /// </summary>
        public SystemUpdateAgent()
        {
            try
            {
                //create message processing manager thread and start it
                messagePumpManager.StartMessagePump(new OnSystemSuspendDelegate(this.HandleSuspendEvent), new OnSystemResumeDelegate(this.HandleResumeEvent));
                _DeferUpdatesAgent = CreateDeferAgent();
                _ScheduleUpdateAgent = CreateScheduleAgent();
                _ScheduleUpdateXMLReader = CreateScheduleXMLReader();
                _ScheduleUpdateActiveHours = CreateScheduleUpdateActiveHours();

                CheckAndRunSearchAndInstall_FromPluginMigration();
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception that carries only the inner
                // message, so the original exception type and stack trace do not reach the caller.
                throw new Exception("Exception while creating an System Update Agent. Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Static, so the value is shared by every agent instance rather than held per object.
        /// </summary>
        public static bool IsReportProgress
        {
            get
            {
                return _IsReportProgress;
            }
        }

        public static int CallGetStatusCount
        {
            get
            {
                return _callGetStatusCount;
            }
        }

        /// <summary>
        /// Returns true only when activation reports a nonzero process ID. A package that is not
        /// installed, or any exception, leaves procId at 0 and yields false; exceptions are logged
        /// and swallowed.
        /// </summary>
        public bool LaunchUwp(string familyName)
        {
            logger.Info("Launch application:" + familyName);
            uint procId = 0;
            try
            {
                bool isUWPInstalled = new PackageLocator().IsUWPInstalled(familyName);
                if (isUWPInstalled)
                {
                    // The app user model ID is the family name with "!App" appended, for example
                    // "Pkg_abc" becomes "Pkg_abc!App".
                    logger.Info($"{familyName} is installed, trying to launch with appUserModelId: {familyName + "!App"}");
                    // Activation runs inside an ImpersonateHelper scope, and disposing the helper
                    // at the end of the using statement ends that scope.
                    using (new ImpersonateHelper(false))
                        ApplicationActivationHelper.ActivateApplication(familyName + "!App", string.Empty, ActivateOptions.NoErrorUI | ActivateOptions.NoSplashScreen, ref procId);

                }
                else
                {
                    logger.Info($"{familyName} not installed");
                }
            }
            catch (Exception e)
            {
                logger.Info("Exception while trying to launch application. " + e.Message);
            }

            return procId != 0;
        }

        /// <summary>
        /// An empty payload skips the download step entirely. Malformed JSON makes
        /// DeserializeObject throw outside the try block, so that exception propagates to the
        /// caller.
        /// </summary>
        public DockInfoResponse GetDockInfo(string payload = "")
        {
            if (!string.IsNullOrEmpty(payload))
            {
                dynamic payloadFromJson = JsonConvert.DeserializeObject(payload);

                bool isDownloadFile = false;
                try
                {
                    // A missing DownloadFile property, a JSON null payload or a non-boolean value
                    // makes the cast throw. That exception is caught below, so isDownloadFile
                    // stays false.
                    isDownloadFile = (bool)(payloadFromJson)?.DownloadFile;
                }
                catch (Exception ex)
                {
                    logger.Warning("The Downloadfile parameter got an exception: " + ex.Message);
                }

                if (isDownloadFile)
                {
                    // The download is started and not awaited, so the Refresh call below may read
                    // dock data before the supported-docs file has finished downloading.
                    Task.Run(() =>
                    {
                        USBDevInfo.Instance.DownloadSupportedDocsJsonFile();
                    });
                }
            }

            logger.Info("Starting get dock info");
            DockInfoResponse dockInfoResponse = new DockInfoResponse();
            bool dockFound = USBDevInfo.Instance.Refresh();
            logger.Info("Dock found : " + dockFound);
            if (dockFound)
            {
                // A dock that is detected but lacks any of product name, machine type or firmware
                // version gets an empty response, exactly as if no dock had been found.
                if (!DockFoundIsValid())
                    return dockInfoResponse;

                dockInfoResponse.ProductName = USBDevInfo.Instance.ProductName;
                dockInfoResponse.MachineType = USBDevInfo.Instance.MachineType;
                dockInfoResponse.FirmwareVersion = USBDevInfo.Instance.FWVersion;
            }
            return dockInfoResponse;
        }

        /// <summary>
        /// True only when all three dock fields are non-empty.
        /// </summary>
        private bool DockFoundIsValid()
        {
            return !string.IsNullOrEmpty(USBDevInfo.Instance.ProductName) &&
                   !string.IsNullOrEmpty(USBDevInfo.Instance.MachineType) &&
                   !string.IsNullOrEmpty(USBDevInfo.Instance.FWVersion);
        }

        /// <summary>
        /// Reads the per-user registry value and maps "1" to YES and "0" to NO. Any other value, a
        /// missing key or a missing value leaves EnvironmentManager.MetricsEnabled unchanged.
        /// </summary>
        public void SetMetricsPreference()
        {
            string metricsSetting = string.Empty;

            try
            {
                ISystemContextRegistrySystem mySystem = new SystemContextRegistrySystem();
                IContainer settingMetricsContainer = mySystem.LoadContainer("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\Metrics");

                if (settingMetricsContainer is null == false)
                {
                    IContainerValue metricsValue = settingMetricsContainer.GetValue("com.evritra.companion");
                    if (metricsValue is null == false)
                    {
                        metricsSetting = metricsValue.GetValueAsString();

                        if ("1" == metricsSetting)
                        {
                            EnvironmentManager.Instance.MetricsEnabled = MetricsSwitch.YES.ToString();
                        }
                        else if ("0" == metricsSetting)
                        {
                            EnvironmentManager.Instance.MetricsEnabled = MetricsSwitch.NO.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Info("Exception SetMetricsPreference " + e.Message);
            }

            // metricsSetting stays empty when the container or value is absent, or when an
            // exception occurs before assignment. The null check covers GetValueAsString returning
            // null.
            if (string.Empty == metricsSetting || metricsSetting is null)
            {
                logger.Info("Unable to get metrics setting");
            }

            logger.Info("MetricsEnabled is " + EnvironmentManager.Instance.MetricsEnabled);
        }

        /// <summary>
        /// Each identity is deleted in turn, and the history is then read back in full so that the
        /// response reflects the deletions.
        /// </summary>
        internal UpdateHistory DeleteUpdateHistoryItems(Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate.DeleteHistoryItemsRequest requestXml)
        {
            foreach (string update_identity in requestXml.HistoryItems)
            {
                UpdateHistoryRecorder.Instance.Delete(update_identity);
            }
            return GetUpdateRecord();
        }

        /// <summary>
        /// Looks up each requested package ID in the plugin database map. IDs that are not in the
        /// map are skipped without logging. A null packageID makes Dictionary.ContainsKey throw
        /// ArgumentNullException, and that exception is not caught here.
        /// </summary>
        internal UpdateHistory InsertUpdateHistoryItems(Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate.InsertHistoryItemsRequest requestXml)
        {
            Dictionary<string, Tvsu.Beans.Update> map_uid_update = new Dictionary<string, Tvsu.Beans.Update>();
            Dictionary<Tvsu.Beans.Update, string> map_update_pkgname = new Dictionary<Tvsu.Beans.Update, string>();
            // Both maps are filled by reference from the plugin database; only map_uid_update is
            // read in this method.
            PluginDataBase.Instance.GetPluginDataBase(ref map_uid_update, ref map_update_pkgname);
            UpdateHistoryManager updateHistoryManager = new UpdateHistoryManager();
            foreach (dynamic item in requestXml.HistoryItems)
            {
                string packageID = (string)(item.packageID);
                string resultString = (string)(item.installationStatus);
                if (map_uid_update.ContainsKey(packageID))
                {
                    Tvsu.Beans.Update pkgToExport = map_uid_update[packageID];
                    Tvsu.Beans.UpdateStatus status;
                    string installResult;
                    // Converts the caller's status text into an UpdateStatus and a result string,
                    // for example "Canceled" gives UPDATE_USER_CANCELLED and "Canceled". Any
                    // unrecognized value, including null, gives UPDATE_STATUS_NOT_UPDATED and
                    // "NotInstalled".
                    switch (resultString)
                    {
                        case "Success":
                            status = Tvsu.Beans.UpdateStatus.UPDATE_INSTALL_SUCCESS;
                            installResult = "InstallSuccess";
                            break;
                        case "InstallFailed":
                            status = Tvsu.Beans.UpdateStatus.UPDATE_INSTALL_FAILED;
                            installResult = "InstallFailed";
                            break;
                        case "Canceled":
                            status = Tvsu.Beans.UpdateStatus.UPDATE_USER_CANCELLED;
                            installResult = "Canceled";
                            break;
                        case "DownloadFailed":
                            status = Tvsu.Beans.UpdateStatus.UPDATE_DOWNLOAD_FAILED;
                            installResult = "DownloadFailed";
                            break;
                        default:
                            status = Tvsu.Beans.UpdateStatus.UPDATE_STATUS_NOT_UPDATED;
                            installResult = "NotInstalled";
                            break;
                    }
                    // The install date is set once, before any store is written, so every store
                    // records the same timestamp for this item.
                    pkgToExport.InstallDate = DateTime.Now.Ticks;
                    updateHistoryManager.SaveUpdateHistory(pkgToExport, installResult, "Status: " + status);//For PluginDataBase
                    UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(pkgToExport, status);//For the sqlite db
                    DataBase.Instance.ChangeInstallDate(pkgToExport, false);//For the old history file and WMI
                    DataBase.Instance.ChangeStatus(pkgToExport, status);//For the old history file and WMI
                    // This second save runs after DataBase already holds the new install date and
                    // status.
                    updateHistoryManager.SaveUpdateHistory(pkgToExport, installResult, "Status: " + status);//For the old history file and WMI

                    // The WMI export runs once per matched item, and only when the enterprise
                    // edition is detected as installed.
                    if (EnvironmentUtilities.IsVantageLEInstalled())
                        updateHistoryManager.ExportUpdateHistoryToWmi();//Export the history data to wmi
                    logger.Info($"Saving update in History and WMI. Update: {pkgToExport.Title}, Status {pkgToExport.Status} ");
                }
            }
            return GetUpdateRecord();
        }

        /// <summary>
        /// Returns a fixed list in which each key is paired with the string "true" or "false".
        /// Entries set to "false" advertise commands that this agent reports as unsupported.
        /// </summary>
        public CapabilityResponse GetCapabilities()
        {
            Capability[] ret = new Capability[]{
                new Capability(){Key="Get-AvailableUpdates", Keyvalue="true"},
                new Capability(){Key="Do-DownloadAndInstallUpdates", Keyvalue="true"},
                new Capability(){Key="Do-ControlUpdateProgress", Keyvalue="true"},
                new Capability(){Key="Set-Proxy", Keyvalue="false"},
                new Capability(){Key="Set-UNCCredential", Keyvalue="false"},
                new Capability(){Key="Get-CriticalUpdateNumber", Keyvalue="true"},
                new Capability(){Key="Get-UpdateSchedule", Keyvalue="true"},
                new Capability(){Key="Set-UpdateSchedule", Keyvalue="true"},
                new Capability(){Key="Get-UpdateParameters", Keyvalue="false"},
                new Capability(){Key="Get-UpdateHistory", Keyvalue="true"},
                new Capability(){Key="Get-MostRecentUpdateInfo", Keyvalue="true"},
                new Capability(){Key="Do-ExitWindows", Keyvalue="true"},
                new Capability(){Key=ContractConstants.Get.CommandNameSetIgnoredUpdates, Keyvalue="true"},
                new Capability(){Key=ContractConstants.Get.CommandNameGetIgnoredUpdates, Keyvalue="true"},
                new Capability(){Key = ContractConstants.Get.CommandNameDoUnloadPlugin, Keyvalue="true"},
                new Capability(){Key = ContractConstants.Get.CommandNameCommonDownloadAndInstall, Keyvalue="true"},
                new Capability(){Key = ContractConstants.Get.CommandNameDeleteHisotryItems, Keyvalue="true"},
                new Capability(){Key = ContractConstants.Get.CommandNameInsertHistoryItems, Keyvalue="true"}
            };

            CapabilityResponse response = new CapabilityResponse
            {
                CapabilityList = ret
            };

            return response;
        }

        /// <summary>
        /// A non-null request is answered with Success, and none of its values are read or applied.
        /// A null request leaves Status as the response object's default.
        /// </summary>
        public SetProxyResponse SystemUpdate_SetProxy(SetProxyRequest requestXml)
        {
            SetProxyResponse result = new SetProxyResponse();
            try
            {
                if (requestXml != null)
                    result.Status = Result.Success.ToString();

            }
            catch (Exception e)
            {
                result.Status = Result.Failure.ToString();
                logger.Info(string.Format("Exception while handling Set-Proxy contract request.\r\n{0}\r\n exception info:{1}", requestXml, e.ToString()));
            }
            return result;
        }

        /// <summary>
        /// Behaves like the proxy handler: any non-null request gets Success without its credential
        /// values being read, and a null request leaves Status unset.
        /// </summary>
        public SetUNCCredentialResponse SetUNCCredential(SetUNCCredentialRequest requestXml)
        {
            SetUNCCredentialResponse result = new SetUNCCredentialResponse();
            try
            {
                if (requestXml != null)
                    result.Status = Result.Success.ToString();

            }
            catch (Exception e)
            {
                result.Status = Result.Failure.ToString();
                logger.Info(string.Format("Exception while handling Set-UNCCredential contract request.\r\n{0}\r\n exception info:{1}", requestXml, e.ToString()));
            }
            return result;
        }
    }
}
