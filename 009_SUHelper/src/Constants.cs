/*
 * Fixed identifiers that SUAgent.ComposeRequest copies into every auto-update request envelope.
 */
namespace SUHelper
{
    public class Constants
    {
        public const string SUContract = "SystemOptimization.SystemUpdate";
        public const string AutoUpdateCommand = "Do-AutoUpdate";
        public const string ClientId = "Commercial";
    }
}
