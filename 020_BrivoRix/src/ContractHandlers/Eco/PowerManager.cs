/*
 * Maps Eco power modes to Windows power overlay scheme GUIDs, and reads or sets the effective
 * overlay through the powrprof.dll overlay functions. Three known GUIDs map to Efficiency,
 * Balanced and Performance, and any other GUID reads back as Other. Other has no GUID and cannot
 * be set. Both native calls report success with a return value of 0, and any other status becomes
 * Other or false. A static event carries change notifications to subscribers without an instance.
 */
using System;
using System.Runtime.InteropServices;

namespace BrivoRix.ContractHandlers.Eco
{
    public class PowerManager : IPowerManager
    {
        /// <summary>
        /// HKEY_LOCAL_MACHINE\SYSTEM\CURRENTCONTROLSET\CONTROL\POWER\USER\POWERSCHEMES
        /// </summary>
        public const string PowerValuePath = @"HKEY_LOCAL_MACHINE\SYSTEM\CURRENTCONTROLSET\CONTROL\POWER\USER\POWERSCHEMES";

        private static readonly Guid _bestEfficiency = new Guid("961cc777-2547-4f9d-8174-7d86181b8a7a");
        private static readonly Guid _balanced = new Guid("00000000-0000-0000-0000-000000000000");
        private static readonly Guid _bestPerformance = new Guid("ded574b5-45a0-4f42-8737-46345c09c238");


        public static event Action OnPowerChanged;


        [DllImport("powrprof.dll")]
        private static extern uint PowerGetEffectiveOverlayScheme(out Guid effectiveOverlayPolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerSetActiveOverlayScheme(Guid overlaySchemeGuid);

        /// <summary>
        /// Any GUID outside the three fields yields Other, which GetPowerMode also returns when the
        /// native call fails, so callers cannot tell the two cases apart.
        /// </summary>
        public static PowerMode ConvertToPowerMode(Guid value)
        {
            if (value == _bestEfficiency)
            {
                return PowerMode.Efficiency;
            }
            else if (value == _balanced)
            {
                return PowerMode.Balanced;
            }
            else if (value == _bestPerformance)
            {
                return PowerMode.Performance;
            }
            else
            {
                return PowerMode.Other;
            }
        }

        /// <summary>
        /// Inverse of ConvertToPowerMode for the three known modes; the null result tells
        /// SetPowerMode that the mode cannot be applied.
        /// </summary>
        public static Guid? ConvertToPowerGuid(PowerMode type)
        {
            switch (type)
            {
                case PowerMode.Efficiency:
                    return _bestEfficiency;
                case PowerMode.Balanced:
                    return _balanced;
                case PowerMode.Performance:
                    return _bestPerformance;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The string argument is ignored; only the notification is forwarded.
        /// </summary>
        public static void PowerChanged(string value)
        {
            OnPowerChanged?.Invoke();
        }

        public PowerMode GetPowerMode()
        {
            // A non-zero status means the call failed, and guid is then not used.
            var powerStatus = PowerGetEffectiveOverlayScheme(out var guid);
            if (powerStatus == 0)
            {
                return ConvertToPowerMode(guid);
            }

            return PowerMode.Other;
        }

        public bool SetPowerMode(PowerMode type)
        {
            var powerId = ConvertToPowerGuid(type);
            if (powerId == null)
            {
                return false;
            }

            // The GUID is applied as the active overlay; a non-zero status reports failure as
            // false.
            var powerStatus = PowerSetActiveOverlayScheme(powerId.Value);
            if (powerStatus == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
