/*
 * Collects the installed-program inventory from the Windows Uninstall registry keys and uploads it
 * through the plugin host as a multipart POST, but only when it differs from the last saved copy
 * or after a new registration. configSettings reads the policy and arms a one-shot timer through
 * calculateTimeUntilFristSync. Both timer and notification calls end in tryUploadApplicationList,
 * which builds the list with GetInstalledPrograms, compares it with appList.json in
 * isTheSameAppList and calls TryInvokeHttpRequest. Flags and timers are static and shared by all
 * instances, and the network and registration flags are set from outside. After a successful
 * upload, AppSyncTime.json and appList.json set the delay of the next first sync.
 */
namespace CoreTelemetryPlugin
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Evritra.PluginUtilities;
    using PluginUtilities;
    using System.Text;
    using Microsoft.Win32.SafeHandles;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using Microsoft.Win32;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Serialized as the "metadata" form part next to the uploaded file; hash is filled with the
    /// SHA-256 of the uploaded JSON, and name stays fixed at appList.json.
    /// </summary>
    class AppListMetadata
    {
        public string hash;
        public string name = "appList.json";
    }

    /// <summary>
    /// Holds one upload pipeline. Because the flags, the list JSON and both timers are static, a
    /// second instance would share and replace the first one's timers.
    /// </summary>
    class ApplicationListAgent
    {
        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly ManualResetEvent _initializationDone;
        public static string frequency { get; set; }
        public static List<string> packageTypes { get; set; }

        static int dayFrequencyInSeconds;
        public static bool uploadAppListOnReconnect { get; set; }

        public static bool isNetworkConnected { get; set; }
        public static bool isDeviceRegister { get; set; }
        public static bool isNewRegisteration { get; set; }

        /// <summary>
        /// The app_settings array from the last configuration passed to configSettings.
        /// </summary>
        JArray appSettings;

        /// <summary>
        /// JSON of the last list built by GetInstalledPrograms; TryInvokeHttpRequest and the save
        /// request read it, so the list must be built before either runs.
        /// </summary>
        static string appListJsonString;
        static bool isAppReportingEnabled;
        /// <summary>
        /// Set once TryInvokeHttpRequest runs out of retries. It blocks every later attempt until a
        /// new registration clears it.
        /// </summary>
        static bool isRetryStrategyExceeds;

        /// <summary>
        /// frequencyTimer drives the periodic sync; notificationTimer runs uploads asked for by
        /// notifications. Both are one-shot and are replaced rather than re-armed.
        /// </summary>
        static System.Threading.Timer frequencyTimer;
        static System.Threading.Timer notificationTimer;

        private readonly string applicationId = "Evritra.udc";
        private readonly string applicationType = "windows-legacy";


        /// <summary>
        /// Serializes tryUploadApplicationList so that the two timers cannot run an upload at the
        /// same time.
        /// </summary>
        private object lockTryUploadApplicationList = new object();
        public ApplicationListAgent(PluginHostInvokerV1 pluginHost, ManualResetEvent initializationDone)
        {
            _pluginHost = pluginHost;
            _initializationDone = initializationDone;
            // Both timers start disarmed (Infinite due time) until configuration or a notification
            // arms them.
            frequencyTimer = new Timer(new TimerCallback(eventTryUploadApplicationList), null, Timeout.Infinite, Timeout.Infinite);
            notificationTimer = new Timer(new TimerCallback(eventTryUploadApplicationList), null, Timeout.Infinite, Timeout.Infinite);
        }
       
        /// <summary>
        /// Asks the host for the client status: the device counts as registered when tenantName is
        /// not blank. Network state comes from the WinINet connectivity check, and its description
        /// flags are discarded.
        /// </summary>
        public void getRegiterAndNetworkStatus()
        {
            string result = _pluginHost.Send("Get-UdcStatus", "");
            var jsonResult = JsonConvert.DeserializeObject<Evritra.Udc.ClientBroker.Dotnet.Result>(result);
            var objSerialized = jsonResult.cppCliMessage.response.data;
            JObject obj = JObject.Parse(objSerialized);
            isDeviceRegister = !string.IsNullOrWhiteSpace(obj["tenantName"].ToString());
            int description;
            isNetworkConnected = InternetGetConnectedState(out description, 0);
        }
        
        /// <summary>
        /// Stamps the current local time with its UTC offset into SharedDB\AppSyncTime.json;
        /// calculateTimeUntilFristSync reads this file to delay the next sync.
        /// </summary>
        public void generateSyncTime()
        {
            string directoryPath = "\\Evritra\\UDC\\SharedDB";
            DateTime now = DateTime.Now;
            string readableDateTimeString = now.ToString("yyyy-MM-ddTHH:mm:ss%K");
            
            directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + directoryPath;
            string filePath = directoryPath + "\\AppSyncTime.json";
            System.IO.File.WriteAllText(filePath, "{ \"synctime\": \"" + readableDateTimeString + "\"}");
        }

       /// <summary>
       /// Reads the key's last-write FILETIME through RegQueryInfoKey and returns it as a UTC date
       /// in yyyyMMdd form, the same form as the InstallDate value. This lets the caller parse
       /// either one the same way.
       /// </summary>
       private string getLastWriteTime(RegistryKey registryKey)
       {
           var value = new StringBuilder();
           uint lpcbMaxSubKeyLen;
           uint lpcbMaxClassLen;
           uint lpcValues;
           uint lpcbMaxValueLen;
           uint lpcbSecurityDescriptor;
           uint lpcbMaxValueNameLen;
           uint lpcSubKeys;
           var lpcbName = (uint)value.Capacity;
           var writtenTimestamp = 0L;

           RegQueryInfoKey(registryKey.Handle, out value, ref lpcbName, IntPtr.Zero, out lpcSubKeys, out lpcbMaxSubKeyLen, out lpcbMaxClassLen,
               out lpcValues, out lpcbMaxValueNameLen, out lpcbMaxValueLen, out lpcbSecurityDescriptor, ref writtenTimestamp);

           return DateTime.FromFileTimeUtc(writtenTimestamp).ToString("yyyyMMdd");
       }

       /// <summary>
       /// Writes the received list JSON to DB\appList.json, replacing any earlier copy. This is the
       /// file isTheSameAppList compares against.
       /// </summary>
       public void generateAppListFile(string jsonString)
       {
           string directoryPath = "\\Evritra\\UDC\\DB";
           directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + directoryPath;
           string filePath = directoryPath + "\\appList.json";
           System.IO.File.WriteAllText(filePath,jsonString);
       }

        /// <summary>
        /// Takes the configuration JSON and looks through udc_config.config_policy.app_settings for
        /// the entry whose application_id matches this agent. Reporting is on only if that entry
        /// has an appPolicy whose packageTypes include "windows-legacy". In that case the frequency
        /// is stored and the first sync is scheduled; otherwise the periodic timer is disposed.
        /// Entries for other ids are ignored.
        /// </summary>
        public void configSettings(string configFile)
        { 
            var config = JObject.Parse(configFile);
            appSettings = config["udc_config"]["config_policy"]["app_settings"].ToObject<JArray>();
            _pluginHost.LogMessage(MessageLevel.Info, appSettings.ToString());
            foreach (JToken setting in appSettings)
            {
                JObject setting_object = (JObject)setting;

                if (setting_object["application_id"].ToString() == applicationId)
                {
                    AppSetting settingPolicy = JsonConvert.DeserializeObject<AppSetting>(setting_object.ToString());
                    if (settingPolicy.Settings.appPolicy != null && settingPolicy.Settings.appPolicy.appReporting.packageTypes.Contains(applicationType))
                    {
                        frequency = settingPolicy.Settings.appPolicy.appReporting.frequency;
                        packageTypes = settingPolicy.Settings.appPolicy.appReporting.packageTypes;
                        isAppReportingEnabled = true;
                        calculateTimeUntilFristSync();
                    }
                    else
                    {
                        isAppReportingEnabled = false;
                        frequencyTimer.Dispose();
                    }
                }

            }
        }
       
        
        /// <summary>
        /// Rebuilds from the saved appList.json the same fingerprint that GetInstalledPrograms
        /// returns (name, version and publisher of each app, joined by ", ") and compares the
        /// strings. Both lists were sorted with AppDetailsComparer, so equal inventories give equal
        /// strings. A missing file counts as a change.
        /// </summary>
        public bool isTheSameAppList(ref string composedAppList)
        {
            string directoryPath = "\\Evritra\\UDC\\DB";
            directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + directoryPath;
            string filePath = directoryPath + "\\appList.json";
            if (System.IO.File.Exists(filePath))
            {
                var jsonString = File.ReadAllText(filePath);
                var appList= JsonConvert.DeserializeObject<ApplicatinDetailsList>(jsonString);
                var appListString = string.Join(", ", appList.AppDetailsList.Select(application => (application.displayName+application.displayVersion+application.publisher)));
                return composedAppList == appListString;
            }
            else{
                return false;
            }
        }
        /// <summary>
        /// Converts frequency such as "7d" into seconds, with the day count clamped to 1..24. For
        /// example, "7d" gives 7 × 86400 = 604800, "30d" gives 24 days, "0d" gives 1 day, and
        /// anything else ("12h", "", null) gives 86400. 24 days is 2,073,600,000 ms, which still
        /// fits in the int the Timer takes.
        /// </summary>
        public void calculateTimeUntilFristSync()
        {
            bool badDayFrequencyFormat = true;
            if (!string.IsNullOrEmpty(frequency) && frequency[frequency.Length - 1] == 'd' && int.TryParse(frequency.Substring(0, frequency.Length - 1), out dayFrequencyInSeconds))
            {
                if (dayFrequencyInSeconds > 24)
                {
                    dayFrequencyInSeconds = 24;
                }
                if (dayFrequencyInSeconds <= 0)
                {
                    dayFrequencyInSeconds = 1;
                }
                // From here the field holds seconds, no longer days.
                dayFrequencyInSeconds = dayFrequencyInSeconds * 60 * 60 * 24;
                badDayFrequencyFormat = false;
            }

            if (badDayFrequencyFormat)
            {
                dayFrequencyInSeconds = 86400;
            }

            string directoryPath = "\\Evritra\\UDC\\SharedDB";
            string appListDirectoryPath = "\\Evritra\\UDC\\DB";
            directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + directoryPath + "\\AppSyncTime.json";
            appListDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + appListDirectoryPath + "\\appList.json";
            int uploadTimer = 0;
            // The wait is shortened only when both the last sync time and a saved list exist. For
            // example, a sync 2 days ago with "7d" gives about 5 days; if either file is missing
            // or the period has passed, uploadTimer stays 0 and the timer fires at once.
            if (File.Exists(directoryPath) && File.Exists(appListDirectoryPath))
            {
                var jsonString = File.ReadAllText(directoryPath);
                var appSyncTime = JsonConvert.DeserializeObject<AppSyncTime>(jsonString);
                DateTime expireDateTime = appSyncTime.dateTime.AddSeconds(dayFrequencyInSeconds);
                DateTime now =  DateTime.Now;
                if (now < expireDateTime)
                { 
                    uploadTimer = (int)(expireDateTime - now).TotalSeconds;
                }
            }
            frequencyTimer.Dispose();
            // One-shot timer. Each attempt that gets past the guards arms the next period.
            frequencyTimer = new Timer(new TimerCallback(eventTryUploadApplicationList), null, uploadTimer*1000, Timeout.Infinite);
           
        }
        
        /// <summary>
        /// Timer callback shared by both timers; the state argument is unused.
        /// </summary>
        private void eventTryUploadApplicationList(Object source)
        {
            tryUploadApplicationList();
        }

        /// <summary>
        /// Arms a due-time-0 one-shot timer so the upload runs on a thread-pool thread rather than
        /// blocking the notification caller. Disposing first drops any pending run of the previous
        /// notification timer.
        /// </summary>
        public void tryUploadApplicationListOnThread()
        {
            notificationTimer.Dispose();
            notificationTimer = new Timer(new TimerCallback(eventTryUploadApplicationList), null, 0, Timeout.Infinite);
        }
        /// <summary>
        /// Runs one sync attempt under the lock, after waiting until the plugin's initialization
        /// event is set. It returns false when a guard stops the attempt, and true once it got past
        /// the guards, even if the upload itself failed or threw. Going offline records
        /// uploadAppListOnReconnect so the plugin retries when a "connected" notification arrives.
        /// </summary>
        public bool tryUploadApplicationList()
        {
            lock (lockTryUploadApplicationList)
            {
                _initializationDone.WaitOne();
                if (!isNetworkConnected)
                {
                    uploadAppListOnReconnect = true;
                    return false;
                }

                if (isRetryStrategyExceeds)
                {
                    return false;
                }

                if (!isAppReportingEnabled)
                {
                    return false;
                }

                if (!isDeviceRegister)
                {
                    return false;
                }
                try
                {

                    // Building the list also refreshes appListJsonString, which the request and
                    // the save below send.
                    string composedAppList= GetInstalledPrograms();
                    bool uploadAction = !isTheSameAppList(ref composedAppList);
                    // A new registration forces the upload and clears the retry block. The flag is
                    // reset before TryInvokeHttpRequest, which refuses to send while it is still
                    // set.
                    if (isNewRegisteration)
                    {
                        uploadAction = true;
                        isRetryStrategyExceeds = false;
                        isNewRegisteration = false;
                    }
                    // An unchanged list sends no request.
                    if (uploadAction && TryInvokeHttpRequest(0) == true)
                    {
                        // Only after a 2xx reply are the sync time written and the list sent to be
                        // saved as appList.json. Otherwise the next comparison still sees the
                        // older file and tries again.
                        generateSyncTime();
                        // The elevated instance of the plugin handles SaveAppListToFile by writing
                        // appList.json through generateAppListFile.
                        _pluginHost.SendToTarget("SaveAppListToFile", appListJsonString, "fd9955eb-4fa6-4653-82d6-8c9785a95427", "CoreTelemetryPlugin.System");
                    }
                    frequencyTimer.Dispose();
                    // The next sync is one full period from now, also after an unchanged list or
                    // a failed upload.
                    frequencyTimer = new Timer(new TimerCallback(eventTryUploadApplicationList), null, dayFrequencyInSeconds * 1000, Timeout.Infinite);
                } 
                catch (Exception ex)
                {
                    _pluginHost.LogMessage(MessageLevel.Info, "Exception occured " + ex.Message);
                }
                return true;
            }
           
        }
        
        /// <summary>
        /// Sends appListJsonString as a multipart/form-data POST with a "file" part and a
        /// "metadata" part carrying its SHA-256. A 429 or 5xx reply is retried recursively, with
        /// counter as the attempt number. A 2xx reply gives true, and anything else gives false.
        /// </summary>
        public bool TryInvokeHttpRequest(int counter)
        {
            if (isNewRegisteration)
            {
                return false;
             }
            
            AppListMetadata metadata = new AppListMetadata();
                
             byte[] bytes = Encoding.UTF8.GetBytes(appListJsonString);
             using (var sha = System.Security.Cryptography.SHA256.Create())
             {
                 var hash = sha.ComputeHash(bytes);
                 // Lower-case hex of the digest with the dashes removed: 64 characters.
                 metadata.hash = BitConverter.ToString(hash).Replace("-", "").ToLower();
             }

             var metadataJsonString = JsonConvert.SerializeObject(metadata);
                
             var invokeHttpData = new InvokeHttpData();
                
             invokeHttpData.headers = new Dictionary<string, string>();
                
             // The boundary is unique per call because it is built from the current tick count in
             // hex.
             string boundary = "------------------------" + DateTime.Now.Ticks.ToString("x");
             invokeHttpData.headers.Add("Content-Type", "multipart/form-data; boundary = " + boundary);
                
             String bodyFileProperty = string.Format(
                     "\r\n--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"appList.json\"\r\nContent-Type: application/json\r\n\r\n{1}\r\n--{0}",
                     boundary, 
                     appListJsonString);
                   
             // The "file" part ends with a boundary line, so this part starts right after it and
             // closes the body with the final "--" boundary marker.
             String bodytMetaDataProperty = string.Format(
                     "\r\nContent-Disposition: form-data; name=\"metadata\";\r\nContent-Type: application/json \r\n\r\n{1}\r\n--{0}--\r\n",
                     boundary, 
                     metadataJsonString);
                       

             invokeHttpData.relativeUrl = "/storage-service/v1/data-types/06724e35-ad5b-4b99-8e09-32652d0e362c/managed-uploads";
             invokeHttpData.payload = bodyFileProperty + bodytMetaDataProperty;
             invokeHttpData.httpMethod = "post";


            string invokeHttpDataJsonString = JsonConvert.SerializeObject(invokeHttpData);
            string response = _pluginHost.Send("Invoke-HttpRequest", invokeHttpDataJsonString);
            var jsonResult = JsonConvert.DeserializeObject<Evritra.Udc.ClientBroker.Dotnet.Result>(response);
            var objSerialized = jsonResult.cppCliMessage.response.data;

          
            JObject obj = JObject.Parse(objSerialized);
            var responsecode = obj["httpResponseCode"].ToString();
            
            var fullUrl = obj["fullUrl"].ToString();

            bool uploadStatus = false;
            // Backoff: before retry n+1 the call sleeps 60000 × (2^n + jitter) ms, with jitter in
            // [0, 2^n). For example, n=0 waits 1 min and n=4 waits 16 to 31 min. This runs on the
            // caller's thread and inside the upload lock. After 5 retries the flag stops all later
            // attempts.
            if (responsecode == "429" || (Convert.ToInt32(responsecode) >= 500 && Convert.ToInt32(responsecode) < 600))
            { 
                if (counter < 5)
                {
                    Random r = new Random();
                    int rMin = 0;
                    int rMax = (int)Math.Pow(2, counter);
                    int rJitter = r.Next(rMin, rMax);
                    counter++;
                    Thread.Sleep(60000 * (rMax+rJitter));
                    uploadStatus = TryInvokeHttpRequest(counter);
                }
                else
                {
                    isRetryStrategyExceeds = true;
                }

            }
            // Also checked after a retry, but the retry's own result in uploadStatus is kept
            // unless this original code is 2xx.
            if (Convert.ToInt32(responsecode) >= 200 && Convert.ToInt32(responsecode) < 300)
            {
                _pluginHost.LogMessage(MessageLevel.Info, "Response: "+obj["responseBody"].ToString());
                uploadStatus = true;
            }

            return uploadStatus;
        }

        //Method to get the list of installed programs as a serialized application list.
        public string GetInstalledPrograms()
        {
            ApplicatinDetailsList  applicatinDetailsList = new ApplicatinDetailsList();
            applicatinDetailsList.AppDetailsList = new List<AppDetails>();
            string registryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            string registryPath64bit = "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

            DateTime now = DateTime.Now;
            // Local time with its UTC offset. Its last six characters are later appended to each
            // install date.
            applicatinDetailsList.dateTime = now.ToString("yyyy-MM-ddTHH:mm:ss%K");

            GetInstalledPrograms(registryPath, true, ref applicatinDetailsList);

            GetInstalledPrograms(registryPath, false, ref applicatinDetailsList);

            GetInstalledPrograms(registryPath64bit, true, ref applicatinDetailsList);

            GetInstalledPrograms(registryPath64bit, false, ref applicatinDetailsList);
            applicatinDetailsList.AppDetailsList.Sort(new AppDetailsComparer());
            JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            appListJsonString = JsonConvert.SerializeObject(applicatinDetailsList, jsonSerializerSettings);
            return string.Join(", ", applicatinDetailsList.AppDetailsList.Select(application => (application.displayName+application.displayVersion+application.publisher)));
            
        }

        /// <summary>
        /// Adds the entries of one Uninstall key. An entry is skipped if it lacks UninstallString,
        /// is a system component (SystemComponent DWORD 1), has ReleaseType or ParentKeyName, or
        /// has no DisplayName. A missing key is only logged.
        /// </summary>
        public void GetInstalledPrograms(string registryPath, bool isLocalMachineKey,
                                    ref ApplicatinDetailsList applicatinDetailsList)
        {
            RegistryKey localKey;
            if (isLocalMachineKey == true)
            {
                localKey = Registry.LocalMachine.OpenSubKey(registryPath);
            }
            else
            {
                localKey = Registry.CurrentUser.OpenSubKey(registryPath);
            }
            if (localKey != null)
            {
                foreach (string skName in localKey.GetSubKeyNames())
                {
                    using (RegistryKey rk = localKey.OpenSubKey(skName))
                    {
                        bool inexistingUninstallString = rk.GetValue("UninstallString") == null;
                        bool isUpdatePackage = false;
                        bool isSystemComponent = false;
                        if (rk.GetValue("SystemComponent") != null && rk.GetValue("SystemComponent") is Int32 &&
                            (Int32)rk.GetValue("SystemComponent") == 1)
                        {
                            isSystemComponent = true;
                        }
                        isUpdatePackage = isSystemComponent ||
                                          rk.GetValue("ReleaseType") != null ||
                                          rk.GetValue("ParentKeyName") != null;
                        if (inexistingUninstallString || isUpdatePackage)
                            continue;

                        var DisplayName = rk.GetValue("DisplayName") as String;
                        if (string.IsNullOrEmpty(DisplayName))
                            continue;

                        AppDetails appDetails = new AppDetails();
                        appDetails.displayName = DisplayName;

                        var EstimatedSize = rk.GetValue("EstimatedSize");
                        string sEstimatedSize = (EstimatedSize != null) ? EstimatedSize.ToString() : null;
                        // An EstimatedSize of "0" counts as absent, so no size is written for it.
                        sEstimatedSize = sEstimatedSize != "0" ? sEstimatedSize : null;
                        if (!string.IsNullOrEmpty(sEstimatedSize))
                        {
                            int estimatedSize;
                            Int32.TryParse(sEstimatedSize, out estimatedSize);
                            appDetails.estimatedSize = estimatedSize.ToString();
                        }

                        appDetails.applicationType = applicationType;
                        var DisplayVersion = rk.GetValue("DisplayVersion") as String;
                        if (!string.IsNullOrEmpty(DisplayVersion))
                        {
                            appDetails.displayVersion = DisplayVersion;
                        }

                        var Publisher = rk.GetValue("Publisher") as String;
                        if (!string.IsNullOrEmpty(Publisher)) 
                        {
                            appDetails.publisher = Publisher;
                        }

                        var potentialInstallDate = rk.GetValue("InstallDate") as String;
                        string installDateFormat = "yyyyMMdd";
                        DateTime installDate;
                        // ValidateInstallDate
                        bool validInstallDate = DateTime.TryParseExact(potentialInstallDate, installDateFormat,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out installDate);

                        // A missing or malformed InstallDate falls back to the key's last-write
                        // date, which is already in yyyyMMdd form.
                        if (!validInstallDate || string.IsNullOrEmpty(potentialInstallDate))
                            potentialInstallDate = getLastWriteTime(rk);

                        // Midnight is added to match the format that ParseExact expects.
                        potentialInstallDate = potentialInstallDate + " 00:00:00";
                        string dateFormat = "yyyyMMdd HH:mm:ss";
                        DateTime dt = DateTime.ParseExact(potentialInstallDate, dateFormat,
                            System.Globalization.CultureInfo.InvariantCulture);
                        string readableInstallDate = dt.ToString("yyyy-MM-ddTHH:mm:ss%K");
                        // The parsed date has no kind, so %K adds nothing. The list timestamp's
                        // last six characters (the local offset, such as "+05:30") are appended
                        // instead, giving "yyyy-MM-ddT00:00:00+05:30".
                        if (applicatinDetailsList.dateTime.Length > 6)
                        {
                            readableInstallDate = readableInstallDate + applicatinDetailsList.dateTime.Substring(applicatinDetailsList.dateTime.Length - 6);
                        }
                        appDetails.installDate = readableInstallDate;
                        applicatinDetailsList.AppDetailsList.Add(appDetails);
                        
                    }
                    
                }
                return;
            }
            _pluginHost.LogMessage(MessageLevel.Info, "Registry key not found for path: " + registryPath);
        }

      
        /// <summary>
        /// P/Invoke for RegQueryInfoKey; only lpftLastWriteTime is used by getLastWriteTime.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int RegQueryInfoKey(
            SafeRegistryHandle hkey,
            out StringBuilder lpClass,
            ref uint lpcbClass,
            IntPtr lpReserved,
            out uint lpcSubKeys,
            out uint lpcbMaxSubKeyLen,
            out uint lpcbMaxClassLen,
            out uint lpcValues,
            out uint lpcbMaxValueNameLen,
            out uint lpcbMaxValueLen,
            out uint lpcbSecurityDescriptor,
            ref long lpftLastWriteTime);
      
        /// <summary>
        /// WinINet check used by getRegiterAndNetworkStatus to seed isNetworkConnected.
        /// </summary>
        [DllImport("wininet.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);

    }

}
