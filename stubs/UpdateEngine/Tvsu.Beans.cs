// Stand-in for the update engine's package beans (Tvsu.Beans): an update read from a package
// descriptor of the local repository folder (see Tvsu.Engine.PackageRepository), its package
// data and its status.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tvt.FileDownloader;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Beans
{
    /// <summary>
    /// Status of an update in the engine's database. The names of the engine's generations that
    /// mean the same status share one value.
    /// </summary>
    public enum UpdateStatus
    {
        INSTALL_SUCCESSFUL = 0, Installed = 0, INSTALLED = 0, UPDATE_INSTALL_SUCCESS = 0,
        INSTALL_FAILED = 1, InstallFailed = 1, UPDATE_INSTALL_FAILED = 1,
        CANCELED = 2, Cancelled = 2, Canceled = 2, UPDATE_USER_CANCELLED = 2,
        DOWNLOAD_FAILED = 3, UPDATE_DOWNLOAD_FAILED = 3,
        Failed = 4,
        NeverChecked = 5,
        NotInstalled = 6, UPDATE_STATUS_NOT_UPDATED = 6,
        NOACTION = 7,
        InstalledNeedReboot = 8
    }

    public class Desc { public string Value { get; set; } }
    public class Title { public Desc[] Descs { get; set; } }
    public class Vendor { public string VendorValue { get; set; } }
    public class PackageTypeInfo { public PackageType Type { get; set; } }
    public class Severity { public SeverityType Type { get; set; } }
    public class Reboot { public RebootType Type { get; set; } }

    public class Package
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string InstalledVersion { get; set; }
        public DateTime ReleaseDate { get; set; }
        public Vendor Vendor { get; set; }
        public PackageTypeInfo PackageType { get; set; }
        public Severity Severity { get; set; }
        public Reboot Reboot { get; set; }
        public Title Title { get; set; }
    }

    public class UpdateDetector
    {
        public Update[] CoreqUpdates { get; set; }
        public Update[] ChildUpdates { get; set; }
    }

    /// <summary>
    /// An update: a descriptor file &lt;Package id= name= version= severity= reboot= type=
    /// releaseDate= vendor= size= installedVersion= coreqs=&gt; with child elements Title, Summary,
    /// Readme, License, Installer (file paths or URLs).
    /// </summary>
    public class Update
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Severity => Package?.Severity?.Type.ToString();
        public UpdateStatus Status { get; set; } = UpdateStatus.NeverChecked;
        public long InstallDate { get; set; }
        public string LocalPath { get; set; }
        public string FileName { get; set; }
        public string XMLSHA256 { get; set; }
        public long DownloadSize { get; set; }
        public long DiskSpaceNeeded { get; set; }
        public Package Package { get; set; }
        public UpdateDetector Detector { get; set; }
        internal string[] CoreqIds { get; set; } = new string[0];
        internal XElement Descriptor { get; set; }

        public static Update Load(string descriptorPath)
        {
            var x = XElement.Load(descriptorPath);
            string a(string name) => (string)x.Attribute(name);
            var title = (string)x.Element("Title") ?? a("name");
            var update = new Update
            {
                Id = a("id"),
                Title = title,
                Summary = (string)x.Element("Summary"),
                LocalPath = Path.GetDirectoryName(Path.GetFullPath(descriptorPath)) + Path.DirectorySeparatorChar,
                FileName = Path.GetFileName(descriptorPath),
                XMLSHA256 = Tvsu.Util.CrcGenerator.GetSHA256Hash(descriptorPath),
                DownloadSize = long.TryParse(a("size"), out var size) ? size : 0,
                Descriptor = x,
                CoreqIds = (a("coreqs") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray(),
                Package = new Package
                {
                    Id = a("id"),
                    Name = a("name"),
                    Version = a("version"),
                    InstalledVersion = a("installedVersion") ?? "",
                    ReleaseDate = DateTime.TryParse(a("releaseDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue,
                    Vendor = new Vendor { VendorValue = a("vendor") },
                    PackageType = a("type") == null ? null : new PackageTypeInfo { Type = (PackageType)Enum.Parse(typeof(PackageType), a("type"), true) },
                    Severity = new Severity { Type = (SeverityType)Enum.Parse(typeof(SeverityType), a("severity") ?? "Recommended", true) },
                    Reboot = new Reboot { Type = (RebootType)Enum.Parse(typeof(RebootType), a("reboot") ?? "NoReboot", true) },
                    Title = new Title { Descs = new[] { new Desc { Value = title } } }
                }
            };
            update.DiskSpaceNeeded = update.DownloadSize * 2;
            return update;
        }

        /// <summary>Resolves the co-requisite updates among the known descriptors.</summary>
        public void LoadUpdateDetector(bool force)
        {
            if (Detector != null && !force)
            {
                return;
            }
            var known = Tvsu.Engine.PackageRepository.AllUpdates();
            Detector = new UpdateDetector
            {
                CoreqUpdates = CoreqIds.Select(id => known.FirstOrDefault(u => u.Id == id)).Where(u => u != null).ToArray(),
                ChildUpdates = new Update[0]
            };
        }

        private IList Files(string element) =>
            new ArrayList(Descriptor?.Elements(element).Select(e => new FileToDownloadBean
            {
                ServerPath = (string)e,
                LocalPath = Path.Combine(LocalPath ?? "", Path.GetFileName((string)e) ?? ""),
                CRC = (string)e.Attribute("crc")
            }).ToArray() ?? new FileToDownloadBean[0]);

        public IList GetReadmeFiles() => Files("Readme");
        public IList GetLicenseFiles() => Files("License");
        public IList GetExternalFiles() => Files("External");
        public IList GetInstallerFiles() => Files("Installer");
        public IList GetXmlDescriptorFile() => new ArrayList { new FileToDownloadBean { ServerPath = FileName, LocalPath = Path.Combine(LocalPath ?? "", FileName ?? "") } };

        /// <summary>The version found on the system: the installed version the descriptor names.</summary>
        public string GetDetectVersion() => Package?.InstalledVersion ?? string.Empty;
    }
}
