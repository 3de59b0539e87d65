// Stand-in for the add-in SDK's local-setting message (Evritra.VantageService.Utilities.Contract.LocalConfig):
// one setting of a component, kept per user.
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract.LocalConfig
{
    public class LocalSetting : Serialization<LocalSetting>
    {
        public string Component { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string UserName { get; set; }
    }
}
