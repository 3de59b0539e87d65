// Stand-in for the add-in SDK's installer (Evritra.VantageService.Utilities.Addin.AddinInstall) and the
// update-component types beside it (UpdateComponent, RunAs, IRollAble): the service host installs the
// named add-ins from its add-in root. Here the installer records each call as one line (the names,
// comma-separated) in <VantageConfigUtil.ConfigurationRoot>/AddinInstall.log.
using System;
using System.IO;

namespace Evritra.VantageService.Utilities.Addin
{
    public static class AddinInstall
    {
        public static string RecordFile => Path.Combine(VantageConfigUtil.ConfigurationRoot, "AddinInstall.log");

        public static void Execute(string[] addins)
        {
            LogUtil.Logger.Info($"Install {string.Join(" ", addins)}");
            Directory.CreateDirectory(VantageConfigUtil.ConfigurationRoot);
            File.AppendAllText(RecordFile, string.Join(",", addins) + Environment.NewLine);
        }
    }

    /// <summary>Whom an add-in runs as.</summary>
    public enum RunAs
    {
        System,
        User
    }

    /// <summary>A component of the service that the cloud config rolls out (the service itself or an add-in).</summary>
    public class UpdateComponent
    {
        public string Name { get; set; }
        public string File { get; set; }
        public string Hash { get; set; }
        public string Version { get; set; }
        public bool IsRollback { get; set; }
        public string LicenseHash { get; set; }
    }
}

namespace Evritra.VantageService.Utilities
{
    /// <summary>A config choice rolled out to a percentage of machines.</summary>
    public interface IRollAble
    {
        int Percent { get; set; }
    }
}
