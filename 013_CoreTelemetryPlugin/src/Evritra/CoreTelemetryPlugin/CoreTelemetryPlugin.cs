/*
 * Plugin entry point that the host drives through Init, OnNotification and Stop, and that owns one
 * ApplicationListAgent. Its behavior splits on elevation. A non-elevated instance loads the device
 * configuration and status, configures the agent, and reacts to config, registration and network
 * notifications. An elevated instance only writes the app list it receives to disk. Init releases
 * the agent's initialization event, and no upload attempt proceeds before then.
 */
using System;
using System.Security.Principal;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Evritra.PluginUtilities;
using CoreTelemetryPlugin;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.Udc.ClientBroker.Dotnet;


namespace Evritra.CoreTelemetryPlugin
{
 public class CoreTelemetryPlugin
    {

      private readonly PluginHostInvokerV1 _pluginHost;
      private readonly ManualResetEvent _initializationDone;
      private ApplicationListAgent _applicationListAgent;

      /// <summary>
      /// Notification command names compared exactly in OnNotification.
      /// </summary>
      private readonly string receiveConfigUpdate = "Receive-DeviceConfig";
      private readonly string registerUDCStatusUpdate = "registerUDCStatusUpdate";
      private readonly string networkUDCStatusUpdate = "networkUDCStatusUpdate";
      private readonly string saveAppListToFile = "SaveAppListToFile";


      public CoreTelemetryPlugin(object pluginHost)
        {
            _pluginHost = new PluginHostInvokerV1(pluginHost);
            _initializationDone = new ManualResetEvent(false);
            _applicationListAgent = new ApplicationListAgent(_pluginHost, _initializationDone);
        }

        /// <summary>
        /// True when the current Windows identity is in the Administrators role.
        /// </summary>
        public static bool IsEleveted()
      {
          var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
          return principal.IsInRole(WindowsBuiltInRole.Administrator);
      }

        public void Init()
        {
           
            try
            {
               
                if (!IsEleveted())
                {
                   
                        // The configuration is a JSON string nested in the configPolicy field of
                        // the host reply. It is parsed again inside configSettings.
                        Result result = JsonConvert.DeserializeObject<Result>(_pluginHost.Send("Get-DeviceConfig", "dummy-data"));
                        var config = JObject.Parse(result.cppCliMessage.response.data)["configPolicy"].Value<string>();

                        _applicationListAgent.getRegiterAndNetworkStatus();
                        _applicationListAgent.configSettings(config);
                        // Set only after status and configuration are loaded: configSettings may
                        // already have armed a due-time-0 timer, whose callback waits here. If
                        // anything above throws, the event stays unset.
                        _initializationDone.Set();
                }
                else
                {
                    // The elevated instance only sends a status request and discards the reply.
                    _pluginHost.Send("Get-UDCstatus", "dummy-data");
                }

            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(MessageLevel.Error, MethodBase.GetCurrentMethod().Name + "::exception thrown while parsing  : " + ex.Message);
            }

        }

        /// <summary>
        /// Returns an empty string in all paths; failures are logged.
        /// </summary>
        public string OnNotification(string command, string data)
        {
            _pluginHost.LogMessage(MessageLevel.Info, "onNotification command: " + command);
            string result = "";
            try
            {
                if (IsEleveted())
                    {
                        if (command == saveAppListToFile)
                        {
                        _applicationListAgent.generateAppListFile(data);
                        }
                    }
                else{

                    if (command == receiveConfigUpdate)
                    {
                        var config = JObject.Parse(data)["configPolicy"].Value<string>();
                        _applicationListAgent.configSettings(config);
                    }

                    // A new registration sets the flag that makes the next attempt upload even an
                    // unchanged list. The attempt runs on a timer thread.
                    if (command == registerUDCStatusUpdate && data == "registered")
                    {
                        ApplicationListAgent.isNewRegisteration = true;
                        _applicationListAgent.tryUploadApplicationListOnThread();
                    }
                    if (command == networkUDCStatusUpdate )
                    {
                        // This uploads only when an upload was deferred while offline. Otherwise a
                        // "connected" notification only records that the network is up.
                        if (data == "connected")
                        {
                            ApplicationListAgent.isNetworkConnected = true;
                        }
                        if (data == "connected" && ApplicationListAgent.uploadAppListOnReconnect)
                        {
                            ApplicationListAgent.uploadAppListOnReconnect = false;
                            ApplicationListAgent.isNetworkConnected = true;
                            _applicationListAgent.tryUploadApplicationListOnThread();
                        }
                        // Going offline makes later attempts defer until the next "connected"
                        // notification.
                        if (data == "disconnected" )
                        {
                            ApplicationListAgent.isNetworkConnected = false;
                        }
                    }
                }

                

                return result;
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(MessageLevel.Error, MethodBase.GetCurrentMethod().Name + "::exception thrown while parsing  : " + ex.Message);
                return result;
            }
        }

        public void Stop()
        {
            _pluginHost.LogMessage(MessageLevel.Info, "Stop message received by CoreTelemetryPlugin");
        }

    }
}
