namespace Evritra.PluginUtilities
{
    /// <summary>
    /// A plug-in of the device-connector host: created with the host object (see
    /// PluginHostInvokerV1), then Init, a notification per command sent to it, and Stop.
    /// </summary>
    public interface IPluginV1
    {
        void Init();

        string OnNotification(string command, string data);

        void Stop();
    }

    /// <summary>Severities handed to the host's LogMessage(int, string).</summary>
    public enum PluginLogLevel
    {
        Error = 1,
        Trace = 5
    }
}
