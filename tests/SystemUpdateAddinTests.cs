/*
 * Drives the system-update add-in through a test host by contract command. Tests check the JSON
 * answers, the shared task-list singleton and some agent methods called directly. Repository
 * writes package descriptor XML into the engine's repository folder, so a search sees exactly the
 * packages a test lists. Tests reset the task-list stage to idle where a stage left by an earlier
 * test could change the result. The companion package key is created and deleted to control
 * whether the scheduler and logon events keep the add-in loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.SystemUpdateAddin;
using GarneVel.SystemUpdateAddin.Entry;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Tvsu.Engine;
using Tvsu.Environment;
using Xunit;

namespace Tests
{
    public class SystemUpdateAddinTests
    {
        private const string Contract = "SystemOptimization.SystemUpdate";
        /// <summary>
        /// The scheduler and logon tests create or delete this per-user package key. The add-in
        /// unloads on a scheduled run without it, and with it the add-in stays or runs.
        /// </summary>
        private const string VantagePackageKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\E046963F.EvritraCompanion_10.2301.1.0_x64__k1h2ywk1493x8";

        private static ServiceHost.AddinHost Host() => TestEnvironment.HostOf(typeof(AddinEntry).Assembly);

        /// <summary>
        /// Every call must succeed at the host level with ErrorCode 0, and command outcomes are
        /// read from the payload. Progress answers are appended only when a list is given, because
        /// a null list is skipped by ?.
        /// </summary>
        private static JToken Send(ServiceHost.AddinHost host, string command, string payload = "", List<Response> progress = null, string clientId = null)
        {
            var response = host.HandleRequest(new Request { Contract = Contract, Command = command, Payload = payload, ClientId = clientId }, r => progress?.Add(r));
            Assert.Equal(0, response.ErrorCode);
            return JToken.Parse(response.Payload);
        }

        /// <summary>The repository folder holds exactly these package descriptors.</summary>
        private static void Repository(params string[] packages)
        {
            // The repository folder is deleted and recreated, so descriptors from earlier tests
            // never leak into this one.
            Directory.CreateDirectory(TestEnvironment.Root);
            var folder = EnvironmentManager.RepositoryFolder;
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            foreach (var package in packages)
            {
                // The id is the text before the first space, and the remainder, starting with that
                // space, is spliced into the element as extra attributes. For example, "au2
                // version=\"3.0\"" writes au2.xml containing <Package id="au2" ... version="3.0">.
                var id = package.Split(' ')[0];
                File.WriteAllText(Path.Combine(folder, id + ".xml"), $"<Package id=\"{id}\" name=\"{id} driver\" releaseDate=\"2024-05-01\" vendor=\"Evritra\" size=\"100\" {package.Substring(id.Length)}><Title>{id} title</Title></Package>");
            }
        }

        [Fact]
        public void CapabilitiesListTheCommandsAndWhichAreOffered()
        {
            using (var host = Host())
            {
                var list = Send(host, "Get-Capability")["CapabilityList"];
                // There are 18 capabilities. Keyvalue holds the strings "true" and "false", not
                // booleans.
                Assert.Equal(18, list.Count());
                Assert.Equal("true", list.Single(c => (string)c["Key"] == "Get-AvailableUpdates")["Keyvalue"]);
                Assert.Equal("false", list.Single(c => (string)c["Key"] == "Set-Proxy")["Keyvalue"]);
            }
        }

        [Fact]
        public void AvailableUpdatesAreTheRepositoryPackagesNotYetAtTheirVersionWithSearchProgress()
        {
            // au1 has 1.0 installed below version 2.0 and is listed. au2 is already at 3.0 and is
            // left out. The last progress report reaches 100.
            Repository("au1 version=\"2.0\" installedVersion=\"1.0\" severity=\"Critical\" reboot=\"NoReboot\" type=\"Driver\"",
                       "au2 version=\"3.0\" installedVersion=\"3.0\" severity=\"Critical\"");
            var progress = new List<Response>();
            using (var host = Host())
            {
                var result = Send(host, "Get-AvailableUpdates", "{\"language\":\"en\"}", progress);

                Assert.Equal("0", (string)result["Status"]);
                var update = Assert.Single(result["UpdateInfo"]);
                Assert.Equal("au1", (string)update["PackageID"]);
                Assert.Equal("Critical", (string)update["PackageSeverity"]);
                Assert.Equal("1.0", (string)update["CurrentInstalledVersion"]);
                Assert.Equal(100, progress.Last().Percentage);
            }
        }

        [Fact]
        public void AnEmptyRepositoryFindsNoUpdate()
        {
            Repository();
            using (var host = Host())
            {
                // A search that finds nothing answers Status "1", while a search with results
                // answers "0".
                Assert.Equal("1", (string)Send(host, "Get-AvailableUpdates", "{}")["Status"]);
            }
        }

        [Fact]
        public void DownloadAndInstallAnswersForEachFoundPackageAndLeavesUnknownOnesOut()
        {
            Repository("di1 version=\"2.0\" installedVersion=\"1.0\" severity=\"Critical\" reboot=\"NoReboot\" type=\"Driver\"");
            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
            using (var host = Host())
            {
                Send(host, "Get-AvailableUpdates", "{}");
                // "nope" was not in the search result, so only di1 gets a result item and a
                // task-list entry.
                var result = Send(host, "Do-DownloadAndInstallUpdates", "{\"UpdateItem\":[{\"PackageID\":\"di1\",\"action\":\"DownloadAndInstall\"},{\"PackageID\":\"nope\",\"action\":\"DownloadAndInstall\"}]}");

                // Mono has no power status (SystemInformation.PowerStatus), so the engine is not reached:
                // the package stays pending in the session's task list.
                Assert.Equal("0", (string)result["Status"]);
                Assert.Equal("di1", (string)Assert.Single(result["UpdateResultItem"])["PackageID"]);
                Assert.Equal(UpdateTaskStatus.pendingdownload.ToString(), UpateTaskListDataBase.Instance.GetUpdateStatusList().Single().Status);
            }
        }

        [Fact]
        public void AutoUpdateFromTheCommandLineTakesThePackagesItsOptionsSelect()
        {
            // No installed version is given, so the filters alone decide. ca3 is named in exclude,
            // and ca2 is dropped by the type or reboot filters, which leaves ca1. The client id
            // "Commercial" decides the app name stored on the task list.
            Repository("ca1 version=\"2.0\" type=\"Driver\" reboot=\"NoReboot\"", "ca2 version=\"2.0\" type=\"BIOS\" reboot=\"REQUIRE\"", "ca3 version=\"2.0\" type=\"Driver\" reboot=\"NoReboot\"");
            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
            using (var host = Host())
            {
                var result = Send(host, "Do-AutoUpdate", "{\"allowDefer\":false,\"exclude\":[\"ca3\"],\"rebootType\":[0,3],\"packageType\":[2]}", clientId: "Commercial");

                // This answer uses a lower-case "status" key, unlike Get-AvailableUpdates, so each
                // test indexes the casing its command returns.
                Assert.Equal("0", (string)result["status"]);
                Assert.Equal(new[] { "ca1" }, UpateTaskListDataBase.Instance.GetUpdateStatusList().Select(i => i.PackageID));
                Assert.Equal("Evritra Commercial Vantage", UpateTaskListDataBase.Instance.GetUpdateTaskAppName());
            }
        }

        [Fact]
        public void ControlWhileIdleCancelsTheSearchButHasNoDownloadOrInstallToControl()
        {
            using (var host = Host())
            {
                // While idle, pausing, resuming, cancelling, cancelling an install and closing the
                // UI each report Failure. CancelSearch reports Success even though no search is
                // running.
                foreach (var type in new[] { "PauseDownload", "ResumeDownload", "CancelDownload", "InstallCancel", "CloseUI" })
                {
                    Assert.Equal("Failure", (string)Send(host, "Do-ControlUpdateProgress", "{\"control\":{\"type\":\"" + type + "\"}}")["controlreturn"]["Status"]);
                }
                Assert.Equal("Success", (string)Send(host, "Do-ControlUpdateProgress", "{\"control\":{\"type\":\"CancelSearch\"}}")["controlreturn"]["Status"]);
            }
        }

        [Fact]
        public void ProxyAndUncCredentialAreAcknowledgedAndNeitherIsRequired()
        {
            using (var host = Host())
            {
                // Set-Proxy answers "Status" and Set-UNCCredential answers "status", so the keys
                // differ in case.
                Assert.Equal("Success", (string)Send(host, "Set-Proxy", "{}")["Status"]);
                Assert.Equal("Success", (string)Send(host, "Set-UNCCredential", "{}")["status"]);
                var parameters = Send(host, "Get-UpdateParameters")["ParameterList"];
                Assert.All(parameters, p => Assert.Equal("false", (string)p["value"]));
            }
        }

        [Fact]
        public void CriticalUpdateNumberCountsTheCriticalPackagesOfAFreshSearch()
        {
            // cu3 is critical but lists cu2 as a coreq, and only cu1 is counted. The count comes
            // back as the string "1".
            Repository("cu1 version=\"2.0\" severity=\"Critical\"", "cu2 version=\"2.0\" severity=\"Recommended\"", "cu3 version=\"2.0\" severity=\"Critical\" coreqs=\"cu2\"");
            using (var host = Host())
            {
                var result = Send(host, "Get-CriticalUpdateNumber", "{\"RetrievalMethod\":\"ForceRefresh\"}");

                Assert.Equal("Success", (string)result["Status"]);
                Assert.Equal("1", (string)result["CriticalUpdateNumber"]);
                Assert.Equal("cu1", (string)result["UpdateInfo"][0]["PackageID"]);
            }
        }

        [Fact]
        public void ASetScheduleIsMergedIntoTheSavedOneReadBackAndMovesTheWeeklyTask()
        {
            using (var host = Host())
            {
                Send(host, "Get-UpdateSchedule");
                // Only three items are sent. The read-back still holds Frequency Weekly and
                // SchedulerAbility ON, which shows that the set is merged into the saved schedule.
                var set = Send(host, "Set-UpdateSchedule", "{\"ScheduleleItem\":[{\"name\":\"DayOfWeek\",\"value\":\"Friday\"},{\"name\":\"UTCTimeToCheck\",\"value\":\"11:30:00\"},{\"name\":\"PackageType\",\"value\":\"CriticalAndRecommended\"}]}");
                Assert.Equal("Success", (string)set["Status"]);

                var items = Send(host, "Get-UpdateSchedule")["ScheduleleItem"].ToDictionary(i => (string)i["name"], i => (string)i["value"]);
                Assert.Equal("Friday", items["DayOfWeek"]);
                Assert.Equal("CriticalAndRecommended", items["PackageType"]);
                Assert.Equal("Weekly", items["Frequency"]);
                Assert.Equal("ON", items["SchedulerAbility"]);

                // Entry 2 of the most-recent list holds the next scheduled run, which moves to
                // Friday at 11:30:00.
                var next = DateTime.Parse((string)Send(host, "Get-MostRecentUpdateInfo")["MostRecentUpdateList"][2]["value"]);
                Assert.Equal(DayOfWeek.Friday, next.DayOfWeek);
                Assert.Equal(new TimeSpan(11, 30, 0), next.TimeOfDay);
            }
        }

        [Fact]
        public void TheDaysOfMonthOfAMonthlyScheduleAreComparedByValueAndAnUnreadableListIsLeftUnset()
        {
            // Builds schedule data from a monthly request with the given DaysOfMonth text.
            Func<string, GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.UpdateScheduleXMLData> monthly = days =>
                Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequestExtension.ToUpdateScheduleXMLData(
                    new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequest
                    {
                        ScheduleleItem = new[]
                        {
                            new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleItem { name = "Frequency", value = "Monthly" },
                            new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.ScheduleItem { name = "DaysOfMonth", value = days },
                        },
                    });
            // Two separately built objects with the same day list compare as 0, so the lists are
            // compared by value.
            Assert.Equal(0, monthly("1, 15").Compare(monthly("1, 15")));

            // "1, x" cannot be read, so converting back omits DaysOfMonth and reports WeeksOfMonth
            // as "All".
            var items = Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.SetScheduleRequestExtension.ToScheduleItems(monthly("1, x"))
                .ToDictionary(i => i.name, i => i.value);
            Assert.False(items.ContainsKey("DaysOfMonth"));
            Assert.Equal("All", items["WeeksOfMonth"]);
        }

        [Fact]
        public void HistoryItemsAreInsertedForKnownPackagesAndDeleted()
        {
            Repository("hi1 version=\"2.0\" severity=\"Critical\" reboot=\"REQUIRE\"");
            using (var host = Host())
            {
                Send(host, "Get-AvailableUpdates", "{}");
                // The unknown package is skipped. An installationStatus of "Success" appears in
                // the history as Status "Installed".
                var history = Send(host, "Insert-HistoryItems", "{\"HistoryItems\":[{\"packageID\":\"hi1\",\"installationStatus\":\"Success\"},{\"packageID\":\"unknown\",\"installationStatus\":\"Success\"}]}");
                var item = Assert.Single(history["updateHistoryList"], h => h["item"].Any(a => (string)a["value"] == "hi1"));
                Assert.Equal("Installed", (string)item["item"].Single(a => (string)a["name"] == "Status")["value"]);
                Assert.Contains(Send(host, "Get-UpdateHistory")["updateHistoryList"], h => h["item"].Any(a => (string)a["value"] == "hi1"));
                // Entry 1 of the most-recent list is non-empty once a history item exists.
                Assert.NotEqual("", (string)Send(host, "Get-MostRecentUpdateInfo")["MostRecentUpdateList"][1]["value"]);

                // Deletion takes bare package ids instead of item objects.
                history = Send(host, "Delete-HistoryItems", "{\"HistoryItems\":[\"hi1\"]}");
                Assert.DoesNotContain(history["updateHistoryList"], h => h["item"].Any(a => (string)a["value"] == "hi1"));
            }
        }

        [Fact]
        public void TheSessionEndsWhenEveryPackageIsFinishedAndItsResultsGoToTheHistory()
        {
            Repository("fs1 version=\"2.0\" severity=\"Critical\"", "fs2 version=\"2.0\" severity=\"Critical\"");
            using (var host = Host())
            {
                Send(host, "Get-AvailableUpdates", "{}");
                var tasks = UpateTaskListDataBase.Instance;
                tasks.SetUpdateTaskStage(UpdateTaskStage.idle);
                // The task list is built from the packages the search found.
                tasks.CreateUpdateTaskListBeforeDownloadAndInstall(PackageRepository.AllUpdates(), "Evritra Vantage", false);

                // While fs2 is still pending, the stage stays at downloading. Once fs2 finishes
                // the stage returns to idle, even though fs2 failed. Each package's end state is
                // then written to the history.
                tasks.ChangeUpdateTaskStatus("fs1", UpdateTaskStatus.installed);
                Assert.Equal("downloading", tasks.GetUpdateTaskStage());
                tasks.ChangeUpdateTaskStatus("fs2", UpdateTaskStatus.installfailed);
                Assert.Equal("idle", tasks.GetUpdateTaskStage());

                var history = Send(host, "Get-UpdateHistory")["updateHistoryList"]
                    .ToDictionary(h => (string)h["item"][0]["value"], h => (string)h["item"].Single(a => (string)a["name"] == "Status")["value"]);
                Assert.Equal("Installed", history["fs1"]);
                Assert.Equal("Failed", history["fs2"]);
            }
        }

        [Fact]
        public void ExitWindowsFailsHereAndAnUnknownMethodIsNotAnswered()
        {
            using (var host = Host())
            {
                // Restart reports Failure in this environment. An unknown method gets an answer
                // with no Status key, and the string cast of that missing token yields null.
                Assert.Equal("Failure", (string)Send(host, "Do-ExitWindows", "{\"Method\":\"Restart\"}")["Status"]);
                Assert.Null((string)Send(host, "Do-ExitWindows", "{\"Method\":\"hibernate\"}")["Status"]);
            }
        }

        [Fact]
        public void IgnoredUpdatesAreAddedAndRemovedByPackageName()
        {
            using (var host = Host())
            {
                // "a" is sent twice and then un-ignored once, and nothing is left for it, so a
                // duplicate does not leave a second entry. Only "b" remains.
                Send(host, "Set-IgnoredUpdates", "{\"IgnoredUpdates\":[{\"PackageName\":\"a\",\"IsIgnored\":\"true\"},{\"PackageName\":\"b\",\"IsIgnored\":\"true\"},{\"PackageName\":\"a\",\"IsIgnored\":\"true\"}]}");
                Send(host, "Set-IgnoredUpdates", "{\"IgnoredUpdates\":[{\"PackageName\":\"a\",\"IsIgnored\":\"false\"}]}");

                var ignored = Send(host, "Get-IgnoredUpdates")["IgnoredUpdates"];
                Assert.Equal("b", (string)Assert.Single(ignored)["PackageName"]);
            }
        }

        [Fact]
        public void UnloadAsksTheHostToUnloadTheAddin()
        {
            using (var host = Host())
            {
                // The payload is the JSON value true, and afterwards the host holds no add-in.
                Assert.True((bool)Send(host, "Do-UnloadPlugin"));
                Assert.Empty(host.Addins);
            }
        }

        [Fact]
        public void ReportedPackagesAreSeparatedByTheirRebootType()
        {
            Repository("rb1 version=\"2.0\" reboot=\"ForceReboot\"", "rb2 version=\"2.0\" reboot=\"RebootDelayed\"", "rb3 version=\"2.0\" reboot=\"NoReboot\"");
            using (var host = Host())
            {
                // The search fills the package data that the agent reads below after the host is
                // disposed.
                Send(host, "Get-AvailableUpdates", "{}");
            }
            string[] normal = null;
            bool delayed = false, forced = false, restart = false;
            // rb1 (ForceReboot) sets forced, rb2 (RebootDelayed) sets delayed, and restart is set
            // as well. Only rb3 (NoReboot) stays in the normal list.
            new SystemUpdateAgent().SeparateListByRebootType(new[] { "rb1", "rb2", "rb3" }, ref normal, ref delayed, ref forced, ref restart);

            Assert.Equal(new[] { "rb3" }, normal);
            Assert.True(delayed);
            Assert.True(forced);
            Assert.True(restart);
        }

        [Fact]
        public void APackageInstalledLastTimeIsLeftOutOfTheListUnlessItNeedsAReboot()
        {
            var installed = Tvsu.UpdateHistory.UpdateHistoryRecorder.ParseStatus(Tvsu.Beans.UpdateStatus.INSTALLED);
            // Both packages are recorded as installed a day ago with the same Crc "c" as in the
            // response. The NoReboot package is removed, and the FORCE package is kept.
            var history = new[] { "nr", "fr" }.ToDictionary(id => id, id => new Tvsu.UpdateHistory.DetailedUpdateHistory { Id = id, Version = "1.0", Status = installed, Crc = "c", InstallDate = DateTime.Now.AddDays(-1).Ticks });
            var result = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationResponse
            {
                UpdateInfo = new[]
                {
                    new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation { PackageID = "nr", PackageRebootType = "NoReboot", Crc = "c" },
                    new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation { PackageID = "fr", PackageRebootType = Tvt.XmlPackageProcessor.RebootType.FORCE.ToString(), Crc = "c" },
                }
            };

            new SystemUpdateAgent().RemoveInstalledLastTimePackage(result, history);

            Assert.Equal("fr", Assert.Single(result.UpdateInfo).PackageID);
        }

        [Fact]
        public void AScheduledRunUnloadsWithoutVantageAndSearchesWithIt()
        {
            // The false argument means a missing key raises no error. Without the key, the
            // weekly-task event unloads the add-in.
            Registry.CurrentUser.DeleteSubKey(VantagePackageKey, false);
            using (var host = Host())
            {
                host.RaiseEvent("OnSchedulerEvent", "{\"TaskName\":\"ZenviDex_WeeklyTask\"}");
                Assert.Empty(host.Addins);
            }

            // An empty repository and an idle stage give the scheduled search a known starting
            // state. The run must then record LastScheduleRunning within the last minute.
            Repository();
            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
            Registry.CurrentUser.CreateSubKey(VantagePackageKey).Dispose();
            try
            {
                using (var host = Host())
                {
                    host.RaiseEvent("OnSchedulerEvent", "{\"TaskName\":\"ZenviDex_WeeklyTask\"}");
                }
                var lastRun = DateTime.Parse(Tvt.Util.RegistryUtilities.ReadSZ(Tvt.Util.RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, @"SOFTWARE\WOW6432Node\Evritra\SystemUpdateAddin", "LastScheduleRunning"));
                Assert.True(DateTime.Now - lastRun < TimeSpan.FromMinutes(1));
            }
            finally
            {
                // Without the false argument, DeleteSubKey throws if the key is missing, so this
                // also checks that the key was still present.
                Registry.CurrentUser.DeleteSubKey(VantagePackageKey);
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int unshare(int flags);

        [Fact]
        public void ALogonWithoutNetworkUnloadsTheAddin()
        {
            Registry.CurrentUser.CreateSubKey(VantagePackageKey).Dispose();
            try
            {
                using (var host = Host())
                {
                    // a thread in a network namespace of its own has no connection
                    var offline = new Thread(() =>
                    {
                        // unshare returns 0 on success. The logon event is raised on this same
                        // thread so that the add-in's handling runs without a network connection.
                        Assert.Equal(0, unshare(0x40000000));
                        host.RaiseEvent("OnSessionChange", "{\"Trigger\":\"SessionLogon\"}");
                    });
                    offline.Start();
                    offline.Join();
                    // This check runs after Join, so the event handling on the offline thread has
                    // finished.
                    Assert.Empty(host.Addins);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKey(VantagePackageKey);
            }
        }

        [Fact]
        public void ALogonWithNetworkKeepsTheAddinForTheUpdateTasks()
        {
            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
            Registry.CurrentUser.CreateSubKey(VantagePackageKey).Dispose();
            try
            {
                using (var host = Host())
                {
                    // this machine's network adapter is up with an address
                    host.RaiseEvent("OnSessionChange", "{\"Trigger\":\"SessionLogon\"}");
                    // With a working connection the add-in stays loaded.
                    Assert.Single(host.Addins);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKey(VantagePackageKey);
            }
        }

        [Fact]
        public void ASuspendMarksTheSystemSuspended()
        {
            EnvironmentManager.Instance.IsSystemSuspend = false;
            using (var host = Host())
            {
                host.RaiseEvent("OnPowerEvent", "{\"Trigger\":\"Suspend\"}");
                // Suspend handling may finish after RaiseEvent returns, so the flag is polled up
                // to 50 times at 100 ms, about 5 seconds in all.
                for (int i = 0; i < 50 && !EnvironmentManager.Instance.IsSystemSuspend; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(EnvironmentManager.Instance.IsSystemSuspend);
            }
            // The singleton flag is cleared again so that later tests start from the normal state.
            EnvironmentManager.Instance.IsSystemSuspend = false;
        }
    }
}
