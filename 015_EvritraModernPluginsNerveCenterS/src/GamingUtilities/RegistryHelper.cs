/*
 * Reads, writes and deletes registry values and opens subkeys under whichever root key the caller
 * passes, through one shared instance. Reads report absence through a false result, while writes
 * and deletes catch every exception, log it with the path and value name, and answer false.
 */
using System;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;

namespace Evritra.Modern.Plugins.GamingUtilities
{
    /// <summary>Reads and writes the gaming plug-in's registry values under a given hive.</summary>
    public class RegistryHelper
    {
        private static readonly RegistryHelper Instance = new RegistryHelper();

        public static RegistryHelper GetInstance() => Instance;

        /// <summary>True when the value exists and is a DWORD; value is 0 otherwise.</summary>
        public bool GetRegistryInt(RegistryKey root, string path, string name, out int value)
        {
            // Set first, so a missing key, a missing value or a non-DWORD value all leave value at
            // 0: a QWORD comes back as long and a string value as string, and neither matches int.
            value = 0;
            using (RegistryKey key = root.OpenSubKey(path))
            {
                if (key?.GetValue(name) is int data)
                {
                    value = data;
                    return true;
                }
            }
            return false;
        }

        public bool SetRegistryData(RegistryKey root, string path, string name, object value)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it and any missing parents;
                // the stored registry type follows the object's type, so an int becomes a DWORD.
                using (RegistryKey key = root.CreateSubKey(path))
                {
                    key.SetValue(name, value);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "SetRegistryData {0}\\{1} failed: {2}", path, name, e.Message);
                return false;
            }
        }

        public bool DeleteRegValue(RegistryKey root, string path, string name, bool throwOnMissingValue)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(path, true))
                {
                    // A missing key counts as success. A missing value throws only when
                    // throwOnMissingValue is true, and that exception lands in the catch, which
                    // returns false.
                    key?.DeleteValue(name, throwOnMissingValue);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "DeleteRegValue {0}\\{1} failed: {2}", path, name, e.Message);
                return false;
            }
        }

        /// <summary>Opens the key for reading; the caller closes it.</summary>
        public bool GetSubKey(RegistryKey root, string path, out RegistryKey subKey)
        {
            subKey = root.OpenSubKey(path);
            return subKey != null;
        }
    }
}
