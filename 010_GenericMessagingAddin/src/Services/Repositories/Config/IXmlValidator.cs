using System.Xml;

namespace GenericMessagingAddin.Services.Repositories.Config
{
    /// <summary>
    /// TryParseXml returns only validity, not the parsed document. The path overload also returns
    /// false for a missing file, so false does not distinguish a missing file from an unsigned one.
    /// </summary>
    public interface IXmlValidator
    {
        /// <summary>
        /// Parses an Xml string and checks for errors.
        /// </summary>
        /// <param name="xml">The xml string to parse.</param>
        /// <returns>True if the xml is valid and has no errors.</returns>
        bool TryParseXml(string xml);

        /// <summary>
        /// Checks if an Xml file is signed.
        /// </summary>
        /// <param name="filePath">The file path of the .xml file.</param>
        /// <returns>True if file exists and the file is signed.</returns>
        bool IsXmlSigned(string filePath);

        /// <summary>
        /// Checks if an Xml document is signed.
        /// </summary>
        /// <param name="doc">The file to check.</param>
        /// <returns>True if the document is signed</returns>
        bool IsXmlSigned(XmlDocument doc);
    }
}
