/*
 * Turns the UI's end action into a UIResult and reports it, with the current page number and the
 * caller's parameter, through a newly initialised SLS API session.
 */
using SLSLib;
using SLSLib.Defines;

namespace SLRecs
{
    /// <summary>Tells the recommendation service how the offer UI ended ("finish", "close" or a display error).</summary>
    public class SLRecsNotificationResponder
    {
        public bool ReceiveNotification(string action, string parameter)
        {
            UIResult result;
            // Matching ignores case, and a null or any other action counts as a display error.
            switch (action?.ToLowerInvariant())
            {
                case "finish":
                    result = UIResult.UIFinished;
                    break;
                case "close":
                    result = UIResult.UIClosed;
                    break;
                default:
                    result = UIResult.UIDisplayError;
                    break;
            }

            // When initialisation fails, nothing is reported and the method returns false.
            if (!SLSApiAgent.Initialize())
            {
                return false;
            }
            SLSApiAgent.SetUIResult(result, SLRecsSettingsAgent.GetInstance().CurrentPageNumber, parameter);
            SLSApiAgent.Close();
            return true;
        }
    }
}
