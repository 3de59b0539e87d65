// Stand-in for the add-in SDK's settings store (Evritra.VantageService.Utilities.Addin.AddinSetting):
// a persistent key/value store per add-in assembly, one JSON file per scope under
// <VantageConfigUtil.AddinSettingsFolder>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Addin
{
    public class AddinSetting
    {
        private static readonly object Sync = new object();
        private readonly string scope;

        private AddinSetting(string scope)
        {
            this.scope = scope;
        }

        public static AddinSetting LocalMachine { get; } = new AddinSetting("LocalMachine");
        public static AddinSetting CurrentUser { get; } = new AddinSetting(Path.Combine("CurrentUser", Environment.UserName));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Read(string key)
        {
            var values = Load(FileOf(Assembly.GetCallingAssembly()));
            return values.TryGetValue(key, out var value) ? value : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Write(string key, string value)
        {
            return Change(FileOf(Assembly.GetCallingAssembly()), values => values[key] = value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Delete(string key)
        {
            return Change(FileOf(Assembly.GetCallingAssembly()), values => values.Remove(key));
        }

        private string FileOf(Assembly addin)
        {
            return Path.Combine(VantageConfigUtil.AddinSettingsFolder, scope, addin.GetName().Name + ".json");
        }

        private static Dictionary<string, string> Load(string file)
        {
            lock (Sync)
            {
                return File.Exists(file)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
            }
        }

        private static bool Change(string file, Action<Dictionary<string, string>> change)
        {
            lock (Sync)
            {
                var values = Load(file);
                change(values);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // written beside it and moved into place, so that a process that ends while writing leaves the file whole
                var written = file + ".tmp";
                File.WriteAllText(written, JsonConvert.SerializeObject(values, Formatting.Indented));
                if (File.Exists(file))
                {
                    File.Replace(written, file, null);
                }
                else
                {
                    File.Move(written, file);
                }
                return true;
            }
        }
    }
}
