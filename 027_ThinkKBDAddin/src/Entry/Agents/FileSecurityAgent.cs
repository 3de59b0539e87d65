/*
 * Classifies a file for validation and stores the result in a registry key.
 * GetSecurityInfoFromFile tries three checks in order. A Trusted status from FileValidator gives
 * DigitalSignature; otherwise an owner naming TrustedInstaller gives TrustedInstaller; otherwise
 * the type is Others and the file's SHA-256 hash is kept. WriteSecurityInfoToRegistry then writes
 * the type, the selection method and the current RequestDispatcher.clientID. For UserConsent it
 * also writes the DpApiValue bytes, and for Others the hash.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography;
using Microsoft.Win32;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;

namespace ThinkKBDAddin.Entry.Agents
{
    class FileSecurityAgent
    {
        private readonly string TrustedInstaller = "NT SERVICE\\TrustedInstaller";            
        private readonly string ValidationTypeKey = "ValidationType";
        private readonly string SelectApplicationMethod = "SelectApplicationMethod";
        private readonly string ClientID = "ClientID";
        private readonly string SignatureNameKey = "SignatureName";
        private readonly string MD5Key = "MD5";
        private readonly string SHA256Key = "SHA256";
        private readonly string ValidationInfo = "ValidationInfo";

        public bool GetSecurityInfoFromFile(string filePath, ref SecurityInfo securityInfo)
        {
            // Returns false only when an exception escapes, for example from the owner lookup or
            // the hash read. If the hash read throws, Type is already Others but no hash has been
            // set.
            bool bRet = true;
            try
            {
                string signatureName = string.Empty;

                if (CVlibrary(filePath))
                {
                    securityInfo.Type = SecurtityType.DigitalSignature;    
                }               
                else if (IsTrustedInstallerAvailable(filePath))
                {
                    securityInfo.Type = SecurtityType.TrustedInstaller;                    
                }
                else
                {
                    securityInfo.Type = SecurtityType.Others;
                    securityInfo.SHA256HashValue = GetSHA256Hash(filePath);
                }
            }
            catch (Exception ex)
            {
                bRet = false;
            }

            return bRet;
        }

        public bool WriteSecurityInfoToRegistry(ref RegistryKey key, SecurityInfo securityInfo)
        {
            bool bRet = true;

            // A null key writes nothing but still returns true. DigitalSignature and
            // TrustedInstaller write only the three common values, and UserConsent returns early,
            // so it never gets a hash.
            if (key != null)
            {
                key.SetValue(ValidationTypeKey, (int)securityInfo.Type);
                key.SetValue(SelectApplicationMethod, securityInfo.SelectApplicationMethod);
                key.SetValue(ClientID, RequestDispatcher.clientID);

                if (securityInfo.Type == SecurtityType.UserConsent)
                {
                    key.SetValue(ValidationInfo, securityInfo.DpApiValue);
                    return bRet;
                }
                if (securityInfo.Type == SecurtityType.Others)
                {
                    key.SetValue(SHA256Key, securityInfo.SHA256HashValue);
                }      
            }
            return bRet;
        }

        /// <summary>
        /// Any TrustStatus other than Trusted, and any exception from the validator, counts as not
        /// trusted.
        /// </summary>
        public bool CVlibrary(string filePath)
        {
            try
            {
                TrustStatus trustStatus = FileValidator.GetTrustStatus(filePath);                
                if (trustStatus != TrustStatus.Trusted)
                {
                    return false;
                }
                return true;                
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool IsTrustedInstallerAvailable(string filePath)
        {

            // The owner name is matched by substring, so any owner string that contains the
            // TrustedInstaller text passes. A missing file gives false before its access control
            // is read.
            return File.Exists(filePath) && new FileInfo(filePath).GetAccessControl().GetOwner(typeof(NTAccount)).ToString().IndexOf(TrustedInstaller) != -1;
        }
    
        /// <summary>
        /// Reads the whole file as a stream and returns the 32-byte digest; a missing or locked
        /// file throws to the caller.
        /// </summary>
        public byte[] GetSHA256Hash(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream fileStream = File.OpenRead(filePath))
                    return sha256.ComputeHash(fileStream);
            }
        }
    }        
}
