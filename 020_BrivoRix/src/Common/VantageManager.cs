/*
 * Maps the two app package family names and type names to VantageType, and raises OnVantageClosed
 * when a recognised package closes.
 */
using System;

namespace BrivoRix.Common
{
    public class VantageManager
    {
        public static event Action<VantageType> OnVantageClosed;

        public const string COMMERCIALPFN = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";

        public const string CONSUMERPFN = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        public const string COMMERCIAL = "Commercial";

        public const string CONSUMER = "Consumer";

        public static bool TryParseFromPackageFamilyName(string pfn, out VantageType type)
        {
            // type is preset to Consumer, so it holds Consumer even when false is returned.
            type = VantageType.Consumer;
            if (pfn == CONSUMERPFN)
            {
                return true;
            }

            if (pfn == COMMERCIALPFN)
            {
                type = VantageType.Commercial;
                return true;
            }

            return false;
        }

        public static bool TryParse(string name,out VantageType type)
        {
            // Matching is exact and case-sensitive; any other text, including null, returns false.
            type = VantageType.Consumer;
            if (name == CONSUMER)
            {
                return true;
            }

            if (name == COMMERCIAL)
            {
                type = VantageType.Commercial;
                return true;
            }

            return false;
        }

        public static void VantageClosed(string pfn)
        {
            // Unknown package names are ignored and raise no event.
            if(TryParseFromPackageFamilyName(pfn,out var type))
            {
                OnVantageClosed?.Invoke(type);
            }
        }
    }


}
