using Microsoft.Win32;

namespace PreloadAddins.ADPolicy
{
    /// <summary>Reads the settings that the domain's group policy sets for the product.</summary>
    public static class PolicyAgent
    {
        private const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Commercial Vantage";

        /// <summary>The policy value of that name, or null when the policy does not set it.</summary>
        public static string GetSetting(string name)
        {
            return Registry.GetValue(PolicyKey, name, null) as string;
        }
    }
}
