namespace PririZa
{
    /// <summary>Answer of Get-Capability.</summary>
    public class CapabilityResponse
    {
        public bool IsAtlasPreinstalled { get; set; }
        public bool UserChoicesXmlExists { get; set; }
    }

    /// <summary>Answer of Get-RegistrationStatus: the result the last OOBE run recorded.</summary>
    public class SystemRegistrationResponse
    {
        public bool IsRegistered { get; set; }
        public string RegistrationResult { get; set; }
        public string UserConsentStatus { get; set; }
        public string LastProcessed { get; set; }
    }

    /// <summary>Answer of Get-OOBEStatus.</summary>
    public class OOBEDataResponse
    {
        public string OOBEUrl { get; set; }
        public string UserConsentStatus { get; set; }
        public bool IsFirstLaunch { get; set; }
    }
}
