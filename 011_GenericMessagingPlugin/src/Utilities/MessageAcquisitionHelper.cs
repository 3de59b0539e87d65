/*
 * Maps a message id to one of three built-in SLRecs message resources and deserializes it into a
 * Message. The id is tested against the one-page, the two-page and the one-page-without-Vantage
 * checks of SLRecsSettingsAgent, in that order. The first match picks the resource name.
 */
using System;
using GenericMessagingPlugin.Model;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GenericMessagingPlugin.Utilities
{
    /// <summary>
    /// Message Acquisition helper
    /// </summary>
    internal class MessageAcquisitionHelper
    {

        /// <summary>
        /// convert msg template id to msg
        /// </summary>
        /// <returns></returns>
        public static Message GetMessageFromResource(Guid msgId)
        {
            var sourceJson = string.Empty;

            if (SLRecs.SLRecsSettingsAgent.GetInstance().IsSLRecsOnePageMessage(msgId))
            {
                sourceJson = ResourceLoader.GetInstance().GetSLRecsMessage("VantageSLRecsOnePage");
            }

            else if (SLRecs.SLRecsSettingsAgent.GetInstance().IsSLRecsTwoPageMessage(msgId))
            {
                sourceJson = ResourceLoader.GetInstance().GetSLRecsMessage("VantageSLRecs");
            }

            else if (SLRecs.SLRecsSettingsAgent.GetInstance().IsSLRecsOnePageWithoutVantageMessage(msgId))
            {
                sourceJson = ResourceLoader.GetInstance().GetSLRecsMessage("VantageSLRecsOnePageNoVantage");
            }

            // An id that matches none of the checks, or an empty resource, gives null instead of a
            // deserialized message.
            if (string.IsNullOrEmpty(sourceJson))
            {
                return null;
            }

            return Serialization<Message>.FromJson(sourceJson);
        }
    }
}
