/*
 * Answers system-update queries: how many critical updates are pending, the install history, the
 * last scan, last install and next scheduled scan times, ignored updates, fixed update parameters
 * and free disk space. Each query method builds a fresh response object and fills it from the
 * update SDK singleton, the history recorder, the plugin database, the Task Scheduler or a file.
 * It then returns that object, and a thrown exception is logged while the partly filled or empty
 * response is still returned. The critical-update count either runs a fresh scan or reads cached
 * statuses, and both paths keep a critical update only if its co-requisites pass a check. The two
 * history methods sort their records by ascending install date before turning each one into a list
 * of name/value attributes, and two static setters write flags shared by all instances.
 */
namespace GarneVel.SystemUpdateAddin
{
    using Common;
    using Evritra.CertificateValidation;
    using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
    using Evritra.Modern.Utilities;
    using Evritra.Modern.Utilities.Services;
    using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
    using Evritra.VantageService.Utilities.Contract;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Principal;
    using System.Xml.Linq;
    using ConfigScheduledTask;
    using Tvsu.Sdk;
    using System.Threading.Tasks;
    using System.Net.Http.Headers;
    using System.Linq.Expressions;

    using Tvsu.Util;
    using Tvsu.Util.Log;
    using Tvsu.Nls;
    using Tvsu.Beans;
    using Tvsu.Coreq;
    using Tvt.Util.Enum;
    using Tvt.XmlPackageProcessor;
    using Tvt.FileDownloader;
    using Microsoft.Win32.TaskScheduler;

    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Counts the critical updates that can be offered and returns them with the count. When
        /// RetrievalMethod is "ForceRefresh" it runs a full available-updates query and works on
        /// the UpdateInformation entries that come back. For any other value, including null, it
        /// reads cached update records from the SDK by status. Status is Success when a list was
        /// built, "NeverChecked" when the cache holds nothing, and Failure if anything throws.
        /// </summary>
        public async Task<CriticalUpdateNumberResponse> GetCriticalUpdateNumber(CriticalUpdateRequest requestXml)
        {
            CriticalUpdateNumberResponse response = new CriticalUpdateNumberResponse();
            logger.Info($"GetCriticalUpdateNumber.\r\n");
            try
            {
                // A null request returns the empty response with Status left as constructed.
                if (requestXml == null)
                {
                    return response;
                }
                var DBase = Tvsu.Engine.DataBase.Instance;
                SuSdk sdk = SuSdk.Instance;
                // The request's language only acts as a switch: when it is present, the plugin
                // language is taken from the current user, not from the request value.
                if (requestXml.Language != null)
                {
                    NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                }


                List<UpdateInformation> criticalUpdateInfoList = new List<UpdateInformation>();
                bool checkupdate = false;
                // Double negative: checkupdate is true only when RetrievalMethod equals
                // "ForceRefresh" exactly, compared case-sensitively, and null or any other value
                // selects the cached path.
                if (!(requestXml.RetrievalMethod == null || requestXml.RetrievalMethod != "ForceRefresh"))
                {
                    checkupdate = true;
                }
                int countOfCriticalUpdatesPickList = 0;
                if (checkupdate)
                {
                    logger.Info($"GetCriticalUpdateNumber,check for update.\r\n");

                    // Sets the metric launch mode to the manual trigger before the forced scan
                    // starts.
                    var eventForCheckForUpdates = MetricEventFactory.Constants.Trigger.Manual;
                    MetricEventFactory.LaunchMode = eventForCheckForUpdates.ToString();

                    UpdateInformationRequest updateInfoRequest = new UpdateInformationRequest();
                    updateInfoRequest.Language = "en";

                    // The scan request asks for English. The entries it returns carry severity and
                    // co-requisite ids as strings, which the filter below compares against
                    // SeverityType names.
                    UpdateInformationResponse response1 = await SystemUpdate_GetAvailableUpdates(updateInfoRequest, null, ExecuteType.SlwOverWinRM, false);

                    var installedUpdates = sdk.GetUpdatesByStatus(UpdateStatus.Installed);
                    // If the scan returns no entries, Status, count and list are all left as
                    // constructed.
                    if (!(response1.UpdateInfo == null || response1.UpdateInfo.Length == 0))
                    {
                        List<UpdateInformation> lists = response1.UpdateInfo.ToList();
                        logger.Info($"GetCriticalUpdateNumber.cheachge\r");
                        // Severity in scan results is a string, so it is compared with the enum's
                        // name and not with the enum value.
                        var QueReg = lists.ToList().Where(e => e.PackageSeverity == SeverityType.Critical.ToString());
                        if (QueReg != null && QueReg.Count() > 0)
                        {
                            //Check if update depends on other critical updates
                            //get coreqpackageid by packageid from response1.UpdateInfo
                            //parse pkgid from coreqpackageid
                            //get whether the corresponding element(update) is a critical update
                            //if yes,include it




                            foreach (UpdateInformation updateinfo in QueReg)
                            {

                                bool IsAllCoReqPackagesCritical = true;
                                // CoreqPackageID is a comma-separated list of package ids, and
                                // each id is looked up among the scanned entries. An id with no
                                // match is ignored, so only a co-requisite that is found and is
                                // not Critical excludes the update. Example: "A,B" where A is
                                // Critical and B is anything else drops the update, while "A,X"
                                // with X absent from the scan keeps it.
                                if (!string.IsNullOrEmpty(updateinfo.CoreqPackageID) && updateinfo.CoreqPackageID != "")
                                {
                                    string[] coreqPidArray = updateinfo.CoreqPackageID.Split(new char[] { ',' });
                                    for (int i = 0; i < coreqPidArray.Length; i++)
                                    {

                                        string CoreqPID = coreqPidArray[i];
                                        UpdateInformation CoreqUpdateInfo = response1.UpdateInfo.FirstOrDefault(e => e.PackageID == CoreqPID);
                                        if (CoreqUpdateInfo != null && CoreqUpdateInfo.PackageSeverity != SeverityType.Critical.ToString())
                                        {
                                            IsAllCoReqPackagesCritical = false;
                                            break;
                                        }

                                    }
                                }




                                // The counter and the list grow together, so the reported count
                                // always equals the list length.
                                if (IsAllCoReqPackagesCritical)
                                {
                                    countOfCriticalUpdatesPickList++;
                                    criticalUpdateInfoList.Add(updateinfo);
                                }



                            }
                        }



                        // Success is set whenever the scan returned entries, even if none are
                        // critical; the count is then "0" and the list is empty.
                        response.Status = Result.Success.ToString();

                        response.CriticalUpdateNumber = countOfCriticalUpdatesPickList.ToString();
                        response.UpdateInfo = criticalUpdateInfoList.ToArray(); 

                    }
                }
                else
                {
                    // Cached path: no scan runs and updates are read from the SDK by status. Only
                    // NotInstalled updates are candidates, and the NeverChecked list only decides
                    // whether anything has been checked at all.
                    logger.Info($"GetCriticalUpdateNumber,UseCachedValue.\r\n{DateTime.Now}");
                    //get Update list from db
                    var updatesAvailableList = sdk.GetUpdatesByStatus(UpdateStatus.NeverChecked);
                    var updatesPkDownloaded = sdk.GetUpdatesByStatus(UpdateStatus.NotInstalled);
                    CoreqProcessor coreqProcessor = new CoreqProcessor();
                    var installedUpdates = sdk.GetUpdatesByStatus(UpdateStatus.Installed);

                    // The NotInstalled list is replaced by the co-requisite processor's result
                    // before use, so the emptiness test and the severity filter below both see the
                    // processed list.
                    updatesPkDownloaded = coreqProcessor.DependPackageCheck( updatesPkDownloaded);

                    // With no NeverChecked and no NotInstalled updates, the method reports
                    // "NeverChecked" with a count of "0" and no list.
                    if (updatesAvailableList.Length == 0 && updatesPkDownloaded.Length == 0)
                    {
                        response.Status = "NeverChecked";
                        response.CriticalUpdateNumber = "0";
                        return response;
                    }

                    // Severity is compared as the enum here, and updates with no Severity object
                    // are skipped.
                    var queryAvailable = updatesPkDownloaded.Where(e => e.Package.Severity != null && e.Package.Severity.Type == SeverityType.Critical);
                    if (queryAvailable != null && queryAvailable.Count() > 0)
                    {
                        foreach (var updt in queryAvailable)
                        {
                            // An update whose package id also appears among the Installed updates
                            // is not counted.
                            Update Pk1 = installedUpdates.ToList().FirstOrDefault(e => e.Package.Id == updt.Package.Id);
                            if (Pk1 == null)
                            {
                                //check whether it is a dependent package
                                bool IsAllCoReqPackagesCritical = true;
                                // Unlike the forced path, a co-requisite passes if it is installed
                                // (matched by package id) or is Critical, and one that is neither
                                // excludes the update. Updates with no detector or no
                                // co-requisites pass.
                                if (updt.Detector != null && updt.Detector.CoreqUpdates != null && updt.Detector.CoreqUpdates.Count() > 0)
                                {
                                    foreach (Update Pkg in updt.Detector.CoreqUpdates)
                                    {
                                        Update CoreqUpdate = installedUpdates.ToList().FirstOrDefault(e => e.Package.Id == Pkg.Package.Id);
                                        if (CoreqUpdate == null && Pkg.Package.Severity?.Type != SeverityType.Critical)
                                        {
                                            IsAllCoReqPackagesCritical = false;
                                            break;
                                        }
                                    }
                                }

                                
                                if (Pk1 == null)
                                {
                                    if (IsAllCoReqPackagesCritical)
                                    {
                                        countOfCriticalUpdatesPickList++;

                                        UpdateInformation updateInfo = new UpdateInformation();
                                        // Converts the pending update into the same
                                        // UpdateInformation shape that the forced path returns.
                                        updateInfo = setCriticalUpdateInfo(updt);
                                        criticalUpdateInfoList.Add(updateInfo);
                                    }
                                }




                            }
                        }
                    }

                


                    // The cached path reports Success whenever at least one status list was
                    // non-empty, even when zero critical updates were found.
                    response.Status = Result.Success.ToString();

                    response.CriticalUpdateNumber = countOfCriticalUpdatesPickList.ToString();

                    response.UpdateInfo = criticalUpdateInfoList.ToArray();
                }



                
            }
            catch (Exception e)
            {
                // Any exception from the SDK, the co-requisite processing or the conversion yields
                // Failure, and the request is logged through its ToString.
                logger.Info($"Exception while handling Get-CriticalUpdateNumber contract request.\r\n{requestXml}\r\n exception info:{e.ToString()}");
                response.Status = Result.Failure.ToString();
            }

            return response;
        }

