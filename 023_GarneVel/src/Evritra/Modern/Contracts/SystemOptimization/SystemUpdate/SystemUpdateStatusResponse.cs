/*
 * Defines the status reply for an update run, the types nested in it, and a separate update
 * history document, each mapped to JSON and XML through attributes. The reply keeps its scalar
 * fields as root attributes. It groups progress for detect-and-install, search, download and
 * install into child objects, alongside the package task list and a check result. Progress counts,
 * sizes and percentages are all held as strings. The history document nests name/value pairs
 * inside history items inside a wrapped list.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using static Tvsu.Util.MetricEventFactory.Constants;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    /// <summary>
    /// status, trigger, pluginVersion and RebootNeeded are written as root attributes; the reboot
    /// attribute name is capitalised, unlike the others. Every other member is a child element.
    /// </summary>
    [XmlRoot("SystemUpdateStatusResponse")]
    public sealed class SystemUpdateStatusResponse : Serialization<SystemUpdateStatusResponse>
    {
        [JsonProperty("status")]
        [XmlAttribute(AttributeName = "status")]
        public string status { get; set; }

        [JsonProperty("trigger")]
        [XmlAttribute(AttributeName = "trigger")]
        public Trigger trigger { get; set; }

        [JsonProperty("pluginVersion")]
        [XmlAttribute(AttributeName = "pluginVersion")]
        public string pluginVersion { get; set; }

        [JsonProperty("statusCode")]
        [XmlElement(ElementName = "StatusCode")]
        public string StatusCode { get; set; }

        [JsonProperty("detectInstallProgress")]
        [XmlElement(ElementName = "DetectInstallProgress")]
        public DetectInstallProgress detectInstallProgress { get; set; }

        [JsonProperty("searchProgress")]
        [XmlElement(ElementName = "SearchProgress")]
        public SearchProgress searchprogress { get; set; }

        [JsonProperty("downloadProgress")]
        [XmlElement(ElementName = "DownloadProgress")]
        public DownloadProgress downloadprogress { get; set; }

        [JsonProperty("installProgress")]
        [XmlElement(ElementName = "InstallProgress")]
        public InstallProgress installprogress { get; set; }
 
        /// <summary>
        /// In XML the task list becomes an UpdateTaskList wrapper with one PackageItem element per
        /// entry; in JSON it is a plain array named updateTaskList.
        /// </summary>
        [JsonProperty("updateTaskList")]
        [XmlArray("UpdateTaskList")]
        [XmlArrayItem("PackageItem")]
        public PackageItem[] itemlist { get; set; }
 
        [JsonProperty("checkForUpdatesResult")]
        [XmlElement(ElementName = "CheckForUpdatesResult")]
        public CheckForUpdatesResult checkforupdatesresult { get; set; }

        /// <summary>
        /// Because it is a bool, this attribute is written on every reply as true or false and is
        /// never omitted.
        /// </summary>
        [JsonProperty("rebootNeeded")]
        [XmlAttribute(AttributeName = "RebootNeeded")]
        public bool RebootNeeded { get; set; }
        /// <summary>
        /// Strings start empty and trigger starts as OnDemand. The progress objects, task list and
        /// check result stay null until filled, and XmlSerializer writes no element for a null
        /// member.
        /// </summary>
        public SystemUpdateStatusResponse()
        {
            status = string.Empty;
            trigger = Trigger.OnDemand;
            pluginVersion = string.Empty;
            StatusCode = string.Empty;
            RebootNeeded = false;
        }
    }

    /// <summary>
    /// A single percentage for the combined detect-and-install phase, held as text.
    /// </summary>
    public sealed class DetectInstallProgress
    {
        [JsonProperty("progressinPercentage")]
        [XmlElement(ElementName = "ProgressinPercentage")]
        public string ProgressinPercentage { get; set; }
        public DetectInstallProgress()
        {
            this.ProgressinPercentage = string.Empty;
        }
    }

    /// <summary>
    /// The search step name and its percentage, both held as text and both empty by default.
    /// </summary>
    public sealed class SearchProgress
    {
        [JsonProperty("currentStep")]
        [XmlElement(ElementName = "CurrentStep")]
        public string CurrentStep { get; set; }

        [JsonProperty("progressinPercentage")]
        [XmlElement(ElementName = "ProgressinPercentage")]
        public string ProgressinPercentage { get; set; }
        public SearchProgress()
        {
            CurrentStep = string.Empty;
            ProgressinPercentage = string.Empty;
        }
    }

    /// <summary>
    /// Sizes, percentage and pending package count are all strings, so whoever fills or reads them
    /// does the number formatting and parsing.
    /// </summary>
    public sealed class DownloadProgress
    {
        [JsonProperty("downloadedSize")]
        [XmlElement(ElementName = "DownloadedSize")]
        public string DownloadedSize { get; set; }

        [JsonProperty("totalSize")]
        [XmlElement(ElementName = "TotalSize")]
        public string TotalSize { get; set; }

        [JsonProperty("progressinPercentage")]
        [XmlElement(ElementName = "ProgressinPercentage")]
        public string ProgressinPercentage { get; set; }

        [JsonProperty("pendingDownloadPackagesNumber")]
        [XmlElement(ElementName = "PendingDownloadPackagesNumber")]
        public string PendingDownloadPackagesNumber { get; set; }
        public DownloadProgress()
        {
            DownloadedSize = string.Empty;
            TotalSize = string.Empty;
            ProgressinPercentage = string.Empty;
            PendingDownloadPackagesNumber = string.Empty;
        }
    }

    /// <summary>
    /// The package being installed and the installed and pending counts, all held as text.
    /// </summary>
    public sealed class InstallProgress
    {
        [JsonProperty("currentlyInstallPackageID")]
        [XmlElement(ElementName = "CurrentlyInstallPackageID")]
        public string CurrentlyInstallPackageID { get; set; }

        [JsonProperty("installedpackagesNumber")]
        [XmlElement(ElementName = "InstalledpackagesNumber")]
        public string InstalledpackagesNumber { get; set; }

        [JsonProperty("pendingInstallPackagesNumber")]
        [XmlElement(ElementName = "PendingInstallPackagesNumber")]
        public string PendingInstallPackagesNumber { get; set; }

        [JsonProperty("progressinPercentage")]
        [XmlElement(ElementName = "ProgressinPercentage")]
        public string ProgressinPercentage { get; set; }
        public InstallProgress()
        {
            CurrentlyInstallPackageID = string.Empty;
            InstalledpackagesNumber = string.Empty;
            PendingInstallPackagesNumber = string.Empty;
            ProgressinPercentage = string.Empty;
        }
    }

    /// <summary>
    /// One entry of the task list. Its XML element for PackageName is lowercase packageName, unlike
    /// its siblings. The constructor leaves PackageName and ReadmeUrl null while every other field
    /// starts empty.
    /// </summary>
    public sealed class PackageItem
    {
        [JsonProperty("packageItemIndex")]
        [XmlElement(ElementName = "PackageItemIndex")]
        public string PackageItemIndex { get; set; }

        [JsonProperty("packageID")]
        [XmlElement(ElementName = "PackageID")]
        public string PackageID { get; set; }
        
        [JsonProperty("packageName")]
        [XmlElement(ElementName = "packageName")]
        public string PackageName { get; set; }

        [JsonProperty("packageDisplayName")]
        [XmlElement(ElementName = "PackageDisplayName")]
        public string PackageDisplayName { get; set; }

        [JsonProperty("packageState")]
        [XmlElement(ElementName = "PackageState")]
        public string PackageState { get; set; }

        [JsonProperty("packageRebootType")]
        [XmlElement(ElementName = "PackageRebootType")]
        public string PackageRebootType { get; set; }

        [JsonProperty("packageVersion")]
        [XmlElement(ElementName = "PackageVersion")]
        public string PackageVersion { get; set; }

        [JsonProperty("packageType")]
        [XmlElement(ElementName = "PackageType")]
        public string PackageType { get; set; }

        [JsonProperty("diskSpaceRequired")]
        [XmlElement(ElementName = "DiskSpaceRequired")]
        public string DiskSpaceRequired { get; set; }

        [JsonProperty("packageVendor")]
        [XmlElement(ElementName = "PackageVendor")]
        public string PackageVendor { get; set; }

        [JsonProperty("readmeUrl")]
        [XmlElement(ElementName = "ReadmeUrl")]
        public string ReadmeUrl { get; set; }

        public PackageItem()
        {
            PackageItemIndex = string.Empty;
            PackageID = string.Empty;
            PackageDisplayName = string.Empty;
            PackageState = string.Empty;
            PackageRebootType = string.Empty;
            PackageVersion = string.Empty;
            PackageType = string.Empty;
            DiskSpaceRequired = string.Empty;
            PackageVendor = string.Empty;
        }
    }

    /// <summary>
    /// A name/value pair written as two attributes on one element, both empty by default.
    /// </summary>
    public sealed class UpdateAttributeItem
    {
        [JsonProperty("name")]
        [XmlAttribute(AttributeName = "name")]
        public string name { get; set; }

        [JsonProperty("value")]
        [XmlAttribute(AttributeName = "value")]
        public string value { get; set; }

        public UpdateAttributeItem()
        {
            this.name = string.Empty;
            this.value = string.Empty;
        }
    }

    /// <summary>
    /// XmlElement on a list writes each pair as a repeated Item element directly inside the history
    /// item, with no wrapper. The list is null until it is set.
    /// </summary>
    public sealed class UpdateHistoryItem
    {
        [JsonProperty("item")]
        [XmlElement("Item")]
        public System.Collections.Generic.List<UpdateAttributeItem> UpdateAttributeItemList { get; set; }
    }

    /// <summary>
    /// Root of the history document, in which UpdateHistoryList wraps one UpdateHistoryItem element
    /// per entry.
    /// </summary>
    [XmlRoot("UpdateHistory")]
    public sealed class UpdateHistory : Serialization<UpdateHistory>
    {
        [JsonProperty("updateHistoryList")]
        [XmlArray("UpdateHistoryList")]
        [XmlArrayItem("UpdateHistoryItem")]
        public UpdateHistoryItem[] UpdateHistoryList { get; set; }
    }
}
