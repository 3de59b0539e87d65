// Stand-in for the maker's system-update contract types (Evritra.Modern.Contracts.SystemOptimization
// .SystemUpdate, Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate): the request and
// response payloads of contract SystemOptimization.SystemUpdate, serialised as JSON (and XML).
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public static class ContractConstants
    {
        public static class Get
        {
            public const string ContractName = "SystemOptimization.SystemUpdate";
            public const string CommandNameSetIgnoredUpdates = "Set-IgnoredUpdates";
            public const string CommandNameGetIgnoredUpdates = "Get-IgnoredUpdates";
            public const string CommandNameDoUnloadPlugin = "Do-UnloadPlugin";
            public const string CommandNameCommonDownloadAndInstall = "Do-CommonDownloadAndInstall";
            public const string CommandNameDeleteHisotryItems = "Delete-HistoryItems";
            public const string CommandNameInsertHistoryItems = "Insert-HistoryItems";
            public const string DataTypeSearchProgress = "SearchProgress";
            public const string DataTypeDownloadProgress = "DownloadProgress";
        }
    }

    public class Capability
    {
        public string Key { get; set; }
        public string Keyvalue { get; set; }
    }

    public class CapabilityResponse : Serialization<CapabilityResponse>
    {
        public Capability[] CapabilityList { get; set; }
    }

    public class UpdateInformation
    {
        public string PackageID { get; set; }
        public string CoreqPackageID { get; set; }
        public string PackageName { get; set; }
        public string PackageDesc { get; set; }
        public string PackageVersion { get; set; }
        public string CurrentInstalledVersion { get; set; }
        public string Crc { get; set; }
        public string PackageDescPath { get; set; }
        public string PackageReleaseDate { get; set; }
        public string PackageVendor { get; set; }
        public string PackageType { get; set; }
        public string PackageSeverity { get; set; }
        public string PackageRebootType { get; set; }
        public string PackageSize { get; set; }
        public string DiskSpaceRequired { get; set; }
        public string PackageTips { get; set; }
        public string ReadmeUrl { get; set; }
        public string LicenseUrl { get; set; }
    }

    public class UpdateInformationResponse : Serialization<UpdateInformationResponse>
    {
        public string Status { get; set; }
        public UpdateInformation[] UpdateInfo { get; set; }
    }

    public class CheckForUpdatesResult
    {
        public string Status { get; set; }
        public UpdateInformation[] UpdateInfo { get; set; }
    }

    public class CriticalUpdateRequest : Serialization<CriticalUpdateRequest>
    {
        public string Language { get; set; }
        public string RetrievalMethod { get; set; }
    }

    public class CriticalUpdateNumberResponse : Serialization<CriticalUpdateNumberResponse>
    {
        public string Status { get; set; }
        public string CriticalUpdateNumber { get; set; }
        public UpdateInformation[] UpdateInfo { get; set; }
    }

    public class UpdateParameterItem
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class UpdateParameters : Serialization<UpdateParameters>
    {
        public UpdateParameterItem[] ParameterList { get; set; }
    }

    public class MostRecentUpdateItem
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class MostRecentUpdateInfo : Serialization<MostRecentUpdateInfo>
    {
        public MostRecentUpdateItem[] MostRecentUpdateList { get; set; }
    }

    public class FreeDiskSpaceResponse : Serialization<FreeDiskSpaceResponse>
    {
        public string AvaliableSizeInBytes { get; set; }
    }

    public class ExitWindowsRequest : Serialization<ExitWindowsRequest>
    {
        public string Method { get; set; }
    }

    public class ExitWindowsResponse : Serialization<ExitWindowsResponse>
    {
        public string Status { get; set; }
    }

    public class Control
    {
        public string type { get; set; }
    }

    public class ControlUpdateRequest : Serialization<ControlUpdateRequest>
    {
        public Control control { get; set; }
    }

    public class ControlReturn
    {
        public string type { get; set; }
        public string Status { get; set; }
    }

    public class ControlUpdateResponse : Serialization<ControlUpdateResponse>
    {
        public ControlReturn controlreturn { get; set; }
    }

    public class SetProxyRequest : Serialization<SetProxyRequest>
    {
        public string Proxy { get; set; }
    }

    public class SetProxyResponse : Serialization<SetProxyResponse>
    {
        public string Status { get; set; }
    }

    public class ScheduleItem
    {
        [XmlAttribute]
        public string name { get; set; }
        [XmlAttribute]
        public string value { get; set; }
    }

    [XmlRoot("UpdateSchedule")]
    public class SetScheduleRequest : Serialization<SetScheduleRequest>
    {
        [XmlElement("ScheduleItem")]
        public ScheduleItem[] ScheduleleItem { get; set; }
    }

    public class ScheduleResponse : Serialization<ScheduleResponse>
    {
        public string Status { get; set; }
        public ScheduleItem[] ScheduleleItem { get; set; }
    }

    public class Item
    {
        public string PackageID { get; set; }
        public string action { get; set; }
    }

    public class DownloadAndInstallRequest : Serialization<DownloadAndInstallRequest>
    {
        public Item[] UpdateItem { get; set; }
    }

    public class ResultItem
    {
        public string PackageID { get; set; }
        public string actionResult { get; set; }
    }

    public class DownloadAndInstallResponse : Serialization<DownloadAndInstallResponse>
    {
        public string Status { get; set; }
        public ResultItem[] UpdateResultItem { get; set; }
        public bool RebootNeeded { get; set; }
    }

    /// <summary>The options of an automatic update from the command line (SUHelper's -autoupdate).</summary>
    public class AutoUpdateRequest : Serialization<AutoUpdateRequest>
    {
        [JsonProperty("allowDefer")]
        public bool AllowDefer { get; set; }
        [JsonProperty("include")]
        public string[] Include { get; set; }
        [JsonProperty("exclude")]
        public string[] Exclude { get; set; }
        [JsonProperty("rebootType")]
        public int[] RebootType { get; set; }
        [JsonProperty("packageType")]
        public int[] PackageType { get; set; }
    }

    public class SearchProgressResponse : Serialization<SearchProgressResponse>
    {
        public string CurrentStep { get; set; }
    }
}

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{
    public class IgnoredUpdate
    {
        public string PackageName { get; set; }
        public string IsIgnored { get; set; }
    }

    [XmlRoot("IgnoredUpdates")]
    public class IgnoredUpdateResponse : Serialization<IgnoredUpdateResponse>
    {
        public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();
    }

    public class SetIgnoredUpdateRequest : Serialization<SetIgnoredUpdateRequest>
    {
        public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();
    }

    public class DeleteHistoryItemsRequest : Serialization<DeleteHistoryItemsRequest>
    {
        public string[] HistoryItems { get; set; }
    }

    /// <summary>Items {packageID, installationStatus}, read dynamically.</summary>
    public class InsertHistoryItemsRequest : Serialization<InsertHistoryItemsRequest>
    {
        public Newtonsoft.Json.Linq.JObject[] HistoryItems { get; set; }
    }
}
