/*
 * Start-up step that records the LLNet folder beside the assembly and its file names as JSON; the
 * base class rewrites it once per assembly version.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivoRix.PayloadTypes;

namespace BrivoRix.Common
{
    public class LLNetInformationProvider : BaseInformationProvider<LLNetInformation>
    {
        private const string FolderName = "LLNet";

        protected override string FileName => "store_LLNet.json";
        protected override string InformationInitializedKey => "LLNetInformationInitialized";

        protected override LLNetInformation BuildInfo()
        {
            var directory = AdaptiveModesEnvironment.AssemblyDirectory;
            var info = new LLNetInformation();
            // Without an assembly folder, Path and Files stay unset.
            if (directory != null)
            {
                var pathName = directory.FullName;
                info.Path = Path.Combine(pathName, FolderName);
                info.Files = GetAllFiles(info.Path);
            }
            return info;
        }

        private IEnumerable<string> GetAllFiles(string path)
        {
            // Lists only top-level files, not subfolders, so C:\app\LLNet\a.bin becomes a.bin.
            return Directory.EnumerateFiles(path).Select(file => file.Substring(path.Length + 1));
        }
    }
}
