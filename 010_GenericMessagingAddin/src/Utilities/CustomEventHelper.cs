/*
 * Wraps the event hub's FireCustomEvent as a bool: a return code of 0 counts as success, and any
 * other code is logged as a warning with the event name and reported as false.
 */
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.LogUtil;

namespace GenericMessagingAddin.Utilities
{
    /// <summary>Fires a custom event through the service's event hub.</summary>
    public static class CustomEventHelper
    {
        public static bool FireCustomEvent(string name, string eventArgs)
        {
            var retCode = EventHelper.FireCustomEvent(new Event { Name = name, EventArgs = eventArgs });
            if (retCode != 0)
            {
                Logger.Warn($"Failed to fire custom event {name}. ErrCode: {retCode}");
            }
            return retCode == 0;
        }
    }
}
