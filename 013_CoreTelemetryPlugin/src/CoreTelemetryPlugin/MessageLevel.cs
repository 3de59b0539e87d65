namespace CoreTelemetryPlugin
{
    /// <summary>Severities handed to the host's LogMessage(int, string).</summary>
    public static class MessageLevel
    {
        public const int Error = 1;
        public const int Info = 4;
    }
}
