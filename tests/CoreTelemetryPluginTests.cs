/*
 * Drives the telemetry plugin end to end through UdcHost and checks what it uploads and saves. The
 * constructor clears appList.json and AppSyncTime.json, registers one uninstall entry and starts a
 * local HTTP server. That server's callback records each request in uploads and answers with the
 * next code from statuses, or 201 when none is queued. A test seeds the shared files and builds a
 * host with Host, which writes the config to UdcHost.DefaultConfigPath. It then passes
 * notification name/value pairs to RunUser, which runs the user instance and disposes that host,
 * so each run needs its own Host call and statuses must be queued before the run they affect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ServiceHost;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 013 through the device-connector host stand-in: the elevated instance in this (root) process,
    /// the user instance in the start run by the host as an unprivileged user.
    /// </summary>
    public class CoreTelemetryPluginTests : IDisposable
    {
        /// <summary>
        /// The trailing backslash lets AddApp and Dispose append an entry name directly to form the
        /// HKLM subkey path.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The plugin's assembly path is both the host's target for the listed id and an argument
        /// to the user run.
        /// </summary>
        private static readonly string Plugin = typeof(Evritra.CoreTelemetryPlugin.CoreTelemetryPlugin).Assembly.Location;
        private static readonly string Udc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "UDC");
        private static readonly string AppList = Path.Combine(Udc, "DB", "appList.json");
        private static readonly string SyncTime = Path.Combine(Udc, "SharedDB", "AppSyncTime.json");
        /// <summary>
        /// Every request the server gets, in arrival order; the server callback adds to it under a
        /// lock on the list itself, and tests read it after RunUser returns.
        /// </summary>
        private readonly List<(string path, string body)> uploads = new List<(string, string)>();
        /// <summary>
        /// Reply codes handed out one per request; with the queue empty the server answers 201, so
        /// enqueuing a single 503 makes only the first upload fail.
        /// </summary>
        private readonly Queue<int> statuses = new Queue<int>();
        private readonly LocalHttpServer server;

        public CoreTelemetryPluginTests()
        {
            Directory.CreateDirectory(TestEnvironment.Root);
            Directory.CreateDirectory(Path.GetDirectoryName(AppList));
            Directory.CreateDirectory(Path.GetDirectoryName(SyncTime));
            // Deleting both files keeps an earlier test's saved list and sync time from carrying
            // over; the directories are created first because File.Delete throws on a missing
            // directory but not on a missing file.
            File.Delete(AppList);
            File.Delete(SyncTime);
            AddApp("UdcTestApp");
            server = new LocalHttpServer((path, body) =>
            {
                lock (uploads)
                {
                    uploads.Add((path, body));
                    return (statuses.Count > 0 ? statuses.Dequeue() : 201, "{\"id\":\"u1\"}");
                }
            });
        }

        public void Dispose()
        {
            server.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + "UdcTestApp", false);
        }

        private static void AddApp(string name)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + name))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("DisplayVersion", "1.0");
                key.SetValue("Publisher", "Tests");
                key.SetValue("UninstallString", "uninstall.exe");
                // The yyyyMMdd InstallDate is what the first test expects to find saved as an
                // InstallAt timestamp at midnight.
                key.SetValue("InstallDate", "20250101");
                key.Flush();
            }
        }

        /// <summary>
        /// Builds a host whose config points apiBaseUri at the local server and maps the target id
        /// to the plugin; frequency and reporting shape the app_reporting policy, and runSeconds is
        /// how long the host keeps running, which the retry test raises to 61.
        /// </summary>
        private UdcHost Host(string frequency = "7d", bool reporting = true, double runSeconds = 2)
        {
            var reportingPolicy = new JObject { ["app_reporting"] = new JObject { ["frequency"] = frequency, ["packageTypes"] = new JArray("windows-legacy") } };
            var config = new JObject
            {
                ["status"] = new JObject { ["apiBaseUri"] = server.BaseUri, ["tenantName"] = "tenant1" },
                ["deviceConfig"] = DeviceConfig(reporting ? reportingPolicy : null),
                ["targets"] = new JObject { ["fd9955eb-4fa6-4653-82d6-8c9785a95427"] = Plugin },
                ["runSeconds"] = runSeconds,
            };
            File.WriteAllText(UdcHost.DefaultConfigPath, config.ToString());
            return new UdcHost(UdcHost.DefaultConfigPath);
        }

        private static JObject DeviceConfig(JObject appPolicy)
        {
            // The policy sits at udc_config.config_policy.app_settings[0].settings.app_policy; the
            // same shape is serialized into the string sent with Receive-DeviceConfig.
            var settings = appPolicy == null ? new JObject() : new JObject { ["app_policy"] = appPolicy };
            return new JObject { ["udc_config"] = new JObject { ["config_policy"] = new JObject { ["app_settings"] = new JArray(new JObject { ["application_id"] = "Evritra.udc", ["settings"] = settings }) } } };
        }

        /// <summary>Runs the user instance through the start, as the host runs it, with the notifications.</summary>
        private static List<string> RunUser(UdcHost host, params string[] notifications)
        {
            var output = new List<string>();
            var start = typeof(Example.Program).Assembly.Location;
            // The arguments are "udc", the plugin path, then the notifications as alternating name
            // and value; a nonzero exit code fails the test.
            Assert.Equal(0, host.RunAsUser(start, new[] { "udc", Plugin }.Concat(notifications), output.Add));
            host.Dispose();
            return output;
        }

        /// <summary>A record of the user instance's files that the user instance may overwrite.</summary>
        private static void WriteShared(string path, string content)
        {
            File.WriteAllText(path, content);
            // Mode 0666, parsed from octal so it equals 438, lets the unprivileged user instance
            // rewrite the file.
            chmod(path, Convert.ToInt32("666", 8));
        }

        /// <summary>A saved list and a recent sync, so that Init schedules no sync of its own.</summary>
        private static void WriteLastSync(int daysAgo = 1)
        {
            // An empty saved list differs from the registry inventory, so the next sync counts as
            // a change.
            WriteShared(AppList, "{\"Applications\":[]}");
            WriteShared(SyncTime, "{ \"synctime\": \"" + DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-ddTHH:mm:ssK") + "\"}");
        }

        [Fact]
        public void RegisteredUploadsTheInventoryThenTheElevatedInstanceSavesIt()
        {
            WriteLastSync();
            var output = RunUser(Host(), "registerUDCStatusUpdate", "registered");

            var upload = uploads.Single();
            Assert.Equal("/storage-service/v1/data-types/06724e35-ad5b-4b99-8e09-32652d0e362c/managed-uploads", upload.path);
            Assert.Contains("filename=\"appList.json\"", upload.body);
            Assert.Contains("\"Name\":\"UdcTestApp\"", upload.body);
            Assert.Contains("\"InstallAt\":\"2025-01-01T00:00:00", File.ReadAllText(AppList));
            // The body holds the saved file verbatim, so the list uploaded and the list saved
            // match.
            Assert.Contains(File.ReadAllText(AppList), upload.body);
            // A successful upload moves synctime to the present, here checked as within the last
            // hour.
            Assert.True(JObject.Parse(File.ReadAllText(SyncTime))["synctime"].Value<DateTime>() > DateTime.Now.AddHours(-1));
            Assert.Contains("answer: ", output);
        }

        [Fact]
        public void ReceiveDeviceConfigTurnsAppReportingOn()
        {
            WriteLastSync();
            var policy = new JObject { ["configPolicy"] = DeviceConfig(new JObject { ["app_reporting"] = new JObject { ["frequency"] = "7d", ["packageTypes"] = new JArray("windows-legacy") } }).ToString() };

            RunUser(Host(reporting: false), "registerUDCStatusUpdate", "registered");
            Assert.Empty(uploads);
            // The policy arrives before the registered status, so the same run then uploads.
            RunUser(Host(reporting: false), "Receive-DeviceConfig", policy.ToString(), "registerUDCStatusUpdate", "registered");
            Assert.Single(uploads);
        }

        [Fact]
        public void AnUploadWhileDisconnectedWaitsForConnected()
        {
            WriteLastSync();

            // Registered while disconnected defers the upload, and nothing is sent within this
            // run.
            RunUser(Host(), "networkUDCStatusUpdate", "disconnected", "registerUDCStatusUpdate", "registered");
            Assert.Empty(uploads);
            RunUser(Host(), "networkUDCStatusUpdate", "disconnected", "registerUDCStatusUpdate", "registered", "networkUDCStatusUpdate", "connected");
            Assert.Single(uploads);
            // A reconnect with nothing deferred still lets the next upload go.
            RunUser(Host(), "networkUDCStatusUpdate", "disconnected", "networkUDCStatusUpdate", "connected", "registerUDCStatusUpdate", "registered");
            Assert.Equal(2, uploads.Count);
        }

        [Fact]
        public void TheFirstSyncFollowsTheFrequencyClampedTo24DaysAndSendsOnlyAChangedList()
        {
            // A 30d frequency is clamped to 24 days, so a sync 23 days old is still current and an
            // unregistered status sends nothing.
            WriteLastSync(23);
            RunUser(Host("30d"), "registerUDCStatusUpdate", "unregistered");
            Assert.Empty(uploads);

            WriteLastSync(25);
            // At 25 days the sync is due, and the list, changed from the empty one, is uploaded
            // and saved.
            RunUser(Host("30d"), "registerUDCStatusUpdate", "unregistered");
            Assert.Single(uploads);

            // Only the sync time is made old again; appList.json keeps the list just uploaded, so
            // the due sync finds no change and the count stays one.
            WriteShared(SyncTime, "{ \"synctime\": \"" + DateTime.Now.AddDays(-25).ToString("yyyy-MM-ddTHH:mm:ssK") + "\"}");
            RunUser(Host("30d"), "registerUDCStatusUpdate", "unregistered");
            Assert.Single(uploads);
        }

        [Fact]
        public void AnUploadAnswered503IsRetriedAfterAMinute()
        {
            WriteLastSync();
            statuses.Enqueue(503);

            // 61 seconds gives the host time to reach the retry a minute later, so two requests
            // arrive and the successful one saves the list.
            RunUser(Host(runSeconds: 61), "registerUDCStatusUpdate", "registered");

            Assert.Equal(2, uploads.Count);
            Assert.Contains("UdcTestApp", File.ReadAllText(AppList));
        }

        [Fact]
        public void TheElevatedInstanceSavesTheAppListItIsSent()
        {
            var answers = new List<string>();
            using (var host = Host(runSeconds: 0))
            {
                // SaveAppListToFile goes straight to the elevated instance through Run, with the
                // list as its payload; it answers once, with an empty string.
                host.Run(Plugin, new[] { ("SaveAppListToFile", "{\"Applications\":[{\"Name\":\"A\"}]}") }, answers.Add);
            }

            Assert.Equal("{\"Applications\":[{\"Name\":\"A\"}]}", File.ReadAllText(AppList));
            Assert.Equal(new[] { "" }, answers);
        }

        /// <summary>
        /// chmod comes from the C library, so WriteShared needs a platform that provides libc.
        /// </summary>
        [DllImport("libc")]
        private static extern int chmod(string path, int mode);
    }
}
