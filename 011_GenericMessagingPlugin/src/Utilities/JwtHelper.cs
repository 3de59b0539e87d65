using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Cryptography;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.IdentityModel.Tokens;

namespace GenericMessagingPlugin.Utilities
{
    /// <summary>
    /// Class to validate and decode jwt tokens
    /// </summary>    
    public class JwtHelper
    { 
        /// <summary>
        /// Determines whether [is json signed] [the specified json content].
        /// </summary>
        /// <param name="jsonContent">Content of the json.</param>
        /// <param name="issuer">The issuer.</param>
        /// <param name="audience">The audience.</param>
        /// <param name="publicKey">The public key.</param>
        /// <returns></returns>
        public static bool IsJsonSigned(string jsonContent,string issuer,string audience,string publicKey)
        {
            try
            {
                // The key must be base64 of an ECC public blob. A null key is turned into an
                // exception so it is logged and false is returned.
                var publicECDsa = GetPublicKey(publicKey);
                if (publicECDsa == null)
                {
                    throw new Exception("public key is null.");
                }
                // The size limit is raised to Int32.MaxValue so large tokens are not rejected by
                // the handler's default limit.
                var tokenHandler = new JwtSecurityTokenHandler { MaximumTokenSizeInBytes = Int32.MaxValue };
                var validationParameters = new TokenValidationParameters
                {
                    ValidateLifetime = false, 
                    RequireExpirationTime = true, 
                    RequireSignedTokens = true,
                    ValidateAudience =true,//true by default
                    ValidateIssuer = true, //true by default
                    ValidIssuer = issuer,
                    ValidAudience = audience,
                    IssuerSigningKey = new ECDsaSecurityKey(publicECDsa),
                }; 
                // Throws on a bad signature, issuer or audience, and the catch turns that into
                // false.
                var claims = tokenHandler.ValidateToken(jsonContent, validationParameters, out _);
                return claims.Identity.IsAuthenticated;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Exception while IsJsonSigned. ErrMsg:" + ex.Message);
            }

            return false;
        }
        /// <summary>
        /// Decodes the specified token content.
        /// </summary>
        /// <param name="tokenContent">Content of the token.</param>
        /// <returns></returns>
        public static string Decode(string tokenContent)
        {
            try
            {
                var handler = new JwtSecurityTokenHandler { MaximumTokenSizeInBytes = Int32.MaxValue };
                // ReadJwtToken parses without checking the signature. Use IsJsonSigned when the
                // token must be verified.
                var token = handler.ReadJwtToken(tokenContent);
                string json = "{" + Environment.NewLine;
                var payloadArr = token.Payload.ToArray();
                for (int i = 0; i < payloadArr.Length; i++)
                {
                    var keyValue = payloadArr[i];
                    var value = JsonExtensions.SerializeToJson(keyValue.Value);
                    // Every value is written as its JSON text. Example: a payload of iss "a" and
                    // n 5 gives "iss":"a", and "n":5 on separate lines.
                    json += $"\"{keyValue.Key}\":{value}";
                    // A comma follows every entry except the last, so the output has no trailing
                    // comma.
                    if (i != payloadArr.Length - 1)
                    {
                        json += ",";
                    }
                    json += Environment.NewLine;
                }
                json = json + "}";
                return json;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Exception while Decode. ErrMsg:" + ex.Message);
            }

            // Any read failure gives an empty string, not null.
            return string.Empty;
        }
        /// <summary>
        /// Get public key to encrypt json
        /// </summary>
        /// <returns></returns>
        private static ECDsa GetPublicKey(string publicKey)
        {
            try
            {
                // An invalid base64 string or blob throws here, and the method then returns null.
                var cngKey = CngKey.Import(Convert.FromBase64String(publicKey), CngKeyBlobFormat.EccPublicBlob);
                var ecdsa = new ECDsaCng(cngKey);
                ecdsa.HashAlgorithm = CngAlgorithm.ECDsaP384;
                return ecdsa;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Exception while GetPublicKey. ErrMsg:" + ex.Message);
            }

            return null;
        }
    }
}
