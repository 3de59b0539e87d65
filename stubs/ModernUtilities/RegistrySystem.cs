// Stand-in for the plug-in SDK's settings wrappers (Evritra.Modern.Utilities.Services.Wrappers.Settings):
// a registry key is a container of values and sub-containers, reached by its full path
// ("HKEY_CURRENT_USER\Software\..."), over Microsoft.Win32.Registry.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Evritra.Modern.Utilities.Services.Wrappers.Settings
{
    public interface IContainerValue
    {
        string GetName();
        string GetValueAsString();
        int? GetValueAsInt();
    }

    public interface IContainer
    {
        IContainerValue GetValue(string name);
        IEnumerable<IContainerValue> GetValues(bool includeEmpty);
        bool SetValue(string name, string value);
        bool CreateSubContainer(string name);
        bool CreateSubContainer(string name, IDictionary<string, string> values);
    }

    public interface IContainerSystem
    {
        /// <summary>The container at the path, or null when it does not exist.</summary>
        IContainer LoadContainer(string path);
    }

    public interface IRegistry : IContainerSystem
    {
    }

    public class RegistrySystem : IRegistry
    {
        public IContainer LoadContainer(string path)
        {
            var separator = path.IndexOf('\\');
            var hive = separator < 0 ? path : path.Substring(0, separator);
            var subPath = separator < 0 ? string.Empty : path.Substring(separator + 1);
            RegistryKey root;
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": case "HKLM": root = Registry.LocalMachine; break;
                case "HKEY_CURRENT_USER": case "HKCU": root = Registry.CurrentUser; break;
                case "HKEY_USERS": root = Registry.Users; break;
                case "HKEY_CLASSES_ROOT": root = Registry.ClassesRoot; break;
                default: return null;
            }
            using (var key = root.OpenSubKey(subPath))
            {
                return key == null ? null : new RegistryContainer(root, subPath);
            }
        }

        private class RegistryContainer : IContainer
        {
            private readonly RegistryKey _root;
            private readonly string _path;

            public RegistryContainer(RegistryKey root, string path)
            {
                _root = root;
                _path = path;
            }

            public IContainerValue GetValue(string name)
            {
                using (var key = _root.OpenSubKey(_path))
                {
                    var value = key?.GetValue(name);
                    return value == null ? null : new RegistryValue(name, value);
                }
            }

            public IEnumerable<IContainerValue> GetValues(bool includeEmpty)
            {
                using (var key = _root.OpenSubKey(_path))
                {
                    if (key == null)
                    {
                        return Enumerable.Empty<IContainerValue>();
                    }
                    return key.GetValueNames().Select(n => new RegistryValue(n, key.GetValue(n)))
                        .Where(v => includeEmpty || !string.IsNullOrEmpty(v.GetValueAsString())).ToList<IContainerValue>();
                }
            }

            public bool SetValue(string name, string value)
            {
                using (var key = _root.CreateSubKey(_path))
                {
                    key.SetValue(name, value ?? string.Empty);
                    return true;
                }
            }

            public bool CreateSubContainer(string name) => CreateSubContainer(name, null);

            public bool CreateSubContainer(string name, IDictionary<string, string> values)
            {
                using (var key = _root.CreateSubKey(_path + "\\" + name))
                {
                    foreach (var pair in values ?? new Dictionary<string, string>())
                    {
                        key.SetValue(pair.Key, pair.Value ?? string.Empty);
                    }
                    return true;
                }
            }
        }

        private class RegistryValue : IContainerValue
        {
            private readonly string _name;
            private readonly object _value;

            public RegistryValue(string name, object value)
            {
                _name = name;
                _value = value;
            }

            public string GetName() => _name;

            public string GetValueAsString() => _value?.ToString();

            public int? GetValueAsInt() => int.TryParse(GetValueAsString(), out var number) ? number : (int?)null;
        }
    }
}
