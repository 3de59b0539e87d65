using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using GenericMessagingPlugin.Services.Repositories.Resources;
using GenericMessagingPlugin.Model;
using System.Web;
using System.Text.RegularExpressions;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.VantageService.Utilities.StringUtil;

namespace GenericMessagingPlugin.Services.Transform
{
    /// <summary>
    /// Fills placeholders in a message's TemplateData. It writes the result back into the message
    /// it was given.
    /// </summary>
    public static class MessageResourceModifier
    {
        /// <summary>
        /// SerialNumber is special case element . It need to handle this specifically.
        /// </summary>
        private const string SerialNumberPlaceHolder = @"[SerialNumber]";

        /// <summary>
        /// FamilyName is special case element . It need to handle this specifically.
        /// </summary>
        private const string FamilyNamePlaceHolder = @"[FamilyName]";

        /// <summary>
        /// Replaces the place holders in the message template using given string values. 
        /// </summary>
        /// <param name="substitutions"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool ResolveResource(IEnumerable<ResourceItem> substitutions, Message message, MachineInformation machineInfo)
        {
            try
            {
                // A key already wrapped in percent signs is used as is. Any other key is wrapped
                // first, so "Name" replaces "%Name%".
                if (substitutions != null && substitutions.Any())
                {
                    foreach (var substitution in substitutions)
                    {
                        if (substitution.Key.StartsWith("%", StringComparison.InvariantCultureIgnoreCase) &&
                            substitution.Key.EndsWith("%", StringComparison.InvariantCultureIgnoreCase))
                        {
                            message.TemplateData = ReplaceString(message.TemplateData, substitution.Key ?? "",substitution.Value);
                        }
                        else
                        {
                            message.TemplateData = ReplaceString(message.TemplateData, "%" + substitution.Key + "%", substitution.Value);
                        }
                      
                    }
                }

                // This runs after the custom substitutions, so a substituted value that contains
                // [SerialNumber] or [FamilyName] is replaced as well.
                if (message.TemplateData.Contains(SerialNumberPlaceHolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    message.TemplateData = ReplaceString(message.TemplateData, SerialNumberPlaceHolder, machineInfo.SerialNumber);
                }


                if (message.TemplateData.Contains(FamilyNamePlaceHolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    message.TemplateData = ReplaceString(message.TemplateData, FamilyNamePlaceHolder, machineInfo.Family);
                }

                Logger.Log(Logger.LogSeverity.Debug, "MessageResourceModifier: Successfully resolve resources.");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a null message, a null machineInfo or a null key, is
                // reported as false. Replacements made before the failure stay in TemplateData.
                Logger.Log(Logger.LogSeverity.Exception, "MessageResourceModifier: Exception while resolving resource for message.", ex);
                return false;
            }
        }


        /// <summary>
        /// Replace the String(Supress the special character and replace that with HTML entity)
        /// </summary>
        /// <param name="sourceString"></param>
        /// <param name="matchString"></param>
        /// <param name="replaceWith"></param>
        /// <returns></returns>
        private static string ReplaceString(string sourceString, string matchString, string replaceWith)
        {
            // Values are HTML-encoded before they are inserted, so "A&B" becomes "A&amp;B". A null
            // value makes Regex.Replace throw, which ResolveResource reports as false.
            string encrResult = HttpUtility.HtmlEncode(replaceWith);
            // The match text is escaped, so brackets and percent signs match literally. Matching
            // ignores case.
            return Regex.Replace(sourceString, Regex.Escape(matchString), encrResult?.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }
}
