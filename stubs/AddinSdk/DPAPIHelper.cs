// Stand-in for the add-in SDK's DPAPI helper (Evritra.VantageService.Utilities.DPAPIHelper):
// protects text with the machine's or the user's data-protection key.
using System.Security.Cryptography;
using System.Text;

namespace Evritra.VantageService.Utilities
{
    public static class DPAPIHelper
    {
        public enum KeyType
        {
            UserKey,
            MachineKey
        }

        public static byte[] Encrypt(KeyType keyType, string plainText)
        {
            var scope = keyType == KeyType.MachineKey ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, scope);
        }
    }
}
