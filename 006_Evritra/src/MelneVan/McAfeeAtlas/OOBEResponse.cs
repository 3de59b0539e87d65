namespace MelneVan.McAfeeAtlas
{
    /// <summary>Describes the status code of the response body from Atlas API</summary>
    public enum ResponseCode
    {
        /// <summary>
        /// Codes are grouped by thousand: 1000 is success, 2000s are authentication and consent,
        /// 3000s are email and consent input, and 5000 is a system error.
        /// </summary>
        Success = 1000,
        AuthenticationFailed = 2000,
        UserConsentNotFound = 2001,
        UserConsentMalformed = 2002,

        SystemError = 5000,

        EmailInvalid = 3000,
        EmailEmpty = 3001,
        UserConsentNotProvided = 3002,
        ResponseMaxErrorCode = 3999
    }

    /// <summary>Describes the status code of the UserChoices.xml</summary>
    public enum UserConsentStatusCode
    {
        UserChoicesXmlNotFound = 1,
        UserChoicesXmlMalformed = 2,
        UserNotProvidedConsent = 3,
        UserProvidedConsent = 4
    }
}
