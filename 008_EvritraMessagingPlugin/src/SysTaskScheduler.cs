using System;
using Evritra.PluginUtilities;
using Microsoft.Win32.TaskScheduler;

namespace Evritra.MessagingPlugin
{
    /// <summary>Registers one-time tasks in a folder of the Windows task scheduler.</summary>
    public class SysTaskScheduler
    {
        private const string UsersGroupSid = "S-1-5-32-545";
        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly string _folderPath;

        public SysTaskScheduler(PluginHostInvokerV1 pluginHost, string folderPath)
        {
            _pluginHost = pluginHost;
            _folderPath = folderPath;
        }

        /// <summary>
        /// Registers (or replaces) the task that runs program with arguments once at start, in the
        /// session of the signed-in user, or as soon as possible after start when it was missed.
        /// </summary>
        public void ScheduleTask(string name, DateTime start, string program, string arguments)
        {
            // The task scheduler library's type initializer fails outside Windows, and the half-built
            // service it leaves then fails in its finalizer, so it is not touched there.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new PlatformNotSupportedException("The Windows task scheduler is not on this system");
            }
            Register(name, start, program, arguments);
        }

        private void Register(string name, DateTime start, string program, string arguments)
        {
            using (var service = new TaskService())
            {
                var folder = service.RootFolder.CreateFolder(_folderPath, (string)null, false);
                var definition = service.NewTask();
                definition.Principal.GroupId = UsersGroupSid;
                definition.Settings.StartWhenAvailable = true;
                definition.Triggers.Add(new TimeTrigger(start));
                definition.Actions.Add(new ExecAction(program, arguments));
                folder.RegisterTaskDefinition(name, definition);
            }
            _pluginHost.LogMessage((int)PluginLogLevel.Trace, "SysTaskScheduler: task " + _folderPath + "\\" + name + " runs at " + start.ToString("s"));
        }
    }
}
