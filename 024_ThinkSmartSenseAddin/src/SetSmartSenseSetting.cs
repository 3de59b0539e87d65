/*
 * Forwards SmartSense enable and mode changes to the settings pipe and returns the service's
 * reply, -1 when an exception escapes, or -2 for an unrecognised mode.
 */
using System.IO.Pipes;
using Microsoft.Win32;

namespace ThinkSmartSenseAddin
{
    /// <summary>
    /// Sets SmartSense settings and returns them back to Thinkvantage.
    /// </summary>
    public class SetSmartSenseSetting
    {



        #region API Start
        /// <summary>
        /// Enables/disables the SmartSense ISST windows service.
        /// </summary>
        public int SmartSenseEnableDisable(string szParameter)
        {
            int r;
            try
            {
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Only an exact "True" enables; any other text, including "true", sends 0.
                r = pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_SST, szParameter);

            }
            catch
            {
                return -1;
            }
            return r;
        }

        /// <summary>
        /// Enables browsing/Time Elapsed/Face down mode.
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="parameter"></param>
        public int SmartSenseModeSetting(string mode, string parameter)
        {
            int r;
            try
            {

                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Mode names are matched case-sensitively. Browsing, Facedown and Walking share
                // one command and differ only in the mode ID (2, 3 or 5) sent before the flag.
                switch (mode)
                {
                    case "Browsing":
                        r = pipe.ChangeModeSetting(pipe.EVRITRA_SETTING_ENABLE_MODE, parameter, 2);
                        break;
                    case "BrowsingTime":
                        // The parameter is in minutes, so "10" sends 600 seconds; non-numeric text
                        // ends in -1.
                        r = pipe.ChangeBrowsingTime(pipe.EVRITRA_SETTING_SET_BROWSING_TIME, parameter);
                        break;
                    case "Facedown":
                        r = pipe.ChangeModeSetting(pipe.EVRITRA_SETTING_ENABLE_MODE, parameter, 3);
                        break;
                    case "Walking":
                        r = pipe.ChangeModeSetting(pipe.EVRITRA_SETTING_ENABLE_MODE, parameter, 5);
                        break;
                    case "HPD":
                        // HPD sends the screen-lock command rather than a mode ID.
                        r = pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_SCREEN_LOCK, parameter);
                        break;
                    default:
                        // An unknown mode returns before anything is sent.
                        return -2;
                }
            }
            catch
            {
                return -1;
            }
            return r;
        }
        #endregion
    }
}
