// Stand-in for the device-connector (UDC) host that runs its plug-ins: it creates a plug-in's class
// with itself as the host object (the constructor taking one object), calls Init, OnNotification
// and Stop, and answers what the plug-in sends through its public Send, SendToTarget and
// LogMessage: Get-UdcStatus and Get-DeviceConfig from its configuration file (UdcHost.json),
// Invoke-HttpRequest by sending the request to the file's status.apiBaseUri, SendToTarget by
// handing the command to the plug-in instance of that target (the file's targets: id -> assembly),
// run elevated in the host's own process. A plug-in instance runs with the rights of its process:
// the host runs a user instance in a child process of an unprivileged user (the file's user,
// default nobody, with a profile folder under $VANTAGE_ROOT/Users), which hands its SendToTarget
// back to the host over its standard output and input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceHost
{
    public class UdcHost : IDisposable
    {
        private const string ToHost = "\u0001SendToTarget ";
        private const string ChildVariable = "UDC_HOST_CHILD";
        private readonly JObject config;
        private readonly Dictionary<string, object> targets = new Dictionary<string, object>();
        private readonly object activity = new object();
        private int callsInProgress;
        private DateTime lastCall;

        public static string DefaultConfigPath => Path.Combine(VantageConfigUtil.VantageRoot, "UdcHost.json");

        public UdcHost(string configPath)
        {
            config = JObject.Parse(File.ReadAllText(configPath));
            // The host's data folders: DB is written by elevated plug-ins only, SharedDB by all.
            var udc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "UDC");
            Directory.CreateDirectory(Path.Combine(udc, "DB"));
            Directory.CreateDirectory(Path.Combine(udc, "SharedDB"));
            if (Environment.OSVersion.Platform == PlatformID.Unix && Environment.GetEnvironmentVariable(ChildVariable) == null)
            {
                chmod(Path.Combine(udc, "SharedDB"), Convert.ToInt32("777", 8));
            }
        }

        /// <summary>Creates the plug-in class of the assembly with this host as its host object.</summary>
        private object Create(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            var entry = assembly.GetExportedTypes().First(t => t.IsClass && t.GetConstructor(new[] { typeof(object) }) != null && t.GetMethod("OnNotification") != null);
            return Activator.CreateInstance(entry, this);
        }

        private static object Call(object plugin, string method, params object[] args)
        {
            try
            {
                return plugin.GetType().GetMethod(method).Invoke(plugin, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Runs the plug-in in this process: Init, each (command, data) notification in turn, each
        /// followed by the plug-in's own work until it has called the host for none of the file's
        /// runSeconds, then Stop. Each answer goes to answer.
        /// </summary>
        public void Run(string assemblyPath, IList<(string command, string data)> notifications, Action<string> answer)
        {
            var plugin = Create(assemblyPath);
            Call(plugin, "Init");
            foreach (var (command, data) in notifications)
            {
                try
                {
                    answer((string)Call(plugin, "OnNotification", command, data));
                }
                catch (Exception e)
                {
                    // a plug-in's failure in a notification is logged, and the host goes on
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error($"{command}: {e}");
                    Console.Error.WriteLine($"{command}: {e.GetType().Name}: {e.Message}");
                }
                Active(0);
                var quiet = TimeSpan.FromSeconds((double?)config["runSeconds"] ?? 0);
                while (!Quiet(quiet))
                {
                    Thread.Sleep(100);
                }
            }
            Call(plugin, "Stop");
        }

        /// <summary>
        /// Runs the start (startExe with startArgs) as a user instance: a child process of the
        /// file's user, whose SendToTarget this host serves. Every other line it prints goes to
        /// output. Answers the child's exit code.
        /// </summary>
        public int RunAsUser(string startExe, IEnumerable<string> startArgs, Action<string> output)
        {
            // The user's profile (HKEY_CURRENT_USER): a folder of the host's data.
            var user = (string)config["user"] ?? "nobody";
            var home = Path.Combine(VantageConfigUtil.VantageRoot, "Users", user);
            Directory.CreateDirectory(home);
            chmod(home, Convert.ToInt32("777", 8));
            var arguments = new[] { "-u", user, "--", "env", "HOME=" + home, "mono", startExe }.Concat(startArgs);
            var start = new ProcessStartInfo("runuser", string.Join(" ", arguments.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables[ChildVariable] = "1";
            using (var child = Process.Start(start))
            {
                string line;
                while ((line = child.StandardOutput.ReadLine()) != null)
                {
                    if (!line.StartsWith(ToHost))
                    {
                        output(line);
                        continue;
                    }
                    var send = JsonConvert.DeserializeObject<string[]>(line.Substring(ToHost.Length));
                    child.StandardInput.WriteLine(JsonConvert.SerializeObject(SendToTarget(send[0], send[1], send[2], send[3])));
                    child.StandardInput.Flush();
                }
                child.WaitForExit();
                return child.ExitCode;
            }
        }

        public string Send(string command, string data)
        {
            Active(1);
            try
            {
                // commands are matched without regard to case (008 sends Get-UdcStatus, 013 Get-UDCstatus)
                switch (command.ToLowerInvariant())
                {
                    case "get-udcstatus":
                        return Answer(config["status"].ToString(Formatting.None));
                    case "get-deviceconfig":
                        return Answer(new JObject { ["configPolicy"] = config["deviceConfig"].ToString(Formatting.None) }.ToString(Formatting.None));
                    case "invoke-httprequest":
                        return InvokeHttpRequest(JObject.Parse(data));
                    default:
                        return Failure("unknown command " + command);
                }
            }
            catch (Exception e)
            {
                return Failure(e.Message);
            }
            finally
            {
                Active(-1);
            }
        }

        /// <summary>Hands the command to the target's instance (created and started on first use).</summary>
        public string SendToTarget(string command, string data, string targetId, string targetName)
        {
            Active(1);
            try
            {
                return HandToTarget(command, data, targetId, targetName);
            }
            finally
            {
                Active(-1);
            }
        }

        private string HandToTarget(string command, string data, string targetId, string targetName)
        {
            if (Environment.GetEnvironmentVariable(ChildVariable) != null)
            {
                lock (Console.Out)
                {
                    Console.Out.WriteLine(ToHost + JsonConvert.SerializeObject(new[] { command, data, targetId, targetName }));
                    Console.Out.Flush();
                    return JsonConvert.DeserializeObject<string>(Console.In.ReadLine());
                }
            }
            lock (targets)
            {
                if (!targets.TryGetValue(targetId, out var target))
                {
                    var assemblyPath = (string)config["targets"]?[targetId];
                    if (assemblyPath == null)
                    {
                        return Failure("unknown target " + targetId + " " + targetName);
                    }
                    target = targets[targetId] = Create(assemblyPath);
                    Call(target, "Init");
                }
                return (string)Call(target, "OnNotification", command, data);
            }
        }

        public void LogMessage(int severity, string message)
        {
            Active(0);
            Console.Error.WriteLine("log " + severity + ": " + message);
        }

        public void Dispose()
        {
            foreach (var target in targets.Values)
            {
                Call(target, "Stop");
            }
            targets.Clear();
        }

        /// <summary>Counts a call of the plug-in to the host that begins (1), ends (-1) or is over at once (0).</summary>
        private void Active(int change)
        {
            lock (activity)
            {
                callsInProgress += change;
                lastCall = DateTime.UtcNow;
            }
        }

        private bool Quiet(TimeSpan quiet)
        {
            lock (activity)
            {
                return callsInProgress == 0 && DateTime.UtcNow - lastCall >= quiet;
            }
        }

        private string InvokeHttpRequest(JObject request)
        {
            var url = ((string)config["status"]["apiBaseUri"]).TrimEnd('/') + (string)request["relativeUrl"];
            var web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = ((string)request["httpMethod"] ?? "get").ToUpperInvariant();
            foreach (var header in (JObject)request["headers"] ?? new JObject())
            {
                if (header.Key == "Content-Type")
                {
                    web.ContentType = (string)header.Value;
                }
                else
                {
                    web.Headers[header.Key] = (string)header.Value;
                }
            }
            var payload = (string)request["payload"];
            if (!string.IsNullOrEmpty(payload))
            {
                var bytes = Encoding.UTF8.GetBytes(payload);
                using (var body = web.GetRequestStream())
                {
                    body.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)web.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return Answer(new JObject { ["httpResponseCode"] = (int)response.StatusCode, ["fullUrl"] = url, ["responseBody"] = reader.ReadToEnd() }.ToString(Formatting.None));
            }
        }

        private static string Answer(string data)
        {
            return new JObject { ["isSuccess"] = true, ["cppCliMessage"] = new JObject { ["response"] = new JObject { ["data"] = data } } }.ToString(Formatting.None);
        }

        private static string Failure(string message)
        {
            return new JObject { ["isSuccess"] = false, ["cppCliMessage"] = new JObject { ["errorCode"] = new JObject { ["errorCode"] = 1, ["message"] = message } } }.ToString(Formatting.None);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);
    }
}
