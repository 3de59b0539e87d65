namespace Evritra.Modern.Plugins.GamingUtilities
{
    /// <summary>The plug-in's mode state: manualset is set once the app has asked for the system capability.</summary>
    public class ModeControl
    {
        public static ModeControl Instance { get; } = new ModeControl();

        public bool manualset;
    }
}
