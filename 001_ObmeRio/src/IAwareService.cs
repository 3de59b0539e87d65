/*
 * Declares the calls made to the Aware service. They set a sender id, start-to-use and battery
 * settings, and the on/off states and values of privacy guard, privacy alert, virtual presenter,
 * posture reminder and eye wellness. Every call except SetSenderId answers a long.
 */
namespace ObmeRio
{
    /// <summary>
    /// Interface for the Aware service (the members its callers use, as AwareService has them)
    /// </summary>
    public interface IAwareService
    {
        void SetSenderId(string senderId);
        long SetStartToUse();
        long SetLvfBatterySetting(string strSettings);
        /// <summary>
        /// Both ref parameters carry values back to the caller along with the returned long.
        /// </summary>
        long GetAwareState(ref int awareState, ref int additionalData);
        long SetPrivacyGuardActiveState(bool bresult);
        long SetPrivacyAlertActiveState(bool activeState);
        long SetPrivacyAlertDisplayTime(int bPADisplayTime);
        long SetPrivacyAlertStopTime(int bPAStopTime);
        long SetVirtuaPresenterActiveState(bool bVPActiveState);
        long SetVirtuaPresenterBGType(int bVPBGType);
        long SetPostureReminderActiveState(bool bPRActiveState);
        long SetPostureReminderDistance(int bPRdistance);
        long SetPostureReminderSensitivity(int bPRSensitivity);
        /// <summary>
        /// The current distance comes back through the ref parameter, not through the return value.
        /// </summary>
        long GetPostureRemindeCurrentDistance(ref int bPRCurrentDistance);
        long SetEyeWellnessActiveState(bool bEWActiveState);
    }
}