        /// <summary>
        /// Copies an SDK Update into an UpdateInformation contract item. Co-requisite ids are
        /// joined with commas and the trailing comma is removed: ids "P1" and "P2" give "P1,P2,",
        /// trimmed to "P1,P2". An empty co-requisite array gives "", and a null detector or array
        /// keeps the "" set at the start. Type, severity and reboot stay unset when their objects
        /// are null.
        /// </summary>
        private UpdateInformation setCriticalUpdateInfo(Update updt)
        {
            UpdateInformation updateInfo = new UpdateInformation();
            updateInfo.PackageID = updt.Id;
            updateInfo.CoreqPackageID = "";
            if (updt.Detector != null && updt.Detector.CoreqUpdates != null)
            {
                string coreqid = string.Empty;
                for (int i = 0; i < updt.Detector.CoreqUpdates.Length; i++)
                {
                    coreqid += updt.Detector.CoreqUpdates[i].Id + ",";
                }

                if (coreqid.Length > 0)
                {
                    coreqid = coreqid.Substring(0, coreqid.Length - 1);
                }

                updateInfo.CoreqPackageID = coreqid;
            }
            

            updateInfo.PackageName = updt.Package.Name;
            updateInfo.PackageDesc = updt.Title;
            updateInfo.PackageVersion = updt.Package.Version;
            updateInfo.CurrentInstalledVersion = updt.Package.InstalledVersion;
            // The release date is written as the year, then a two-digit month and a two-digit day
            // joined by hyphens, so month 3 becomes "03"; the year itself is not padded.
            DateTime rd = updt.Package.ReleaseDate.Date;
            updateInfo.PackageReleaseDate = rd.Year.ToString() + "-" + rd.Month.ToString("00") + "-" + rd.Day.ToString("00");
            updateInfo.PackageVendor = updt.Package.Vendor.VendorValue;
            if (updt.Package.PackageType != null)
            {
                updateInfo.PackageType = updt.Package.PackageType.Type.ToString();
            }
            if (updt.Package.Severity != null)
            {
                updateInfo.PackageSeverity = updt.Package.Severity.Type.ToString();
            }
            if (updt.Package.Reboot != null)
            {
                updateInfo.PackageRebootType = updt.Package.Reboot.Type.ToString();
            }
            updateInfo.PackageSize = updt.DownloadSize.ToString();
            updateInfo.DiskSpaceRequired = updt.DiskSpaceNeeded.ToString();
            updateInfo.PackageTips = updt.Summary;
            // The readme URL comes from the first entry of the readme files, cast to
            // FileToDownloadBean.
            FileToDownloadBean readMe = (FileToDownloadBean)updt.GetReadmeFiles()[0];
            updateInfo.ReadmeUrl = readMe.ServerPath;
            return updateInfo;
        }

