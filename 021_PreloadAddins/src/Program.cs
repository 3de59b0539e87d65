/*
 * Console entry point that prepares add-ins from the cached configuration. Main sets up logging
 * and calls Install. Install takes the add-in names from the config service's subscription and
 * starts a background task that deletes add-in folders not in that list. It then registers each
 * listed add-in's catalog file, passes the names to AddinInstall.Execute, and waits for the
 * deletion task. The static constructor hooks unhandled exceptions and resolves assembly loads
 * from resources embedded in this executable, and it runs before Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.LogUtil.Writers;
using DirectoryUtil = GarneVel.SetupUtility.Utilities.DirectoryUtil;
using Logger = Evritra.VantageService.Utilities.LogUtil.Logger;
using Path = System.IO.Path;

namespace PreloadAddins
{
    internal class Program
    {
        private static readonly List<string> UserAddins = new List<string>();
        private static readonly List<string> SystemAddins = new List<string>();
        private static readonly string InstallerPath = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// For each add-in, AddinManifest.xml in its folder under AddinRootFolder supplies the
        /// version. The catalog is expected in a subfolder named after that version, in a file
        /// named after the add-in. For example, "FooAddin" at version "1.0.2" looks for
        /// FooAddin.cat in folder 1.0.2 and registers it under the name "FooAddin.cat". A missing
        /// file or an exception skips only that add-in.
        /// </summary>
        private static void InstallCatfile(List<string> addinList)
        {
            foreach(var addin in addinList)
            {
                try
                {
                    var manifestFile = $@"{Evritra.VantageService.Utilities.VantageConfigUtil.AddinRootFolder}\{addin}\AddinManifest.xml";
                    var manifestContent = File.ReadAllText(manifestFile, System.Text.Encoding.UTF8);
                    var mfst = AddinManifest.FromXml(manifestContent);
                    var filePath = $@"{Evritra.VantageService.Utilities.VantageConfigUtil.AddinRootFolder}\\{addin}\\{mfst.Version}\\{addin}.cat";
                    if(!File.Exists(filePath))
                    {
                        Logger.Trace($"{addin} catalogfile {filePath} not exist!");
                        continue;
                    }

                    var filePart = $"{addin}.cat";
                    Logger.Trace(CatalogFileUtil.AddCatalog(filePath, filePart)
                        ? $"Add {addin} catalogfile sucess!"
                        : $"Add {addin} catalogfile unsucess!");
                }
                catch(Exception e)
                {
                    Logger.Error(e.Message);
                }
            }
        }

        /// <summary>
        /// Removes three folders per add-in: its install folder, its config folder, and its data
        /// folder under the running account's LocalApplicationData.
        /// </summary>
        public static void RemoveAddinFiles(IEnumerable<string> addins)
        {
            var userdataRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Evritra\Vantage\AddinData";

            foreach(var addin in addins)
            {
                DirectoryUtil.TryDeleteDirectory($"{Evritra.VantageService.Utilities.VantageConfigUtil.AddinRootFolder}\\{addin}", null);
                DirectoryUtil.TryDeleteDirectory($"{Evritra.VantageService.Utilities.VantageConfigUtil.AddinConfigRoot}\\{addin}", null);
                DirectoryUtil.TryDeleteDirectory($"{userdataRoot}\\{addin}", null);
            }
        }

        /// <summary>
        /// Wraps RemoveAddinFiles so any exception is logged instead of escaping the background
        /// task.
        /// </summary>
        private static void DeleteAll(string[] args)
        {
            try
            {
                RemoveAddinFiles(args);
            }
            catch(Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        /// <summary>
        /// Folder names under AddinRootFolder are compared case-insensitively with the applicable
        /// names, and every folder not listed is deleted. For example, folders "A", "b" and "C"
        /// with the applicable list ["B"] delete "A" and "C". An empty list deletes every add-in
        /// folder. A missing root folder deletes nothing.
        /// </summary>
        private static Task RemoveFilteredAddins(string[] applicableAddins)
        {
            // Every error is caught and logged inside the task.
            return Task.Run(() =>
            {
                try
                {
                    var directory = new DirectoryInfo(Evritra.VantageService.Utilities.VantageConfigUtil.AddinRootFolder);
                    if(!directory.Exists)
                    {
                        return;
                    }

                    var existingAddins = from it in directory.GetDirectories() select it.Name;
                    Logger.Trace($"existingAddins is {string.Join(" ", existingAddins.ToArray())}");

                    var filtered = existingAddins.Where(it => !applicableAddins.Any(p =>
                        p.Equals(it, StringComparison.InvariantCultureIgnoreCase))).ToArray();
                    
                    if(!filtered.Any())
                    {
                        return;
                    }

                    Logger.Trace($"filteredAddin is {string.Join(" ", filtered)}");

                    DeleteAll(filtered);
                }
                catch(Exception e)
                {
                    Logger.Warn(e.Message);
                }
            });
        }

        private static void Install(string addinsFolder)
        {
            Logger.Trace($"Start to install from {addinsFolder}");

            try
            {
                // If the cache could not be loaded, Subscription is null and the exception is
                // logged by the catch below, so nothing is installed or removed. This query is
                // deferred and runs again at each ToArray or ToList.
                var applicableAddins = (from o in ConfigService.VantageConfigService.Instance.Subscription.Addins select o.Name);
                Logger.Debug($"applicableAddins is {string.Join(" ", applicableAddins.ToArray())}");
                // Stale add-ins are removed while the catalogs are registered and AddinInstall.Execute
                // runs; the removal is waited for before Main returns.
                var removal = RemoveFilteredAddins(applicableAddins.ToArray());
                InstallCatfile(applicableAddins.ToList());
                AddinInstall.Execute(applicableAddins.ToArray());
                // The task catches its own exceptions, so waiting here only keeps Main from
                // returning before the deletions finish.
                removal.Wait();
            }
            catch(Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        private static void Main(string[] args)
        {
            // Only used by Install's log line. A null root becomes an empty string.
            var addinsFolder = Evritra.VantageService.Utilities.VantageConfigUtil.AddinRootFolder ?? "";
            Logger.Setup("PreLoadAddins...");
            Logger.Setup(new ConsoleWriter(), Logger.Level.Trace);

            Install(addinsFolder);
        }

        static Program()
        {
            // The handler logs and then sleeps for 30 minutes on the thread that raised the
            // exception. When IsTerminating is true, this delays the process exit by that long.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                if(e.IsTerminating)
                {
                    Logger.Fatal("runtime crashing !!!!");
                }

                if(e.ExceptionObject is Exception exception)
                {
                    Logger.Fatal(exception.Message);
                }

                Thread.Sleep(TimeSpan.FromMinutes(30));
            };

            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        /// <summary>
        /// Returns null when there is no matching embedded resource, so the normal load failure
        /// still happens. Otherwise the resource bytes are loaded as an assembly, which then has no
        /// file location.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var assemblyName = new AssemblyName(args.Name);

            // The resource name is the simple name plus ".dll", prefixed by the culture folder for
            // satellite assemblies. For example, "Foo" and "Foo, Culture=neutral" map to "Foo.dll",
            // and "Foo.resources, Culture=de" maps to "de\Foo.resources.dll".
            var path = assemblyName.Name + ".dll";
            if(assemblyName.CultureInfo?.Equals(System.Globalization.CultureInfo.InvariantCulture) == false) path = $"{assemblyName.CultureInfo}\\{path}";

            using(var stream = executingAssembly.GetManifestResourceStream(path))
            {
                if(stream == null) return null;

                var assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }
    }
}
