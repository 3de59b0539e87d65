/*
 * Runs the PreloadAddins program in a separate mono process against a per-test root directory,
 * after seeding ConfigCache.json with the Config XML and, if asked, a disabledAddins policy value.
 * Tests then check the install log, the add-in folders, the rewritten cache and what the program
 * printed. The last test instead parses a config in process with VantageConfig.FromXml and checks
 * which components GetSubscription keeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PreloadAddins.ConfigService.Algorithm;
using PreloadAddins.ConfigService.Entity;
using Xunit;

namespace Tests
{
    public class PreloadAddinsTests
    {
        private const string PolicyKey = @"SOFTWARE\Policies\Evritra\Commercial Vantage";

        /// <summary>
        /// SenseAddin's filter compares 1 with 2 and so fails; only CoreAddin and KbdAddin apply to
        /// the app, and policy can disable either of them.
        /// </summary>
        private const string Config = @"<VantageConfig>
  <SupportedApps><SupportedApp id='app' /></SupportedApps>
  <Subscriptions><Subscription associatedApp='app'>
    <Services><Service name='Evritra Vantage Service' version='4.0.1.0' /></Services>
    <Addins>
      <Addin name='CoreAddin' runAs='System' version='1.0.0.5' />
      <Addin name='KbdAddin' runAs='User' version='1.0.0.2' />
      <Addin name='SenseAddin' runAs='User' version='1.0.0.1'><Filter><![CDATA[{""=="":[1,2]}]]></Filter></Addin>
    </Addins>
  </Subscription></Subscriptions>
  <Settings><Setting key='ScanInterval'><Value>8</Value></Setting></Settings>
</VantageConfig>";

        /// <summary>
        /// A new GUID per instance, and xUnit builds an instance per test, so each test gets a root
        /// of its own.
        /// </summary>
        private readonly string root = Path.Combine(TestEnvironment.Root, "preload-" + Guid.NewGuid().ToString("N"));

        /// <summary>Runs PreloadAddins.exe over a service root holding ConfigCache.json with the config above; returns what it printed.</summary>
        private string RunPreload(string disabledAddins = null)
        {
            var cache = Path.Combine(root, "SystemData", "ConfigService");
            Directory.CreateDirectory(cache);
            // The cache stores the ETag in quotes and the raw XML as a single string value.
            File.WriteAllText(Path.Combine(cache, "ConfigCache.json"), new JObject { ["ETag"] = "\"1\"", ["Cache"] = Config }.ToString());
            if (disabledAddins != null)
            {
                using (var policy = Registry.LocalMachine.CreateSubKey(PolicyKey))
                {
                    policy.SetValue("disabledAddins", disabledAddins);
                    policy.Flush(); // Mono keeps the registry in files: written now, for the program's process
                }
            }
            try
            {
                // The program is found through the location of an assembly that contains one of
                // its types.
                var start = new ProcessStartInfo("mono", "\"" + typeof(VantageConfigExtensions).Assembly.Location + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                // These two variables point the program's service root and its per-user data
                // folder into the test root.
                start.EnvironmentVariables["VANTAGE_ROOT"] = root;
                start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "user");
                using (var process = Process.Start(start))
                {
                    // Standard output is read to its end before WaitForExit, so a full pipe cannot
                    // block the child while the test waits for it.
                    var printed = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return printed;
                }
            }
            finally
            {
                // The policy value is removed even when the run throws; DeleteValue with false
                // does not fail when the value is absent.
                using (var policy = Registry.LocalMachine.CreateSubKey(PolicyKey))
                {
                    policy.DeleteValue("disabledAddins", false);
                    policy.Flush();
                }
            }
        }

        private string Folder(params string[] parts) => Path.Combine(root, Path.Combine(parts));

        [Fact]
        public void PreloadInstallsTheApplicableAddinsThatPolicyDoesNotDisableAndRewritesTheCache()
        {
            // KbdAddin is disabled by policy and SenseAddin fails its filter, so CoreAddin is the
            // one add-in installed.
            RunPreload("KbdAddin");

            Assert.Equal("CoreAddin", File.ReadAllText(Folder("AddinInstall.log")).Trim());
            var cache = JObject.Parse(File.ReadAllText(Folder("SystemData", "ConfigService", "ConfigCache.json")));
            // The rewritten cache is JSON: add-in names mapped to versions under Subscription, and
            // setting keys mapped to values under Settings.
            Assert.Equal("1.0.0.5", (string)cache["Subscription"]["CoreAddin"]);
            Assert.Equal("8", (string)cache["Settings"]["ScanInterval"]);
        }

        [Fact]
        public void PreloadRemovesTheFoldersOfAddinsThatNoLongerApply()
        {
            // OldAddin is not in the config, SenseAddin fails its filter and CoreAddin applies, so
            // only CoreAddin's folder should survive.
            foreach (var folder in new[] { Folder("Addins", "OldAddin"), Folder("AddinConfig", "OldAddin"), Folder("user", "Evritra", "Vantage", "AddinData", "OldAddin"), Folder("Addins", "SenseAddin"), Folder("Addins", "CoreAddin") })
            {
                Directory.CreateDirectory(folder);
            }

            RunPreload();

            Assert.Equal(new[] { Folder("Addins", "CoreAddin") }, Directory.GetDirectories(Folder("Addins")));
            Assert.False(Directory.Exists(Folder("AddinConfig", "OldAddin")));
            Assert.False(Directory.Exists(Folder("user", "Evritra", "Vantage", "AddinData", "OldAddin")));
        }

        [Fact]
        public void PreloadRegistersTheCatalogOfTheManifestVersion()
        {
            // CoreAddin has a folder for its manifest version holding a .cat file; KbdAddin has
            // only a manifest.
            Directory.CreateDirectory(Folder("Addins", "CoreAddin", "1.0.0.5"));
            File.WriteAllText(Folder("Addins", "CoreAddin", "AddinManifest.xml"), "<Addin><Name>CoreAddin</Name><Version>1.0.0.5</Version></Addin>");
            File.WriteAllText(Folder("Addins", "CoreAddin", "1.0.0.5", "CoreAddin.cat"), "");
            Directory.CreateDirectory(Folder("Addins", "KbdAddin"));
            File.WriteAllText(Folder("Addins", "KbdAddin", "AddinManifest.xml"), "<Addin><Name>KbdAddin</Name><Version>1.0.0.2</Version></Addin>");

            var printed = RunPreload();

            // The output mentions a catalog file for KbdAddin, which has none, and not for
            // CoreAddin, whose catalog is present.
            Assert.Contains("KbdAddin catalogfile", printed);
            Assert.DoesNotContain("CoreAddin catalogfile", printed);
            // the catalog database is Windows's (wintrust.dll): here its registration fails
            Assert.Contains("wintrust", printed);
        }

        [Fact]
        public void ComponentsApplyOnlyWhenTheirFilterAndTheirAppsFilterPass()
        {
            // App 'off' fails its filter, so OffAppAddin drops out. App 'on' has no SupportedApp
            // entry, yet its add-ins are kept. The duplicate PlainAddin is listed twice,
            // BadFilterAddin's filter is not valid JSON, and MatchAddin's filter needs a non-empty
            // osVersion.
            var config = VantageConfig.FromXml(@"<VantageConfig>
  <SupportedApps><SupportedApp id='off'><Filter><![CDATA[{""=="":[1,2]}]]></Filter></SupportedApp></SupportedApps>
  <Subscriptions>
    <Subscription associatedApp='off'><Addins><Addin name='OffAppAddin' /></Addins></Subscription>
    <Subscription associatedApp='on'><Addins>
      <Addin name='PlainAddin' version='1.0' /><Addin name='PlainAddin' version='2.0' />
      <Addin name='BadFilterAddin'><Filter><![CDATA[{not json]]></Filter></Addin>
      <Addin name='MatchAddin'><Filter><![CDATA[{""!="":[{""var"":""osVersion""},""""]}]]></Filter></Addin>
    </Addins></Subscription>
  </Subscriptions>
</VantageConfig>");

            var subscription = config.GetSubscription();

            // Keys keep config order; BadFilterAddin is excluded, and PlainAddin appears once.
            Assert.Equal(new[] { "PlainAddin", "MatchAddin" }, subscription.Keys);
            // Of the two PlainAddin entries, the later one, version 2.0, is the one kept.
            Assert.Equal("2.0", subscription["PlainAddin"].Version);
        }
    }
}
