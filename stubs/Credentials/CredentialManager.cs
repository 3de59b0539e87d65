// Stand-in for Meziantou.Framework.Win32.CredentialManager (the Windows credential store; its package
// is served only for net10): credentials kept in <VantageRoot>/Credentials/<target>.json, the
// secret protected with DPAPI (ProtectedData) for the current user.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;

namespace Meziantou.Framework.Win32
{
    public enum CredentialPersistence
    {
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3
    }

    public class Credential
    {
        public string ApplicationName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Comment { get; set; }
    }

    public static class CredentialManager
    {
        private static string FileOf(string applicationName)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                applicationName = applicationName.Replace(c, '_');
            }
            return Path.Combine(VantageConfigUtil.VantageRoot, "Credentials", applicationName + ".json");
        }

        /// <summary>
        /// The persistence argument is ignored here, so every credential lands in the same per-user
        /// file, whereas the library hands it to the Windows credential store as the session,
        /// local-machine or enterprise lifetime.
        /// </summary>
        public static void WriteCredential(string applicationName, string userName, string secret, string comment, CredentialPersistence persistence)
        {
            var stored = new Credential
            {
                ApplicationName = applicationName,
                UserName = userName,
                Comment = comment,
                Password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser))
            };
            var file = FileOf(applicationName);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(stored));
        }

        public static Credential ReadCredential(string applicationName)
        {
            var file = FileOf(applicationName);
            if (!File.Exists(file))
            {
                return null;
            }
            var stored = JsonConvert.DeserializeObject<Credential>(File.ReadAllText(file));
            stored.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored.Password), null, DataProtectionScope.CurrentUser));
            return stored;
        }
    }
}
