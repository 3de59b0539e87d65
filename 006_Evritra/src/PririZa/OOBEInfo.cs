/*
 * Finds UserChoices.xml under the Vantage root in the plugin's install folder and turns it into a
 * consent status code. GetUserConsentStatus first checks that the file exists, then parses it, and
 * only after that looks at the Consent flag.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities;
using MelneVan.McAfeeAtlas;
using Logger = Evritra.Modern.Utilities.Services.Logging.Logger;
using Serializer = Evritra.Modern.Utilities.Services.Serializer;

namespace PririZa
{
    /// <summary>What the user chose during OOBE, as written to UserChoices.xml.</summary>
    [XmlRoot("UserChoices")]
    public class UserChoices
    {
        public string Email { get; set; }
        public bool Consent { get; set; }
    }

    /// <summary>Reads UserChoices.xml, in the plugin's data folder.</summary>
    internal static class OOBEInfo
    {
        /// <summary>
        /// Rebuilt on each access from VantageRoot and Constants.InstallDir.
        /// </summary>
        internal static string UserChoicesXmlPath => Path.Combine(VantageConfigUtil.VantageRoot, Constants.InstallDir, "UserChoices.xml");

        internal static bool UserChoicesXMLExists()
        {
            return File.Exists(UserChoicesXmlPath);
        }

        /// <summary>
        /// Returns UserChoicesXmlNotFound for a missing file and UserChoicesXmlMalformed when
        /// reading or parsing throws; in both cases choices stays null. Otherwise choices holds the
        /// parsed file, and Consent alone picks between the two consent codes.
        /// </summary>
        internal static UserConsentStatusCode GetUserConsentStatus(out UserChoices choices)
        {
            choices = null;
            if (!UserChoicesXMLExists())
            {
                return UserConsentStatusCode.UserChoicesXmlNotFound;
            }
            try
            {
                choices = Serializer.Deserialize<UserChoices>(File.ReadAllText(UserChoicesXmlPath));
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "UserChoices.xml is malformed: " + ex.Message);
                return UserConsentStatusCode.UserChoicesXmlMalformed;
            }
            return choices.Consent ? UserConsentStatusCode.UserProvidedConsent : UserConsentStatusCode.UserNotProvidedConsent;
        }
    }
}
