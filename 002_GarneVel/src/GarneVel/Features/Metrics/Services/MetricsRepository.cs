/*
 * Queues metric texts on disk, one file per event, under LocalFolder\Metrics\<name>. There are two
 * fixed containers, one for ordinary events and one for forced events. Each file name is its id
 * and begins with the UTC tick count, so an ordinal sort of names puts the oldest event first.
 * Every read and write runs under the container's own lock.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Windows.Storage;

namespace GarneVel.Features.Metrics.Services
{
    public interface IMetricsRepository
    {
        void AddItem(string data);

        StoredEvent GetTopItem();

        void RemoveItem(string id);

        void UpdateItem(string id, string data);
    }

    /// <summary>
    /// Metrics waiting for delivery, one file an event in the app's local folder, oldest first; the
    /// file's name is its id.
    /// </summary>
    public sealed class MetricsRepository : IMetricsRepository
    {
        public static readonly MetricsRepository MetricEventContainer = new MetricsRepository("MetricEvents");

        public static readonly MetricsRepository ForcedMetricEventContainer = new MetricsRepository("ForcedMetricEvents");

        private readonly string _name;
        private readonly object _sync = new object();
        private string _folder;

        private MetricsRepository(string name)
        {
            _name = name;
        }

        private string Folder
        {
            get
            {
                if (_folder == null)
                {
                    // The folder is created on first use and its path is cached; CreateDirectory
                    // does nothing when the folder already exists.
                    _folder = Path.Combine(ApplicationData.Current.LocalFolder.Path, "Metrics", _name);
                    Directory.CreateDirectory(_folder);
                }
                return _folder;
            }
        }

        public void AddItem(string data)
        {
            lock (_sync)
            {
                // Padding the ticks to 19 digits keeps ordinal order equal to time order, and the
                // GUID keeps two adds within the same tick apart.
                var id = $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}";
                File.WriteAllText(Path.Combine(Folder, id), data);
            }
        }

        public StoredEvent GetTopItem()
        {
            lock (_sync)
            {
                try
                {
                    // Null means the folder is empty, or that listing or reading failed with an
                    // IOException.
                    var file = Directory.GetFiles(Folder).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                    return file == null ? null : new StoredEvent(Path.GetFileName(file), File.ReadAllText(file));
                }
                catch (IOException e)
                {
                    LogUtil.Logger.Warn($"MetricsRepository {_name}: {e.Message}");
                    return null;
                }
            }
        }

        public void RemoveItem(string id)
        {
            lock (_sync)
            {
                // Removing an id whose file is already gone does not throw.
                File.Delete(Path.Combine(Folder, id));
            }
        }

        public void UpdateItem(string id, string data)
        {
            lock (_sync)
            {
                var file = Path.Combine(Folder, id);
                // An id that has already been removed is not written again, so an update never
                // brings back a delivered event.
                if (File.Exists(file))
                {
                    File.WriteAllText(file, data);
                }
            }
        }
    }
}
