// Stand-in for three namespaces of the add-in SDK that 024 imports but of which it calls no member:
// Evritra.VantageService.Utilities.Logger, .DeviceModel and .PowerShellEngine. A namespace exists for
// a referencing project only through a public type in it, so each holds one empty marker class.
namespace Evritra.VantageService.Utilities.Logger
{
    public static class LoggerNamespace
    {
    }
}

namespace Evritra.VantageService.Utilities.DeviceModel
{
    public static class DeviceModelNamespace
    {
    }
}

namespace Evritra.VantageService.Utilities.PowerShellEngine
{
    public static class PowerShellEngineNamespace
    {
    }
}
