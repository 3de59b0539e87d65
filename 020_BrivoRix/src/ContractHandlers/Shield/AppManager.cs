/*
 * Lists the apps in a shell known folder and launches a chosen client. The listing reads the
 * folder in parallel into a shared list, then drops unnamed entries, removes duplicate names and
 * sorts by name. Launching runs in the background and either opens the VPN settings page or asks
 * Explorer to open the client through the apps folder.
 */
using Evritra.VantageService.Utilities.LogUtil;

using BrivoRix.Common;
using BrivoRix.PayloadTypes;

using Microsoft.WindowsAPICodePack.Shell;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;

namespace BrivoRix.ContractHandlers.Shield
{
    public class AppManager : IAppManager
    {
        /// <summary>
        /// Entries with the same Name collapse to whichever was added first. Because the list is
        /// filled in parallel, that order can vary between runs. Any exception caught here yields
        /// an empty sequence.
        /// </summary>
        public IEnumerable<AppInfo> GetAllApps()
        {
            try
            {
                return GetAppsFromShellFolder().Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)).GroupBy(p => p.Name)
                            .Select(p => p.First()).OrderBy(p => p.Name);
            }
            catch (System.Exception e)
            {
                Logger.Error("exception at AppManager GetAllApps method - " + e.Message);
                return Enumerable.Empty<AppInfo>();
            }
        }

        public void LaunchApp(VpnClient vpnClient)
        {
            // The launch runs as a fire-and-forget task, so the caller does not wait for it and
            // never sees its errors.
            Task.Run(async () =>
            {
                if (vpnClient.VPNType == Vpntype.Windows)
                {
                    await Launcher.LaunchUriAsync(new Uri("ms-settings:network-vpn"));
                }
                else
                {
                    // The client's Id is added to the shell:appsFolder path that Explorer opens.
                    Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), @" shell:appsFolder\" + vpnClient.Id);
                }
            });
        }

        private IEnumerable<AppInfo> GetAppsFromShellFolder()
        {
            var apps = new List<AppInfo>();
            try
            {
                // Enumerates the known folder identified by this GUID and reads each item's name,
                // parsing name and thumbnail.
                var knownFolder = KnownFolderHelper.FromKnownFolderId(new Guid("{1e87508d-89c2-42f0-8a7e-645a0f50ca58}"));
                Parallel.ForEach(knownFolder, (app) =>
                {
                    var appInfo = new AppInfo
                    {
                        Name = app.Name,
                        Id = app.ParsingName,
                        Icon = AppLibraryHelpers.ImageToBase64(app.Thumbnail.Bitmap)
                    };
                    // List<T> is not thread-safe, so each add from the parallel loop takes this
                    // lock.
                    lock (apps)
                    {
                        apps.Add(appInfo);
                    }
                }
                );
            }
            catch (System.Exception e)
            {
                // If any item fails, for example while converting its thumbnail, the whole loop
                // stops, and the apps added so far are still returned.
                Logger.Error("exception at AppManager GetAppsFromShellFolder method - " + e.Message);
            }

            return apps;
        }

    }
}
