/*
 * Holds the key string "veBffBaseUri" as a shared constant.
 */
namespace GarneVel.VirtualExpertAddin.Utils
{
    public static class AddinSettingKeys
    {
        public const string VeBffBaseUriKey = "veBffBaseUri";
    }
}
