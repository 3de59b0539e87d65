// Stand-in for the vendor recommendation library (SLSLib): its service is not on this machine, so it
// cannot be initialised and validates no system.
namespace SLSLib.Defines
{
    public enum TriggerEvent
    {
        Daily,
        Login,
        SessionChange,
        PowerChange
    }

    public enum UIResult
    {
        UIFinished,
        UIClosed,
        UIDisplayError
    }
}

namespace SLSLib.Plugins
{
    public static class SLSPluginsNamespace { }
}

namespace SLSLib
{
    using SLSLib.Defines;

    public static class SLSApiAgent
    {
        public static bool Initialize() => false;

        public static bool ValidateSystem(TriggerEvent triggerEvent, string supportedUiTemplates, ref string offerTemplateJson) => false;

        public static void SetUIResult(UIResult result, uint pageNumber, string description)
        {
        }

        public static void Close()
        {
        }
    }
}
