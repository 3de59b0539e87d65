namespace GenericTelemetryPlugin.Utilities
{
    internal static class PublicConstants
    {
        /// <summary>The version of the telemetry plug-in's assembly, sent as the transmitter's and SDK's version.</summary>
        public static readonly string SdkVersion = typeof(PublicConstants).Assembly.GetName().Version.ToString();
    }
}
