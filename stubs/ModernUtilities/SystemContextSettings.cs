// Stand-in for the maker's settings wrappers (Evritra.Modern.Utilities.Services.Wrappers.Settings,
// ...SystemContext.Settings): a registry key as a container of values, read through
// Microsoft.Win32.Registry.
using Microsoft.Win32;

namespace Evritra.Modern.Utilities.Services.Wrappers.Settings
{
    public interface IContainerValue
    {
        string GetValueAsString();
    }

    public interface IContainer
    {
        IContainerValue GetValue(string name);
    }

    internal class RegistryContainerValue : IContainerValue
    {
        private readonly object value;

        public RegistryContainerValue(object value) => this.value = value;

        public string GetValueAsString() => value?.ToString();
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
