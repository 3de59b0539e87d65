// Stand-in for the plug-in SDK's settings system (Evritra.Modern.Utilities.Services.Wrappers.Settings):
// a registry key, reached by its full path ("HKEY_CURRENT_USER\Software\..."), is a container of values
// and sub-containers (the containers of SystemContextSettings.cs).
namespace Evritra.Modern.Utilities.Services.Wrappers.Settings
{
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
            using (var key = RegistryContainer.OpenKey(path, false))
            {
                return key == null ? null : new RegistryContainer(path);
            }
        }
    }
}
