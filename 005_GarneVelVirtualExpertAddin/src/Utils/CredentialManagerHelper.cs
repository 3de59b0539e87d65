/*
 * Stores and reads one secret per application name in the Windows credential store through
 * Meziantou.Framework.Win32, with LocalMachine persistence. Every exception becomes false or null
 * after a debug log.
 */
using Evritra.VantageService.Utilities;
using Meziantou.Framework.Win32;
using System;
using System.Linq;

namespace GarneVel.VirtualExpertAddin.Utils
{
    public static class CredentialManagerHelper
    {
        public static bool Write(string appName, string username, string secret)
        {
            try 
            {
                CredentialManager.WriteCredential(appName, username, secret, null, CredentialPersistence.LocalMachine);
            }
            catch(Exception e)
            {
                LogUtil.Logger.Debug("Failed to write in credential manager" + e.Message);
                return false;
            }
            return true;
        }

        public static string Read(string appName)
        {
            try
            {
                var cred = CredentialManager.ReadCredential(appName);
                // Only the secret is returned, not the stored user name. Any exception here yields
                // null, which TokenManager treats as no stored token.
                return cred.Password;
            }
            catch (Exception e) 
            {
                LogUtil.Logger.Debug("Failed to read from credential manager" + e.Message);
                return null;    
            }
        }
    }
}
