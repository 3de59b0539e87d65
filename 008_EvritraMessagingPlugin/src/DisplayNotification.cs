/*
 * Turns a message's action template into scheduled Windows tasks that run msg.exe. Init and Stop
 * only log; ProcessRules does the work by handing one task per rule to the task scheduler wrapper.
 */
using System;
using System.Linq;
using Evritra.PluginUtilities;
using Newtonsoft.Json.Linq;

namespace Evritra.MessagingPlugin
{
    /// <summary>
    /// Shows a message to the signed-in user: each rule of its action template schedules one display
    /// (msg.exe with the title and text) after the rule's delayMinutes.
    /// </summary>
    public class DisplayNotification
    {
        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly SysTaskScheduler _sysTaskScheduler;
        private readonly MessageDigestReader _messageDigestReader;

        public DisplayNotification(PluginHostInvokerV1 pluginHost, SysTaskScheduler sysTaskScheduler, MessageDigestReader messageDigestReader)
        {
            _pluginHost = pluginHost;
            _sysTaskScheduler = sysTaskScheduler;
            _messageDigestReader = messageDigestReader;
        }

        public void Init()
        {
            _pluginHost.LogMessage((int)PluginLogLevel.Trace, "DisplayNotification: ready");
        }

        public void ProcessRules(JObject template)
        {
            // Each rule's task is named "<name>-<index>", so a template named "promo" with two
            // rules yields "promo-0" and "promo-1", and running the same template again targets
            // the same task names. A rule without delayMinutes starts now, and one with 30 starts
            // 30 minutes after the current local time.
            var rules = ((JArray)template["rules"]).ToList();
            for (var i = 0; i < rules.Count; i++)
            {
                var start = DateTime.Now.AddMinutes((double?)rules[i]["delayMinutes"] ?? 0);
                _sysTaskScheduler.ScheduleTask(template["name"] + "-" + i, start, "msg.exe", "* " + template["title"] + ": " + template["text"]);
            }
        }

        public void Stop()
        {
            _pluginHost.LogMessage((int)PluginLogLevel.Trace, "DisplayNotification: stopped");
        }
    }
}
