/*
 * Keeps the saved ignored-update list, answers restart or shutdown requests, picks the user's
 * language for plugin text, and runs an update search whose results become UpdateInformation
 * entries plus check-for-updates metrics. SystemUpdate_GetAvailableUpdates is the main path: it
 * sets IsCheckingOrInstalling, stores the caller's progress callback in
 * _getavailableupdatesdelegate, awaits PluginController.Instance.SearchUpdates, and maps each
 * returned Update. After mapping, it calls SendMetricOfProblematicPackage and then saves the
 * plugin database and check history. SendMetricOfProblematicPackage loads its record through
 * GetProblematicPackages and writes it back through SetProblematicPackages, so a package already
 * reported is not reported again on later searches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.SystemContext.Settings;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Evritra.VantageService.Utilities.Contract;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.Util;
using static Tvsu.Util.MetricEventFactory;
using Tvt.Util.Enum;
using Mapping = Tvt.Mapping;
using Tvsu.Nls;
using GarneVel.SystemUpdateAddin.PayloadTypes;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Merges the request into the list that is already saved and rewrites the whole file.
        /// Entries are matched by PackageName. IsIgnored must be exactly "true" to add an absent
        /// entry or exactly "false" to remove a present one, and any other value, such as "True",
        /// changes nothing. Example: saved {A} with request [B "true", A "false"] gives {B}. A
        /// repeated "true" entry is added only once, because the first add makes the absence check
        /// fail. Nothing here catches exceptions, so a failed save propagates to the caller.
        /// </summary>
        internal Modern.SystemOptimizationTypes.Contracts.SystemUpdate.IgnoredUpdateResponse SetIgnoredUpdates(SetIgnoredUpdateRequest request)
        {
            var response = new Modern.SystemOptimizationTypes.Contracts.SystemUpdate.IgnoredUpdateResponse();
            response = GetIgnoredUpdates();


            foreach (var update in request.IgnoredUpdates)
            {
                if (!response.IgnoredUpdates.Any(x => x.PackageName == update.PackageName) && update.IsIgnored == "true")
                {
                    response.IgnoredUpdates.Add(update);
                }

                if (response.IgnoredUpdates.Any(x => x.PackageName == update.PackageName) && update.IsIgnored == "false")
                {
                    // SingleOrDefault throws if the loaded list already holds two entries with
                    // this PackageName. The add path above never creates such duplicates.
                    response.IgnoredUpdates.Remove(response.IgnoredUpdates
                        .SingleOrDefault(x => x.PackageName == update.PackageName));
                }
            }

            // The merged list is serialized and parsed into XML, then saved over
            // _IgnoredUpdatesXmlPath, replacing the previous contents.
            XDocument serializedObj = XDocument.Parse(Serializer.Serialize(response) ?? string.Empty);

            serializedObj.Save(_IgnoredUpdatesXmlPath);
            return response;
        }

        /// <summary>
        /// Method is lower-cased before comparing, so "Restart" and "SHUTDOWN" both match. A null
        /// request, a null Method or any other value leaves Status unset. Status is set to Success
        /// only after the ExitWindows call returns without throwing.
        /// </summary>
        public ExitWindowsResponse DoExitWindows(ExitWindowsRequest requestXml)
        {
            ExitWindowsResponse response = new ExitWindowsResponse();

            try
            {
                if (requestXml != null && requestXml.Method != null)
                {
                    if (requestXml.Method.ToLower() == "restart")
                    {
                        ExitWindows.RestartSystem();
                        response.Status = Result.Success.ToString();
                    }

                    else if (requestXml.Method.ToLower() == "shutdown")
                    {
                        ExitWindows.ShutdownSystem();
                        response.Status = Result.Success.ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception from the ExitWindows calls is reported as Failure, and the request
                // and exception are logged at Info level.
                response.Status = Result.Failure.ToString();
                logger.Info(String.Format("Exception while handling Do-ExitWindows contract request.\r\n" +
                    "{0}\r\n exception info:{1}",
                    requestXml,
                    ex.ToString()));

            }
            return response;
        }

        /// <summary>
        /// Returns the mapping's LPS value for the user's language. The language code comes from
        /// the sLanguage value under HKCU\Control Panel\International, or stays "en" when that key
        /// cannot be loaded. Anything the mapping lookup throws falls back to the "ENU" entry. If
        /// the "ENU" lookup in the catch also throws, that exception leaves the method.
        /// </summary>
        private string GetCurrentUserLanguage()
        {
            Mapping.MappingParser mappingParser = null;
            mappingParser = new Mapping.MappingParser(EnvironmentManager.MappingInterfacePath);
            string currentLanguage = "en";
            SystemContextRegistrySystem RegSystem = new SystemContextRegistrySystem();
            IContainer ourKey = null;

            ourKey = RegSystem.LoadContainer(@"HKEY_CURRENT_USER\Control Panel\International");


            if (ourKey != null)
            {
                currentLanguage = ourKey.GetValue("sLanguage").GetValueAsString();

            }

            Mapping.Language curLanguage;
            try
            {
                // "IND" is mapped to ENU unless the current app name equals CURRENT_UAP_NAME. In
                // that case it goes through the normal lookup below.
                if (currentLanguage == "IND" && UpateTaskListDataBase.Instance.CurrentAppName != CURRENT_UAP_NAME)
                {
                    curLanguage = mappingParser.Languages["ENU"];
                    return curLanguage.LPS;
                }

                curLanguage = mappingParser.Languages[currentLanguage];
                currentLanguage = curLanguage.LPS;
            }

            catch
            {
                curLanguage = mappingParser.Languages["ENU"];
                currentLanguage = curLanguage.LPS;
            }
            return currentLanguage;
        }

        /// <summary>
        /// Search results go into the response as numeric status strings plus one UpdateInformation
        /// per returned Update. Intermediate progress goes to
        /// SystemUpdate_GetAvailableUpdateCallBack, and the caller's callback is kept in
        /// _getavailableupdatesdelegate. IsCheckingOrInstalling is true for the whole call.
        /// EnvironmentManager.CurrentUapVersion is refreshed first, because each metric below
        /// reports it.
        /// </summary>
        public async Task<UpdateInformationResponse> SystemUpdate_GetAvailableUpdates(UpdateInformationRequest requestXml, Action<Response> intermediateResponseFunction, ExecuteType executeType = ExecuteType.EXE, bool isCmdNeedFilter = false)
        {
            var response = new UpdateInformationResponse();
            IsCheckingOrInstalling = true;
            UpdateInformation[] updates = null;
            bool isVantageLE = false;
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isVantageLE);
            var taskDurationTimer = new Stopwatch();

            // A SCAN request stays SCAN only when the locally supported dock list has a
            // machine_type equal to the attached dock's MachineType. Otherwise the search runs as
            // EXE.
            if (executeType == ExecuteType.SCAN)
            {
                DockInfoResponse dockInfo = GetDockInfo("");
                List<dynamic> localVendorList = USBDevInfo.Instance.GetLocalListSupportedDocks();
                executeType = localVendorList.Any(supported => supported.machine_type == dockInfo.MachineType) ? ExecuteType.SCAN : ExecuteType.EXE;
            }
            try
            {
                if (requestXml != null)
                {
                    // Only the presence of Language matters. Its value is not read; the language
                    // comes from GetCurrentUserLanguage.
                    if (requestXml.Language != null)
                    {
                        NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                    }

                    if (intermediateResponseFunction != null)
                    {
                        _getavailableupdatesdelegate = new getAvailableUpdatesDelegate(intermediateResponseFunction.Invoke);
                    }

                    // Egather data is invalidated before searching, so the search does not reuse
                    // earlier gathered system data.
                    EgatherManager.InvalidateEgather();
                    // Two maps are built in both directions, keyed by Id and by Update, and later
                    // saved together. When several results share an Id, only the first one enters
                    // either map.
                    Dictionary<string, Tvsu.Beans.Update> AvailableupdateList = new Dictionary<string, Tvsu.Beans.Update>();
                    Dictionary<Tvsu.Beans.Update, string> AvailableupdateListBackup = new Dictionary<Tvsu.Beans.Update, string>();
                    taskDurationTimer.Start();
                    // The stopwatch covers only the search itself. Its elapsed seconds are the
                    // duration reported in every metric below.
                    ProgressThread.ResultStatus resultStatus = await PluginController.Instance.SearchUpdates(new pluginsearchprogressDelegate(SystemUpdate_GetAvailableUpdateCallBack), executeType, isCmdNeedFilter);
                    taskDurationTimer.Stop();
                    if (resultStatus == (ProgressThread.ResultStatus.StatusSuccess))
                    {
                        var updateDetails = PluginController.Instance.UpdateDetails();

                        var resultList = updateDetails?.ToList();
                        // A successful search with a null or empty result list leaves Status unset
                        // and sends no metric or history.
                        if ((resultList != null && resultList.Count() > 0))
                        {
                            // The array holds every result, including ones with a repeated Id.
                            // Index i advances once per result, so entries keep the plugin's
                            // order.
                            updates = new UpdateInformation[resultList.Count()];
                            uint i = 0;
                            foreach (Tvsu.Beans.Update update in resultList)
                            {
                                var updateInfo = new UpdateInformation();
                                updateInfo.PackageID = update.Id;

                                if (null != update.Detector && null != update.Detector.CoreqUpdates)
                                {
                                    // Co-requisite Ids are joined with commas, so Ids X and Y give
                                    // "X,Y". An empty CoreqUpdates array yields an empty
                                    // CoreqPackageID.
                                    string coreqIds = string.Empty;
                                    for (int k = 0; k < update.Detector.CoreqUpdates.Length; k++)
                                    {
                                        coreqIds += update.Detector.CoreqUpdates[k].Id + ",";
                                    }

                                    // Remove trailing comma character.
                                    if (coreqIds.Length > 0)
                                    {
                                        coreqIds = coreqIds.Substring(0, coreqIds.Length - 1);
                                    }

                                    updateInfo.CoreqPackageID = coreqIds;
                                }

                                updateInfo.PackageName = update.Package.Name;
                                updateInfo.PackageDesc = update.Title;
                                updateInfo.PackageVersion = update.Package.Version;
                                updateInfo.CurrentInstalledVersion = update.Package.InstalledVersion;
                                updateInfo.Crc = update.XMLSHA256;
                                updateInfo.PackageDescPath = update.LocalPath + update.FileName;
                                DateTime date = update.Package.ReleaseDate.Date;
                                // The release date is written year-month-day with the month and
                                // day padded to two digits. For example, month 3 and day 7 become
                                // "03" and "07".
                                updateInfo.PackageReleaseDate = date.Year + "-" + date.Month.ToString("00") + "-" +
                                    date.Day.ToString("00");
                                updateInfo.PackageVendor = update.Package.Vendor.VendorValue;

                                if (null != update.Package.PackageType)
                                {
                                    updateInfo.PackageType = update.Package.PackageType.Type.ToString();
                                }

                                if (null != update.Package.Severity)
                                {
                                    updateInfo.PackageSeverity = update.Package.Severity.Type.ToString();
                                }

                                if (null != update.Package.Reboot)
                                {
                                    updateInfo.PackageRebootType = update.Package.Reboot.Type.ToString();
                                }

                                updateInfo.PackageSize = update.DownloadSize.ToString();
                                updateInfo.DiskSpaceRequired = update.DiskSpaceNeeded.ToString();
                                updateInfo.PackageTips = update.Summary;
                                // retrive updatev2's readme url
                                IList readmeFilesV2 = update.GetReadmeFiles();
                                // Only the first readme entry is used. A URL ending in ".html" is
                                // kept only when the environment reports HTML readme support;
                                // other URLs are always kept.
                                if (readmeFilesV2.Count > 0)
                                {
                                    Tvt.FileDownloader.FileToDownloadBean fileToDownloadBean = (Tvt.FileDownloader.FileToDownloadBean)readmeFilesV2[0];
                                    if (null != fileToDownloadBean)
                                    {
                                        if (!fileToDownloadBean.ServerPath.EndsWith(".html") || EnvironmentManager.Instance.IsReadmeHtmlSupported)
                                        {
                                            updateInfo.ReadmeUrl = fileToDownloadBean.ServerPath;
                                        }
                                    }
                                }

                                IList licenseFiles = update.GetLicenseFiles();
                                // Only the first license file's server path is exposed.
                                if (licenseFiles.Count > 0)
                                {
                                    Tvt.FileDownloader.FileToDownloadBean FileToDownloadBean = (Tvt.FileDownloader.FileToDownloadBean)licenseFiles[0];
                                    if (null != FileToDownloadBean)
                                    {
                                        updateInfo.LicenseUrl = FileToDownloadBean.ServerPath;
                                    }
                                }

                                updates[i] = updateInfo;
                                if (!AvailableupdateList.ContainsKey(update.Id))
                                {
                                    AvailableupdateList.Add(update.Id, update);
                                    AvailableupdateListBackup.Add(update, update.Id);
                                }

                                i++;
                            }

                            if (0 == updates.Length)
                            {
                                response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.StatusNoUpdate).ToString();
                            }
                            else
                            {
                                // Status carries the enum's numeric value as a string, not its
                                // name.
                                response.Status = Convert.ToUInt32(resultStatus).ToString();
                            }

                            response.UpdateInfo = updates;
                            // Repeat-occurrence metrics are sent before the new result maps and
                            // check history are saved.
                            SendMetricOfProblematicPackage(updates);
                            Tvsu.Engine.PluginDataBase.Instance.SavePluginDatabase(AvailableupdateList, AvailableupdateListBackup);
                            Tvsu.Engine.PluginDataBase.Instance.SaveCheckUpdateHistoy();

                            // Send success metric for checking for updates
                            var totalNumUpdates = updates.Length;

                            CheckForUpdatesEventTaskParams param = new CheckForUpdatesEventTaskParams()
                            {
                                RepoType = MetricEventFactory.RepositoryType,
                                IsLoggedIn = EnvironmentManager.IsLIDLoggedIn,
                                VantageVersion = EnvironmentManager.CurrentUapVersion,
                            };

                            // Each result contributes its Id and severity to the success metric,
                            // alongside the total count.
                            List<CheckForUpdatesEventUpdateDescrption> pkgMetricCountData = new List<CheckForUpdatesEventUpdateDescrption>();
                            foreach (Tvsu.Beans.Update update in resultList)
                            {
                                var pkgMetricCount = new CheckForUpdatesEventUpdateDescrption
                                {
                                    UpdateId = update.Id,
                                    UpdateSeverity = update.Severity
                                };
                                pkgMetricCountData.Add(pkgMetricCount);
                            }

                            NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, totalNumUpdates, param, taskDurationTimer.Elapsed.TotalSeconds.ToString(), Constants.TaskResult.SUCCESS.ToString(), pkgMetricCountData);
                        }
                    }
                    else
                    {
                        // The failure path reports the plugin's status number, possibly remapped
                        // below.
                        response.Status = Convert.ToUInt32(resultStatus).ToString();
                        string exceptionMessage = PluginController.Instance.ExceptionMessage();
                        // Only a download timeout whose plugin message reads "unable to connect to
                        // the remote server" (compared ignoring case) becomes StatusNetAuthFailed.
                        // A null ExceptionMessage does not match and keeps the original status.
                        if ("unable to connect to the remote server" == exceptionMessage?.ToLower(CultureInfo.InvariantCulture) &&
                            ProgressThread.ResultStatus.StatusDownloadTimeOut == resultStatus)
                        {
                            resultStatus = ProgressThread.ResultStatus.StatusNetAuthFailed;
                            response.Status = Convert.ToUInt32(resultStatus).ToString();
                        }

                        // The metric text takes the form of the FAILED result, then "-rc=" and the
                        // lower-cased status name, then ",reason=" and the plugin message.
                        var failureMetricParam = Constants.TaskResult.FAILED +
                            "-rc=" + resultStatus.ToString().ToLower(CultureInfo.InvariantCulture) +
                            ",reason=" + exceptionMessage;

                        // "No update" is not treated as an error. The check history is saved, and
                        // the metric reports SUCCESS with the same rc and reason format.
                        if (ProgressThread.ResultStatus.StatusNoUpdate == resultStatus)
                        {
                            Tvsu.Engine.PluginDataBase.Instance.SaveCheckUpdateHistoy();
                            failureMetricParam = Constants.TaskResult.SUCCESS +
                                "-rc=" + resultStatus.ToString().ToLower(CultureInfo.InvariantCulture) +
                                ",reason=" + exceptionMessage;
                        }
                        CheckForUpdatesEventTaskParams param = new CheckForUpdatesEventTaskParams()
                        {
                            RepoType = MetricEventFactory.RepositoryType,
                            IsLoggedIn = EnvironmentManager.IsLIDLoggedIn,
                            VantageVersion = EnvironmentManager.CurrentUapVersion,
                        };
                        // Failure metrics report zero updates and no per-package data.
                        NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, 0, param, taskDurationTimer.Elapsed.TotalSeconds.ToString(), failureMetricParam, null);
                        logger.Info(String.Format("Checking for updates result info:{0}", failureMetricParam));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception inside the try becomes StatusCommonError. The reason prefers the
                // plugin's own exception message and falls back to the caught exception's message
                // when that is null or empty.
                response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.StatusCommonError).ToString();
                string exceptionMessage = PluginController.Instance.ExceptionMessage();
                if (string.IsNullOrEmpty(exceptionMessage))
                {
                    exceptionMessage = ex.Message;
                }
                var failureMetricCmd = Constants.TaskResult.FAILED +
                    "-rc=" + ProgressThread.ResultStatus.StatusCommonError.ToString().ToLower(CultureInfo.InvariantCulture) +
                    ",reason=" + exceptionMessage;
                CheckForUpdatesEventTaskParams param = new CheckForUpdatesEventTaskParams()
                {
                    RepoType = MetricEventFactory.RepositoryType,
                    IsLoggedIn = EnvironmentManager.IsLIDLoggedIn,
                    VantageVersion = EnvironmentManager.CurrentUapVersion,
                };
                NewMetricCollection.CheckForUpdates(MetricEventFactory.LaunchMode, 0, param, taskDurationTimer.Elapsed.TotalSeconds.ToString(), failureMetricCmd, null);
                logger.Info(String.Format("Exception while handling GetAvailableUpdates contract request.exception info:{0}",
                    ex.ToString()));
            }

            if (null != response)
            {
                // A plain download timeout is reported to the caller as a network timeout. This
                // check runs after the earlier remapping, so only timeouts not turned into
                // StatusNetAuthFailed reach it.
                if (response.Status == Convert.ToUInt32(ProgressThread.ResultStatus.StatusDownloadTimeOut).ToString())
                {
                    response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.StatusNetTimeout).ToString();
                }
            }

            if (null != response)
            {
                // AvailableDriverPackReady is also reported to the caller as a network timeout.
                if (response.Status == Convert.ToUInt32(ProgressThread.ResultStatus.AvailableDriverPackReady).ToString())
                {
                    response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.StatusNetTimeout).ToString();
                }
            }

            // Clears the busy flag on every path that reaches the end, including the
            // handled-exception path.
            IsCheckingOrInstalling = false;
            return response;
        }

        /// <summary>
        /// Reports updates that are offered again after an install was recorded. An offered
        /// PackageID counts when a single history record has both a "PackageID" attribute equal to
        /// it and a "Status" attribute equal to "Installed". Each such package gets one "Repeat
        /// occurrence" exception metric and a record with IsMetricSent set. Later calls, and
        /// repeats within the same array, skip it. The record is written back even when updates is
        /// null or there is no history.
        /// </summary>
        internal void SendMetricOfProblematicPackage(UpdateInformation[] updates)
        {
            var records = GetUpdateHistory();
            var seents = GetProblematicPackages();

            if (updates != null)
            {
                if (records?.UpdateHistoryList != null)
                {
                    foreach (UpdateInformation update in updates)
                    {
                        if (records.UpdateHistoryList.Any(x => x.UpdateAttributeItemList.Any(y => (y.name == "PackageID" && y.value == update.PackageID))
                            && x.UpdateAttributeItemList.Any(y => (y.name == "Status" && y.value == "Installed")))
                            && !seents.ProblematicPackagesHistory.Any(x => x.PackageID == update.PackageID && x.IsMetricSent))
                        {
                            NewMetricCollection.Exception(new ExceptionEventTaskParams { ExceptionInfo = "Repeat occurrence: " + update.PackageID }, "");                            
                            seents.ProblematicPackagesHistory.Add(new ProblematicPackage { PackageID = update.PackageID, IsMetricSent = true, Issue = "Repeat occurrence" });
                        }
                    }
                }                
            }

            SetProblematicPackages(seents);
        }

        /// <summary>
        /// Loads the sent-metric record from _SentMetricOfPackage. A missing file gives an empty
        /// record. Any open, parse or deserialize failure also gives an empty record and logs an
        /// error, so callers only lose the memory of already-sent metrics.
        /// </summary>
        internal ProblematicPackages GetProblematicPackages()
        {
            ProblematicPackages response = new ProblematicPackages();
            try
            {
                if (File.Exists(_SentMetricOfPackage))
                {
                    using (var stream = File.OpenRead(_SentMetricOfPackage))
                    {
                        // The file is loaded as XML and turned back into text before
                        // deserializing.
                        response = Serializer.Deserialize<ProblematicPackages>(XDocument.Load(stream).ToString());
                    }
                }
                else
                {
                    response = new ProblematicPackages();
                }
            }
            catch (Exception)
            {
                response = new ProblematicPackages();
                logger.Logger.Log(Tvt.Util.Log.Level.ERROR, "Error reading file " + _SentMetricOfPackage);
            }
            return response;
        }
    }
}
