// Stand-in for plug-in SDK namespaces that the messaging plug-in imports with no member called
// (Services.Storage.KeyValueStorage.FlatFileStorage, Services.Telemetry, ImServer.Models,
// CoreTypes.Common.Enumerations, Contracts.CategorySettings, Contracts.Messaging), and Evritra.ImController.EventLogging
// that 026 imports: one empty marker class each.
namespace Evritra.Modern.Utilities.Services.Storage.KeyValueStorage.FlatFileStorage
{
    public static class FlatFileStorageNamespace { }
}

namespace Evritra.Modern.Utilities.Services.Telemetry
{
    public static class TelemetryNamespace { }
}

namespace Evritra.Modern.ImController.ImServer.Models
{
    public static class ImServerModelsNamespace { }
}

namespace Evritra.Modern.CoreTypes.Common.Enumerations
{
    public static class EnumerationsNamespace { }
}

namespace Evritra.Modern.CoreTypes.Contracts.CategorySettings
{
    public static class CategorySettingsNamespace { }
}

namespace Evritra.Modern.CoreTypes.Contracts.Messaging
{
    public static class MessagingNamespace { }
}

namespace Evritra.ImController.EventLogging
{
    public static class ImControllerEventLoggingNamespace { }
}
