// Stand-in for the plug-in SDK's core-types serializer (Evritra.Modern.CoreTypes.Utilities.Serializer):
// the same XML serializer as Evritra.Modern.Utilities.Services.Serializer.
namespace Evritra.Modern.CoreTypes.Utilities
{
    public static class Serializer
    {
        public static string Serialize(object value) => Evritra.Modern.Utilities.Services.Serializer.Serialize(value);
    }
}
