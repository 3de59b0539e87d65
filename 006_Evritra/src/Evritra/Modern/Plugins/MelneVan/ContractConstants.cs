namespace Evritra.Modern.Plugins.MelneVan
{
    /// <summary>
    /// The contract this plugin serves: its name, its commands, its version and the data type of
    /// its answers.
    /// </summary>
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName => "SystemManagement.MelneVan";
        public string GetCapability => "Get-Capability";
        public string GetRegistrationStatus => "Get-RegistrationStatus";
        public string GetOOBEStatus => "Get-OOBEStatus";
        public string DoRegistration => "Do-Registration";
        public string ContractVersion => "1.0.0.0";
        public string DataTypeMelneVan => "MelneVan";
    }
}
