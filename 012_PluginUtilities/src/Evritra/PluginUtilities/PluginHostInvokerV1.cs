/*
 * Forwards logging and messaging calls to a host object whose type is unknown at compile time. It
 * finds the host's public methods named LogMessage, Send and SendToTarget once, with reflection,
 * and invokes them on each call. A null host or a missing method makes the call do nothing and
 * return null.
 */
using System.Reflection;

namespace Evritra.PluginUtilities
{
    // This class is to handle the call to host over reflection.
    public class PluginHostInvokerV1
    {
        private readonly object _pluginHost;

        private readonly MethodInfo _sendMethod;
        private readonly MethodInfo _logMessageMethod;
        private readonly MethodInfo _sendToTargetMethod;

        public PluginHostInvokerV1(object pluginHost)
        {
            _pluginHost = pluginHost;
            var type = _pluginHost?.GetType();
            // GetMethod by name alone throws AmbiguousMatchException if the host overloads that
            // name.
            _sendMethod = type?.GetMethod(nameof(Send));
            _sendToTargetMethod = type?.GetMethod(nameof(SendToTarget));
            _logMessageMethod = type?.GetMethod(nameof(LogMessage));
        }

        public void LogMessage(int logSeverity, string msg)
        {
            object[] sendObjectArray = new object[] { logSeverity, msg };
            _logMessageMethod?.Invoke(_pluginHost, sendObjectArray);
        }

        public string Send(string command, string data)
        {
            object[] sendObjectArray = new string[] { command, data };
            // Arguments are passed by position, so the host method must take exactly these
            // parameters; a result that is not a string also comes back as null.
            return _sendMethod?.Invoke(_pluginHost, sendObjectArray) as string;
        }

        public string SendToTarget(string send_command, string send_data, string targetId, string targetName)
        {
            object[] sendObjectArray = new string[] { send_command, send_data, targetId, targetName };
            return _sendToTargetMethod?.Invoke(_pluginHost, sendObjectArray) as string;
        }
    }
}
