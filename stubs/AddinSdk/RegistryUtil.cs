// Stand-in for the add-in SDK's registry access (Evritra.VantageService.Utilities.RegistryUtil):
// reads and writes values by full key path ("HKLM\..." or "HKEY_LOCAL_MACHINE\...") in the 64-bit
// or 32-bit registry view, through Microsoft.Win32.Registry.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public enum RegistryValueType
    {
        String = 0,
        RegSZ = String,
        DWord = 1,
        RegDWord = DWord,
        REG_SZ = String
    }

    public interface IRegistryQuery
    {
        string QueryValue(string keyPath, string valueName, bool is64BitView);
        IEnumerable<KeyValuePair<string, string>> QueryAll(string keyPath, bool is64BitView);
        string[] QuerySubKeys(string keyPath, bool is64BitView);
        bool WriteValue(string keyPath, string valueName, string value, bool is64BitView, RegistryValueType type);
    }

    public class RegistryHelper : IRegistryQuery
    {
        /// <summary>The value as text, or null when the key or value is missing.</summary>
        public string QueryValue(string keyPath, string valueName, bool is64BitView)
        {
            using (var key = Open(keyPath, is64BitView, false))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        /// <summary>Every value of the key as text, or null when the key is missing.</summary>
        public IEnumerable<KeyValuePair<string, string>> QueryAll(string keyPath, bool is64BitView)
        {
            using (var key = Open(keyPath, is64BitView, false))
            {
                return key?.GetValueNames()
                    .Select(name => new KeyValuePair<string, string>(name, key.GetValue(name)?.ToString()))
                    .ToList();
            }
        }

        /// <summary>The names of the key's sub-keys, or null when the key is missing.</summary>
        public string[] QuerySubKeys(string keyPath, bool is64BitView)
        {
            using (var key = Open(keyPath, is64BitView, false))
            {
                return key?.GetSubKeyNames();
            }
        }

        /// <summary>Creates the key when missing and writes the value; a DWORD value must be a number.</summary>
        public bool WriteValue(string keyPath, string valueName, string value, bool is64BitView, RegistryValueType type)
        {
            using (var key = Open(keyPath, is64BitView, true))
            {
                if (type == RegistryValueType.DWord)
                {
                    key.SetValue(valueName, int.Parse(value), RegistryValueKind.DWord);
                }
                else
                {
                    key.SetValue(valueName, value ?? string.Empty, RegistryValueKind.String);
                }
                return true;
            }
        }

        private static RegistryKey Open(string keyPath, bool is64BitView, bool create)
        {
            var parts = keyPath.Split(new[] { '\\' }, 2);
            var view = is64BitView ? RegistryView.Registry64 : RegistryView.Registry32;
            using (var root = RegistryKey.OpenBaseKey(HiveOf(parts[0]), view))
            {
                var subKey = parts.Length > 1 ? parts[1].Trim('\\') : string.Empty;
                if (subKey.Length == 0)
                {
                    return RegistryKey.OpenBaseKey(HiveOf(parts[0]), view);
                }
                return create ? root.CreateSubKey(subKey) : root.OpenSubKey(subKey);
            }
        }

        private static RegistryHive HiveOf(string root)
        {
            switch (root.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return RegistryHive.LocalMachine;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return RegistryHive.CurrentUser;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return RegistryHive.ClassesRoot;
                case "HKU":
                case "HKUS":
                case "HKEY_USERS":
                    return RegistryHive.Users;
                case "HKCC":
                case "HKEY_CURRENT_CONFIG":
                    return RegistryHive.CurrentConfig;
                default:
                    throw new ArgumentException("Unknown registry root " + root);
            }
        }

        /// <summary>Writes a text value in the registry's default view.</summary>
        public bool WriteValue(string keyPath, string valueName, string value) => WriteValue(keyPath, valueName, value, false, RegistryValueType.String);
    }
}
