namespace GarneVel.ModernPreloadAddin.ParametersTypes
{
    /// <summary>
    /// Class with application id and its module FRU Part Number.
    /// </summary>
    public class App
    {
        /// <summary>
        /// AppId also becomes the l1FruPn sent to the plugin.
        /// </summary>
        public string AppId { get; set; }

        public string ModuleFruPn { get; set; }
    }
}