        /// <summary>
        /// Returns a fixed list of two parameters, both reporting "false". Nothing is read from
        /// configuration, and the catch only logs.
        /// </summary>
        public UpdateParameters GetUpdateParameters()
        {
            UpdateParameters response = new UpdateParameters();
            try
            {
                UpdateParameterItem[] items = new UpdateParameterItem[2]
                {
                    new UpdateParameterItem()
                    {
                        name="ProxyRequired",
                        value="false"
                    },
                    new UpdateParameterItem()
                    {
                        name="UNCCredentialRequired",
                        value="false"
                    }

                };
                response.ParameterList = items;
            }
            catch (Exception e)
            {
                logger.Info($"Exception while handling Get-UpdateParameters contract request.\r\n{string.Empty}\r\n exception info:{e.ToString()}");
            }

            return response;
        }

        /// <summary>
        /// sort the update list in ascending order of InstallDate
        /// </summary>
        /// <param name="updatelist">the update list to be sorted </param>

        private void SortUpdatelistByDetail(ref Tvsu.UpdateHistory.DetailedUpdateHistory[] updatelist)
        {
            // Null, empty and single-element arrays need no sorting and are left as they are.
            if (updatelist == null)
            {
                return;
            }

            if (updatelist.Length < 2)
            {
                return;
            }

            // Exchange sort in place: for each position i, every later element with a smaller
            // InstallDate is swapped into i, so after pass i the smallest remaining date sits
            // there. Example with dates 3,1,2: i=0 swaps 3 and 1, giving 1,3,2; i=1 swaps 3 and 2,
            // giving 1,2,3. It takes O(n²) comparisons and does not keep the order of records with
            // equal dates.
            Tvsu.UpdateHistory.DetailedUpdateHistory temp = null;
            for (int i = 0; i < updatelist.Length - 1; i++)
            {
                for (int j = i + 1; j < updatelist.Length; j++)
                {
                    if (updatelist[i].InstallDate > updatelist[j].InstallDate)
                    {
                        temp = updatelist[j];
                        updatelist[j] = updatelist[i];
                        updatelist[i] = temp;
                    }
                }
            }
        }

