// Stand-in for the add-in SDK's event subscription arguments (Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs):
// the registry keys (and values) that a client asks to be told about.
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class RegistryKeySubArg
    {
        public string KeyPath { get; set; }
        public bool Is32BitView { get; set; }
        public string ValueName { get; set; }
    }

    public class RegistryChangeEventSubArgs : Serialization<RegistryChangeEventSubArgs>
    {
        public RegistryKeySubArg[] Keys { get; set; }
    }
}
