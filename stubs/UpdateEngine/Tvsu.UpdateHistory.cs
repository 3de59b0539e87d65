// Stand-in for the update engine's history (Tvsu.UpdateHistory): each recorded install result is
// kept in UpdateHistory.json of the engine's data folder (the store that the history jobs read);
// the older history file is UpdateHistory.log (one line a result). No WMI here: the export to WMI
// writes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;

namespace Tvsu.UpdateHistory
{
    public class DetailedUpdateHistory
    {
        public string Id { get; set; }
        public string PackageName { get; set; }
        public string PackageDesc { get; set; }
        public string Version { get; set; }
        public long InstallDate { get; set; }
        public string Status { get; set; }
        public string PackageSize { get; set; }
        public string PackageReleaseDate { get; set; }
        public string RebootType { get; set; }
        public string Crc { get; set; }
    }

    public class UpdateHistoryRecorder
    {
        private const string FileName = "UpdateHistory.json";

        public static UpdateHistoryRecorder Instance { get; } = new UpdateHistoryRecorder();

        public static string ParseStatus(UpdateStatus status)
        {
            switch (status)
            {
                case UpdateStatus.Installed: return "Installed";
                case UpdateStatus.Cancelled: return "Canceled";
                case UpdateStatus.InstallFailed:
                case UpdateStatus.DOWNLOAD_FAILED:
                case UpdateStatus.Failed: return "Failed";
                case UpdateStatus.NOACTION: return "NoAction";
                default: return "NotInstalled";
            }
        }

        private List<DetailedUpdateHistory> Read() => JsonStore.Read<List<DetailedUpdateHistory>>(FileName);

        public void RecordUpdateInstallationResult(Update update, UpdateStatus status)
        {
            lock (this)
            {
                var all = Read();
                all.RemoveAll(h => h.Id == update.Id);
                all.Add(new DetailedUpdateHistory
                {
                    Id = update.Id,
                    PackageName = update.Package?.Name,
                    PackageDesc = update.Title,
                    Version = update.Package?.Version,
                    InstallDate = update.InstallDate != 0 ? update.InstallDate : DateTime.Now.Ticks,
                    Status = ParseStatus(status),
                    PackageSize = update.DownloadSize.ToString(),
                    PackageReleaseDate = update.Package?.ReleaseDate.ToString("yyyy-MM-dd"),
                    RebootType = update.Package?.Reboot?.Type.ToString(),
                    Crc = update.XMLSHA256
                });
                JsonStore.Write(FileName, all);
            }
        }

        public void Delete(string id)
        {
            lock (this)
            {
                var all = Read();
                all.RemoveAll(h => h.Id == id);
                JsonStore.Write(FileName, all);
            }
        }

        public DetailedUpdateHistory[] GetUpdateHistory() => Read().ToArray();

        public Dictionary<string, DetailedUpdateHistory> GetUpdateHistoryMap() => Read().GroupBy(h => h.Id).ToDictionary(g => g.Key, g => g.Last());

        public string GetLastInstalledTime()
        {
            var last = Read().Where(h => h.Status == "Installed").Select(h => h.InstallDate).DefaultIfEmpty(0).Max();
            return last == 0 ? string.Empty : new DateTime(last).ToString("s");
        }
    }

    public class UpdateHistoryManager
    {
        public void SaveUpdateHistory(Update update, string result, string reason = "")
        {
            File.AppendAllText(Path.Combine(EnvironmentManager.GetAppDataFolder(), "UpdateHistory.log"),
                $"{new DateTime(update.InstallDate != 0 ? update.InstallDate : DateTime.Now.Ticks):s}\t{update.Id}\t{update.Package?.Version}\t{result}\t{reason}{System.Environment.NewLine}");
        }

        public void ExportUpdateHistoryToWmi()
        {
        }
    }
}
