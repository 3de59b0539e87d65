/*
 * Base for start-up steps that save a JSON description to a per-user folder under local
 * application data. Execute builds and writes the info only when the file is missing or the stored
 * version marker differs from the assembly version, so an upgraded build rewrites it once.
 */
using System;
using System.IO;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace BrivoRix.Common
{
    public abstract class BaseInformationProvider<T>:IEvritraAdaptiveModesInitialization where T: Serialization<T>
    {
        protected abstract string FileName { get; }
        protected abstract string InformationInitializedKey { get; }

        private const string FilePath = @"Evritra\Vantage\AddinData\BrivoRix";

        protected abstract T BuildInfo();

        private string CurrentVersion => AdaptiveModesEnvironment.Version.ToString();

        public void Execute()
        {
            if (IsInitialized())
            {
                return;
            }

            Write(BuildInfo());
        }

        protected void Write(T info)
        {
            try
            {
                var filePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    FilePath);

                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                File.WriteAllText(Path.Combine(filePath, FileName), info.ToJson());
                // The marker is stored only after the file write succeeds, so a failed write is
                // retried on the next start.
                AddinSetting.CurrentUser.Write(InformationInitializedKey, CurrentVersion);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed; callers see no failure.
                Logger.Error($"Write Aware package information error: {e.Message}");
            }
        }

        private bool IsInitialized()
        {
            var filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                FilePath, this.FileName);

            return File.Exists(filePath) &&
                   AddinSetting.CurrentUser.Read(InformationInitializedKey) == CurrentVersion;
        }
    }
}
