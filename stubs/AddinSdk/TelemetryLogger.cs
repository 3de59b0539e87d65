// Stand-in for the add-in SDK's telemetry client (Evritra.VantageService.Utilities.TelemetryClient.TelemetryLogger).
// No telemetry service is reached: each event is appended as one JSON line to
// <VantageConfigUtil.LogFolder>/Telemetry/<app>.log.
using System;
using System.IO;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.TelemetryClient
{
    public class TelemetryLogger
    {
        private readonly string _app;
        private readonly string _version;
        private readonly string _appKey;

        public TelemetryLogger(string app, string version, string appKey)
        {
            _app = app;
            _version = version;
            _appKey = appKey;
        }

        public void LogEvent(string name, string data)
        {
            var folder = Path.Combine(VantageConfigUtil.LogFolder, "Telemetry");
            Directory.CreateDirectory(folder);
            var line = JsonConvert.SerializeObject(new { time = DateTime.UtcNow, app = _app, version = _version, name, data });
            lock (this)
            {
                File.AppendAllText(Path.Combine(folder, _app + ".log"), line + Environment.NewLine);
            }
        }
    }
}
