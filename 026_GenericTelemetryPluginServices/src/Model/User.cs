namespace GenericTelemetryPlugin.Model
{
    /// <summary>The user whose details are collected, named by the SID of the user's registry hive.</summary>
    internal class User
    {
        public string Sid { get; set; }
    }
}
