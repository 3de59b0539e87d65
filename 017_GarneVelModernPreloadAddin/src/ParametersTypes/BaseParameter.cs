namespace GarneVel.ModernPreloadAddin.ParametersTypes
{
    /// <summary>
    /// Base class of App parameters
    /// </summary>
    public abstract class BaseParameter
    {
        /// <summary>
        /// Gets or sets the AppName
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// Gets or sets the AppVersion
        /// </summary>
        public string AppVersion { get; set; }

        /// <summary>
        /// Gets or sets the DeviceId
        /// </summary>
        public string DeviceId { get; set; }
    }
}
