/*
 * Handles a normal app launch. HandleLaunchAsync records the launch type and arguments on the
 * shared StartUpInfo, picks a start route, and awaits DependencyAgent with it. Arguments that
 * start with /cameraId are sent to a fixed protocol route instead of the plain route root. The
 * singleton's private constructor separately writes AppState, which holds the run time and shell
 * version, to AppState.xml in the app's local folder on a background task.
 */
using GarneVel.Config;
using GarneVel.Dependency;
using GarneVel.InjectionObject;
using GarneVel.InjectionObject.Components;
using Evritra.VantageService.Utilities;
using GarneVel.Protocol.Protocol;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Windows.Storage;
using Constants = GarneVel.Protocol.Constants;

namespace GarneVel.Protocol.Launch
{
    /// <summary>
    /// The empty namespace keeps the serialized XML free of a namespace declaration, and the root
    /// element is named AppState.
    /// </summary>
    [DataContract(Name = "AppState", Namespace = "")]
    public sealed class AppState
    {
        [DataMember(Name = "DateOfLastRun")]
        public string DateOfLastRun { get; set; }
        [DataMember(Name = "LastRunVersion")]
        public string LastRunVersion { get; set; }
    }

    public sealed class LaunchManager
    {
        private static readonly LaunchManager Instance = new LaunchManager();

        private LaunchManager()
        {
            // Save App state by pressent.
            SaveAppStateToLocal();
        }

        public static LaunchManager GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Handle app launch event.
        /// </summary>
        /// <param name="args"></param>
        /// <returns>If return true, it means should wait for dependencyAgent's check result.</returns>
        public static Windows.Foundation.IAsyncOperation<bool> HandleLaunchAsync(VantageActivationArgs args)
        {
            VantageAPI.Instance.StartUpInfo.LaunchType = LaunchType.Launch.ToString();
            VantageAPI.Instance.StartUpInfo.LaunchParms = args.Arguments;

            // AsAsyncOperation turns the Task<bool> into a WinRT IAsyncOperation<bool>, which is
            // what this public method returns.
            return TryHandleLaunchAsync(args).AsAsyncOperation();
        }

        private static void SaveAppStateToLocal()
        {
            // The write is fire-and-forget, so construction does not wait for it. Any failure,
            // such as an I/O error, is only logged.
            Task.Run(() =>
            {
                try
                {
                    var launchDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

                    var shellVersion = VantageAPI.Instance.Shell.ShellVersion;

                    // The version is rebuilt from its four components so that ToString prints all
                    // four parts, for example 10.2.3.4.
                    var singleBuildVersion = new Version(shellVersion.Major, shellVersion.Minor, shellVersion.Build, shellVersion.Revision);

                    var appState = new AppState { DateOfLastRun = launchDate, LastRunVersion = singleBuildVersion.ToString() };

                    var filePath = ApplicationData.Current.LocalFolder.Path + @"\AppState.xml";

                    // if file not exist, create it.
                    DataContractSerializer serializer = new DataContractSerializer(appState.GetType());
                    XmlWriterSettings settings = new XmlWriterSettings
                    {
                        Indent = true,
                        NamespaceHandling = NamespaceHandling.OmitDuplicates
                    };

                    using var stringWriter = new StringWriter();
                    using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
                    {
                        serializer.WriteObject(writer, appState);
                    }

                    string xmlInfo = stringWriter.ToString();
                    // WriteAllText creates the file or replaces an earlier AppState.xml
                    // completely.
                    File.WriteAllText(filePath, xmlInfo);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error(e.Message);
                }
            });
        }

        private static async Task<bool> TryHandleLaunchAsync(VantageActivationArgs args)
        {
            var targetUri = ConfigAgent.RouteRoot;

            // The match ignores case and needs the trailing space, so an argument of exactly
            // "/cameraId" keeps the default route.
            if (args.Arguments.StartsWith("/cameraId ", StringComparison.InvariantCultureIgnoreCase))
            {
                var base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("evritra-vantage3:modes-mep-settings"));
                // The fixed protocol URI is encoded the same way as ProtocolManager.GetTargetUrl
                // does it, so the web app reads both routes alike.
                targetUri = ConfigAgent.RouteRoot + "#/?protocol=" + ProtocolManager.SaltBase64String(base64);
            }

            return await DependencyAgent.HandleLaunchAsync(targetUri);
        }
    }
}