        /// <summary>
        /// sort the update list in ascending order of InstallDate
        /// </summary>
        /// <param name="updatelist">the update list to be sorted </param>
        void SortUpdatelist(ref Tvsu.Beans.Update[] updatelist)
        {
            // Null, empty and single-element arrays are returned untouched.
            if (updatelist == null)
            {
                return;
            }

            if (updatelist.Length < 2)
            {
                return;
            }

            // Same exchange sort as SortUpdatelistByDetail, applied to SDK Update objects and
            // comparing their InstallDate with >.
            Tvsu.Beans.Update temp = null;
            for (int i = 0; i < updatelist.Length - 1; i++)
            {
                for (int j = i + 1; j < updatelist.Length; j++)
                {
                    if (updatelist[i].InstallDate > updatelist[j].InstallDate)
                    {
                        temp = updatelist[j];
                        updatelist[j] = updatelist[i];
                        updatelist[i] = temp;
                    }
                }
            }
        }



        /// <summary>
        /// Maps an SDK status to the text shown in history: both failure statuses become "Failed",
        /// Cancelled becomes "Canceled", and any other status is logged and returned as "Unknown".
        /// </summary>
        static string ParseStatus(Tvsu.Beans.UpdateStatus status)
        {
            string statusText = "Unknown";
            switch (status)
            {
                case UpdateStatus.Installed:
                    statusText = "Installed";
                    break;
                case UpdateStatus.Cancelled:
                    statusText = "Canceled";
                    break;
                case UpdateStatus.InstallFailed:
                case UpdateStatus.Failed:
                    statusText = "Failed";
                    break;
                default:
                    logger.Info($"error update status:{status.ToString()}");
                    break;
            }
            return statusText;
        }

