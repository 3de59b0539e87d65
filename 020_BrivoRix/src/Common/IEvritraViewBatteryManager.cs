/*
 * Contract for changing single battery-setting flags, with an event through which handlers supply
 * the current settings before each write.
 */
using BrivoRix.PayloadTypes;
using ObmeRio;

namespace BrivoRix.Common
{
    public interface IEvritraViewBatteryManager
    {
        event UpdateEvritraViewBatterySettings OnBatterySettingsUpdating;

        void SetPrivacyGuard(bool value);

        void SetPrivacyAlert(bool value);

        void SetPostureWarning(bool value);

        void SetEyeCare(bool value);
    }
}
