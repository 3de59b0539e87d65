/*
 * Describes the bundled Aware resources as JSON. BuildInfo records the resource DLL path, its
 * expected hash and a relative listing of every file under the Aware folder next to the assembly.
 * The base class writes this once per assembly version at start-up. When AwareInitialization
 * raises StartToUse, the info is rebuilt with StartToUse set to 1 and rewritten.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivoRix.PayloadTypes;

namespace BrivoRix.Common
{
    public class AwareInformationProvider:BaseInformationProvider<AwareInformation>
    {
        private const string AwareFolderName = "Aware";
        private const string AwareResourceFileName = @"Aware\AwareResource_AMO.dll";
        private const string AwareResourceFileHash =
            "15B18D08C43C2231CAB994906C378559FBF8153F216B081E78911D61E7DE75AE";

        public AwareInformationProvider()
        {
            // Subscribes to a static event, so each instance that is built adds its own handler.
            AwareInitialization.StartToUse += OnStartToUse;
        }

        protected override string FileName => "store_Aware.json";
        protected override string InformationInitializedKey => "AwareInformationInitialized";

        protected override AwareInformation BuildInfo()
        {
            var directory = AdaptiveModesEnvironment.AssemblyDirectory;
            var info = new AwareInformation();
            // Without an assembly folder, the info is written with no paths or files.
            if (directory != null)
            {
                var pathName = directory.FullName;
                info.ResourcePath = Path.Combine(pathName, AwareResourceFileName);
                info.ResourceHash = AwareResourceFileHash;

                info.AwarePackage = new Aware
                {
                    Path = Path.Combine(pathName, AwareFolderName)
                };
                info.AwarePackage.Files = GetAllFiles(info.AwarePackage.Path);
            }
            return info;
        }

        private IEnumerable<string> GetAllFiles(string path)
        {
            var files = new List<string>();
            GetAllFiles(path,ref files);
            // Strips the root and its separator, so C:\app\Aware\x\y.dat becomes x\y.dat.
            return files.Select(file=>file.Substring(path.Length + 1));
        }

        private void GetAllFiles(string path, ref List<string> files)
        {
            // Depth-first: the files of subfolders are added before the folder's own files.
            var childFolders = Directory.EnumerateDirectories(path);
            foreach (var childFolder in childFolders)
            {
                GetAllFiles(childFolder,ref files);
            }
            files.AddRange(Directory.EnumerateFiles(path));
        }

        private void OnStartToUse()
        {
            var info = BuildInfo();
            info.StartToUse = 1;
            this.Write(info);
        }
    }
}