        /// <summary>
        /// Builds the history from the detailed history recorder rather than from SDK statuses.
        /// Each record already carries its own status text, size, release date and CRC strings, so
        /// ten attributes are emitted per item.
        /// </summary>
        public UpdateHistory GetUpdateRecord()
        {

            UpdateHistory updateRecord = new UpdateHistory();
            List<UpdateHistoryItem> updateHistoryList = new List<UpdateHistoryItem>();
            try
            {
                bool isVantageLE = false;
                // The current Vantage version is stored on the environment manager before the
                // feature check below reads it.
                Tvsu.Environment.EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isVantageLE);
                // When showing real results is not supported, task-list records are written into
                // history first, ahead of the history read below.
                if(!Tvsu.Environment.EnvironmentManager.Instance.IsShowRealResultSupported)
                {
                Tvsu.Engine.UpateTaskListDataBase.Instance.WriteHistoryAfterRestart();

                }

                logger.Info("Get editable Update Record list...");

                Tvsu.UpdateHistory.DetailedUpdateHistory[] updatelist = Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.GetUpdateHistory();
                if (updatelist != null)
                {
                    SortUpdatelistByDetail(ref updatelist);

                    foreach (Tvsu.UpdateHistory.DetailedUpdateHistory update in updatelist)
                    {
                        // InstallDate is a tick count. The "s" format gives a sortable
                        // yyyy-MM-ddTHH:mm:ss string with no time zone marker.
                        DateTime installDate = new DateTime(update.InstallDate);

                        string sortableDateTimeIsoFormat = installDate.ToString("s");

                        UpdateHistoryItem item = new UpdateHistoryItem()
                        {
                            UpdateAttributeItemList = new List<UpdateAttributeItem>()
                            {
                                new UpdateAttributeItem()
                                {
                                    name = "PackageID",
                                    value = update.Id,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "PackageName",
                                    value = update.PackageName,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "PackageDesc",
                                    value = update.PackageDesc,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "Version",
                                    value = update.Version,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "UTCInstallDate",
                                    value = sortableDateTimeIsoFormat,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "Status",
                                    value = update.Status,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "PackageSize",
                                    value = update.PackageSize,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "PackageReleaseDate",
                                    value = update.PackageReleaseDate,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "RebootType",
                                    value = update.RebootType,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "Crc",
                                    value = update.Crc,
                                }
                            }
                        };

                        updateHistoryList.Add(item);
                    }

                    foreach (UpdateHistoryItem item in updateHistoryList)
                    {
                        // Logs indices 0, 2 and 5 of each item, which are PackageID, PackageDesc
                        // and Status in the order built above; reordering the attributes changes
                        // what is logged.
                        logger.Info("Update history item:\n " + item?.UpdateAttributeItemList?[0]?.value+" \n "+ item?.UpdateAttributeItemList?[2]?.value + " \n " +item?.UpdateAttributeItemList?[5]?.value);
                    }
                }

                // A null list from the recorder yields an empty array. An exception skips this
                // line, so the list stays unassigned.
                updateRecord.UpdateHistoryList = updateHistoryList.ToArray();
            }
            catch (Exception e)
            {
                logger.Info($"Exception while handling Get-UpdateHistory contract request.\r\n{string.Empty}\r\n exception info:{e.ToString()}");
            }

