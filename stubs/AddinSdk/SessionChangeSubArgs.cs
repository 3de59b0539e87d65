// Stand-in for the add-in SDK's subscription arguments of the undelayed session-change event
// (Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs): the triggers an add-in asks for.
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class UndelayedSessionChangeSubArgs
    {
        public SessionChangeTrigger[] Triggers { get; set; }
    }
}
