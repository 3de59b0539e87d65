using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.ModernPreloadAddin.Extensions
{
    /// <summary>
    /// Extensions methods for Response class.
    /// </summary>
    public static class ResponseExtensions
    {
        /// <summary>
        /// Sanitize weird chars in the payload response.
        /// </summary>
        /// <param name="response">Response object.</param>
        public static void SanitizePayload(this Response response)
        {
            // Longest runs are replaced first, because replacing the one-backslash quote first
            // would turn six backslashes and a quote into five and a quote. Quotes around braces
            // are then dropped.
            response.Payload = response.Payload
                .Replace("\\\\\\\\\\\\\"", "\"")
                .Replace("\\\\\\\"", "\"")
                .Replace("\\\"", "\"")
                .Replace("\"{", "{")
                .Replace("}\"", "}");
        }
    }
}
