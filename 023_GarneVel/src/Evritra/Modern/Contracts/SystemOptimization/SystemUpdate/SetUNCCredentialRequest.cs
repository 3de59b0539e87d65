/*
 * Carries the path, host, user name, password, save flag and app name of a UNC credential request.
 * JSON uses camelCase names and XML uses PascalCase element names.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot("SetUNCCredentialRequest")]
    public sealed class SetUNCCredentialRequest : Serialization<SetUNCCredentialRequest>
    {
        [JsonProperty("path")]
        [XmlElement("Path")]
        public string Path { get; set; }

        [JsonProperty("host")]
        [XmlElement("Host")]
        public string Host { get; set; }

        [JsonProperty("username")]
        [XmlElement("Username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        [XmlElement("Password")]
        public string Password { get; set; }

        [JsonProperty("saveCredential")]
        [XmlElement("SaveCredential")]
        public string SaveCredential { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }
        /// <summary>
        /// Every field except AppName starts empty rather than null; AppName stays null until it is
        /// set. SaveCredential is held as text, not as a bool.
        /// </summary>
        public SetUNCCredentialRequest()
        {
            Path = string.Empty;
            Host = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            SaveCredential = string.Empty;
        }
    }
}
