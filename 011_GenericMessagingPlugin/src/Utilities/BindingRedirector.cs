using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GenericMessagingPlugin.Utilities
{
    /// <summary>
    /// Automatically redirect assemblies to versions in the GMA working directory
    /// </summary>
    public class BindingRedirector
    {
        /// <summary>
        /// Add binding redirects on AppDomain resolution event
        /// </summary>
        public static void Redirect()
        {
            // The list of .dll files is taken once, when Redirect is called, and keyed by file
            // name. Files added later are not seen.
            var assemblyDirFilePathDictionary = new DirectoryInfo(Path.GetDirectoryName(typeof(BindingRedirector).Assembly.Location))
                .GetFiles()
                .Where(x => x.Name.EndsWith("dll"))
                .ToDictionary(x => x.Name, x => x.FullName);

            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                var assemblyName = new AssemblyName(args.Name);

                foreach (var assemblyInDir in assemblyDirFilePathDictionary)
                {
                    // The requested version is not compared. The first file whose name, without
                    // extension, equals the simple assembly name is loaded.
                    if (string.Equals(Path.GetFileNameWithoutExtension(assemblyInDir.Key), assemblyName.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return Assembly.Load(AssemblyName.GetAssemblyName(assemblyInDir.Value));
                    }
                }

                // Returning null lets the runtime carry on with its normal load failure.
                return null;
            };
        }
    }
}