            return updateRecord;
        }

        /// <summary>
        /// The flag written here is static, so it is shared by every instance of the agent in the
        /// process.
        /// </summary>
        public static void SetDelayedRestartRunning(bool delayedRestartRunning)
        {
            _isDelayedRestartRunning = delayedRestartRunning;
        }

        /// <summary>
        /// Static as well: every instance sees the same reboot-needed flag.
        /// </summary>
        public static void SetRebootNeeded(bool rebootNeeded)
        {
            _isRebootNeeded = rebootNeeded;
        }

        /// <summary>
        /// Builds the history directly from SDK updates with Installed, InstallFailed, Failed or
        /// Cancelled status. They are joined into one array, sorted by install date and turned into
        /// nine attributes each, with no Crc attribute.
        /// </summary>
        public UpdateHistory GetUpdateHistory()
        {
            UpdateHistory updateRecord = new UpdateHistory();
            List<UpdateHistoryItem> updateHistoryList = new List<UpdateHistoryItem>();
            try
            {
                logger.Info("Get UpDateHistory list...");
                SuSdk sdk = SuSdk.Instance;
                
                Update[] installedUpdateList = sdk.GetUpdatesByStatus(UpdateStatus.Installed);
                Update[] failedUpdateList = sdk.GetUpdatesByStatus(UpdateStatus.InstallFailed);
                Update[] otherFailedUpdateList = sdk.GetUpdatesByStatus(UpdateStatus.Failed);
                Update[] cancelledUpdateList = sdk.GetUpdatesByStatus(UpdateStatus.Cancelled);
                Update[] updatelist = Tools.JoinLists(Tools.JoinLists(installedUpdateList, failedUpdateList), Tools.JoinLists(otherFailedUpdateList, cancelledUpdateList));

                // A null joined list leaves the history as an empty array.
                if (updatelist != null)
                {
                    // The logs before and after the sort let the order of the records be compared.
                    logger.Info($"Before sort update list:\r\nlength: {updatelist.Length}\r\n{GetUpdateListAsString(updatelist)}");
                    SortUpdatelist(ref updatelist);
                    logger.Info($"After sort update list:\r\nlength: {updatelist.Length}\r\n{GetUpdateListAsString(updatelist)}");
                    foreach (Update update in updatelist)
                    {
                        DateTime installDate = new DateTime(update.InstallDate);

                        string sortableDateTimeIsoFormat = installDate.ToString("s");

                        DateTime releaseDate = update.Package.ReleaseDate.Date;
                        // Uses the same year, two-digit month and two-digit day shape as
                        // setCriticalUpdateInfo.
                        string rd = releaseDate.Year.ToString() + "-" + releaseDate.Month.ToString("00") + "-" + releaseDate.Day.ToString("00");

                        UpdateHistoryItem item = new UpdateHistoryItem()
                        {
                            UpdateAttributeItemList = new List<UpdateAttributeItem>()
                            {
                                new UpdateAttributeItem()
                                {
                                    name = "PackageID",
                                    value = update.Id,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "PackageName",
                                    value = update.Package.Name,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "PackageDesc",
                                    value = update.Title,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "Version",
                                    value = update.Package.Version,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "UTCInstallDate",
                                    value = sortableDateTimeIsoFormat,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "Status",
                                    value = ParseStatus(update.Status),
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "PackageSize",
                                    value = update.DownloadSize.ToString(),
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "PackageReleaseDate",
                                    value = rd,
                                },
                                new UpdateAttributeItem()
                                {
                                    name = "RebootType",
                                    value = update.Package.Reboot != null ? update.Package.Reboot.Type.ToString() : null,
                                }
                            }
                        };

                        updateHistoryList.Add(item);
                    }
                }

                updateRecord.UpdateHistoryList = updateHistoryList.ToArray();
            }
            catch (Exception e)
            {
                logger.Info($"Exception while handling Get-UpdateHistory contract request.\r\n{string.Empty}\r\n exception info:{e.ToString()}");
            }

            return updateRecord;
        }

        /// <summary>
        /// Returns three timestamps as name/value items: last scan, last install and next scheduled
        /// weekly scan. The scheduler lookup has its own try, so a Task Scheduler failure only
        /// leaves NextScheduledScan empty while the other two values are still returned.
        /// </summary>
        public MostRecentUpdateInfo GetMostRecentUpdateInfo()
        {
            MostRecentUpdateInfo updateRecord = new MostRecentUpdateInfo();
            try
            {
                logger.Info("Get MostRecentUpdateInfo list...");
                string lastCheckTime = string.Empty;
                string lastInstalledTime = string.Empty;
                string nextSchedule = string.Empty;
                // The stored check time is a DateTime in binary form; it is decoded with
                // FromBinary and written in the sortable "s" format.
                lastCheckTime = DateTime.FromBinary(Tvsu.Engine.PluginDataBase.Instance.GetCheckUpdateHistoys()).ToString("s");
                // The last install time already comes from the history recorder as a string and is
                // passed through unchanged.
                lastInstalledTime = Tvsu.UpdateHistory.UpdateHistoryRecorder.Instance.GetLastInstalledTime();
                try
                {
                    global::TaskScheduler.IRegisteredTaskCollection curExeAllTasks = Tool_Schedule.GetAllTasks(_ScheduleTaskPath);
                    if (curExeAllTasks != null)
                    {
                        // Task Scheduler collections are indexed from 1, so k runs from 1 to Count
                        // inclusive. The first task with the weekly name supplies the next run
                        // time, and if none matches the value stays empty.
                        for (int k = 1; k <= curExeAllTasks.Count; k++)
                        {
                            global::TaskScheduler.IRegisteredTask task = curExeAllTasks[k];
                            if (task.Name.Equals(_ScheduleWeeklyTaskName))
                            {
                                nextSchedule = task.NextRunTime.ToString("s");
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Info($"Exception while handling GetMostRecentUpdateInfo file path contract request.\r\n{string.Empty}\r\n exception info:{e.ToString()}");
                }

                // The items always come in this order: MostRecentScan, UpdatesLastInstalled,
                // NextScheduledScan. A failure while reading the check or install time skips this
                // array entirely and leaves the list unset.
                MostRecentUpdateItem[] MostRecentUpdateList = new MostRecentUpdateItem[3]
                {
                    new MostRecentUpdateItem()
                    {
                        name="MostRecentScan",
                        value=lastCheckTime,
                    },
                    new MostRecentUpdateItem()
                    {
                        name="UpdatesLastInstalled",
                        value=lastInstalledTime,
                    },
                    new MostRecentUpdateItem()
                    {
                        name="NextScheduledScan",
                        value=nextSchedule,
                    }
                };
                updateRecord.MostRecentUpdateList = MostRecentUpdateList;
            }
            catch (Exception e)
            {
                logger.Info($"Exception while handling GetMostRecentUpdateInfo contract request.\r\n{string.Empty}\r\n exception info:{e.ToString()}");
            }

            return updateRecord;
        }

        /// <summary>
        /// Get Ignored Updates from xml file.
        /// </summary>
        /// If the xml file does not exist or cannot be read, an empty response is returned.
        /// <returns>IgnoredUpdateResponse</returns>
        internal IgnoredUpdateResponse GetIgnoredUpdates()
        {
            IgnoredUpdateResponse ret = new IgnoredUpdateResponse();
            try
            {
                // A missing file and any read or parse error both give an empty response, and
                // errors are logged at Error level.
                if (File.Exists(_IgnoredUpdatesXmlPath))
                {
                    using (var stream = File.OpenRead(_IgnoredUpdatesXmlPath))
                    {
                        // The stream is parsed into an XDocument first and its text is handed to
                        // the serializer, so malformed XML fails in the load and falls into the
                        // catch.
                        ret = Serializer.Deserialize<IgnoredUpdateResponse>(XDocument.Load(stream).ToString());
                    }
                }
                else
                {
                    ret = new IgnoredUpdateResponse();
                }
            }
            catch (Exception e)
            {
                ret = new IgnoredUpdateResponse();
                logger.Logger.Log(Tvt.Util.Log.Level.Error, "Exception in GetIgnoredUpdates.", e);
            }

            return ret;
        }

        /// <summary>
        /// Reports the free space on the drive that holds the common application data folder; the
        /// work runs synchronously.
        /// </summary>
        public async Task<FreeDiskSpaceResponse> GetFreeDiskSpace(Action<Response> intermediateResponseFunction)
        {
            FreeDiskSpaceResponse response = new FreeDiskSpaceResponse();
            try
            {
                // The first two characters of the folder path are the drive, so "C:\ProgramData"
                // gives "C:". On failure the size stays unset and only the log records the error.
                ulong freeBytesAvailable = Tvt.Util.DiskUtilities.AvailableDiskSpaceByAPI(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Substring(0, 2));
                response.AvaliableSizeInBytes = freeBytesAvailable.ToString();
            }
            catch (Exception e)
            {
                logger.Logger.Log(Tvt.Util.Log.Level.Error, "Exception in GetFreeDiskSpace.", e);
            }
            
            return response;
        }   

    }
}
