// Stand-in for the maker's settings wrappers (Evritra.Modern.Utilities.Services.Wrappers.Settings,
// ...SystemContext.Settings): a registry key as a container of values, read through
// Microsoft.Win32.Registry.
using Microsoft.Win32;

namespace Evritra.Modern.Utilities.Services.Wrappers.Settings
{
    public interface IContainerValue
    {
        string GetValueAsString();
        string GetName();
        int? GetValueAsInt();
    }

    public interface IContainer
    {
        IContainerValue GetValue(string name);
        System.Collections.Generic.IEnumerable<IContainerValue> GetValues(bool includeEmpty);
        bool SetValue(string name, string value);
        bool CreateSubContainer(string name);
        bool CreateSubContainer(string name, System.Collections.Generic.IDictionary<string, string> values);
    }

    internal class RegistryContainerValue : IContainerValue
    {
        private readonly object value;

        public RegistryContainerValue(object value) => this.value = value;

        public string GetValueAsString() => value?.ToString();

        private readonly string name;

        public RegistryContainerValue(object value, string name) : this(value) => this.name = name;

        public string GetName() => name;

        public int? GetValueAsInt() => int.TryParse(GetValueAsString(), out var number) ? number : (int?)null;
    }

    internal class RegistryContainer : IContainer
    {
        private readonly string path;

        public RegistryContainer(string path) => this.path = path;

        /// <summary>The value, or null when it is missing.</summary>
        public IContainerValue GetValue(string name)
        {
            var value = Registry.GetValue(path, name, null);
            return value == null ? null : new RegistryContainerValue(value);
        }

        public System.Collections.Generic.IEnumerable<IContainerValue> GetValues(bool includeEmpty)
        {
            using (var key = OpenKey(path, false))
            {
                var values = new System.Collections.Generic.List<IContainerValue>();
                foreach (var valueName in key?.GetValueNames() ?? new string[0])
                {
                    var value = new RegistryContainerValue(key.GetValue(valueName), valueName);
                    if (includeEmpty || !string.IsNullOrEmpty(value.GetValueAsString()))
                    {
                        values.Add(value);
                    }
                }
                return values;
            }
        }

        public bool SetValue(string name, string value)
        {
            Registry.SetValue(path, name, value ?? string.Empty);
            return true;
        }

        public bool CreateSubContainer(string name) => CreateSubContainer(name, null);

        public bool CreateSubContainer(string name, System.Collections.Generic.IDictionary<string, string> values)
        {
            using (var key = OpenKey(path, true)?.CreateSubKey(name))
            {
                foreach (var pair in values ?? new System.Collections.Generic.Dictionary<string, string>())
                {
                    key?.SetValue(pair.Key, pair.Value ?? string.Empty);
                }
                return key != null;
            }
        }

        /// <summary>The key of a full path ("HKEY_CURRENT_USER\..."), or null when it does not exist.</summary>
        internal static RegistryKey OpenKey(string path, bool writable)
        {
            var separator = path.IndexOf('\\');
            var hive = separator < 0 ? path : path.Substring(0, separator);
            var subPath = separator < 0 ? string.Empty : path.Substring(separator + 1);
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine.OpenSubKey(subPath, writable);
                case "HKEY_CURRENT_USER": return Registry.CurrentUser.OpenSubKey(subPath, writable);
                case "HKEY_USERS": return Registry.Users.OpenSubKey(subPath, writable);
                case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot.OpenSubKey(subPath, writable);
                default: return null;
            }
        }
    }
}

namespace Evritra.Modern.Utilities.Services.SystemContext.Settings
{
    using Evritra.Modern.Utilities.Services.Wrappers.Settings;

    public interface ISystemContextRegistrySystem
    {
        IContainer LoadContainer(string path);
    }

    public class SystemContextRegistrySystem : ISystemContextRegistrySystem
    {
        /// <summary>The key ("HKEY_CURRENT_USER\..."), or null when it does not exist.</summary>
        public IContainer LoadContainer(string path) =>
            Tvsu.Util.SystemContextRegistrySystemManager.IsKeyPathExsit(path) ? new RegistryContainer(path) : null;
    }
}
