/*
 * Looks up strings in the plugin's embedded Resources table through one lazily created instance.
 * For SLRecs messages, it base64-decodes the stored text, combines each byte with the key string
 * using XOR, and reads the result as UTF-8.
 */
using Evritra.Modern.Utilities.Services;
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Resources;
using System.Text;

namespace GenericMessagingPlugin
{
    public class ResourceLoader
    {
        /// <summary>
        /// Key characters are used cyclically by Xor, so the key may be shorter than the decoded
        /// data.
        /// </summary>
        private readonly string _key = "<RESOURCE_XOR_KEY_PLACEHOLDER>";
        private readonly ResourceManager _resourceManager;

        // singleton
        private static readonly Lazy<ResourceLoader> Instance = new Lazy<ResourceLoader>(() => { return new ResourceLoader(); });

        public static ResourceLoader GetInstance()
        {
            return ResourceLoader.Instance.Value;
        }

        private ResourceLoader ()
        {
            // Binds to the Resources resource set in the assembly that defines
            // Resources.Resources.
            _resourceManager = new ResourceManager("GenericMessagingPlugin.Resources.Resources", typeof(Resources.Resources).Assembly);
        }

        public string GetString (string key)
        {
            return _resourceManager.GetString(key);
        }

        public string GetSLRecsMessage(string key)
        {
            // load base64 encrypted string
            string enSLRecsMsgsBase64 =  GetString(key);
            return DecodeSLRecsMsg(enSLRecsMsgsBase64);
        }
        private string DecodeSLRecsMsg(string cipherText)
        {
            // Throws FormatException when the stored text is not valid base64.
            byte[] encryptedBytes = Convert.FromBase64String(cipherText);
            byte[] xorResult = Xor(encryptedBytes, _key);
            return Encoding.UTF8.GetString(xorResult);
        }

        private byte[] Xor(byte[] text, string key)
        {
            byte[] encryptedBytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                // Example: with a four-character key, byte 5 is combined with key[1], because 5 %
                // 4 is 1. Each character is converted to an int before the XOR.
                encryptedBytes[i] = (byte)(text[i] ^ key[i % key.Length]);
            }
            return encryptedBytes;
        }

    }
}
