/*
 * Keeps the per-user battery settings for the view service. Each change is saved to a JSON file
 * under local application data and pushed to the Aware service as JSON. Settings are never loaded
 * back from that file: Read starts from fixed defaults and lets OnBatterySettingsUpdating handlers
 * fill in current values. So every setter rebuilds the whole object before changing one flag.
 * Execute writes the initial settings only when the file does not yet exist.
 */
using BrivoRix.PayloadTypes;
using ObmeRio;
using Newtonsoft.Json;
using System;
using System.IO;

namespace BrivoRix.Common
{
    /// <summary>
    /// Handlers receive the settings by ref and may change or replace them.
    /// </summary>
    public delegate void UpdateEvritraViewBatterySettings(ref EvritraViewBatterySettings settings);

    public class EvritraViewBatteryManager : IEvritraViewBatteryManager, IEvritraAdaptiveModesInitialization
    {
        public event UpdateEvritraViewBatterySettings OnBatterySettingsUpdating;

        private const string FilePath = @"Evritra\Vantage\AddinData\BrivoRix";
        private const string FileName = "store_BatterySettings.json";

        private readonly IAwareService _awareService;

        public EvritraViewBatteryManager(IAwareService awareService)
        {
            _awareService = awareService;
        }

        public void Execute()
        {
            if (this.IsInitialized())
            {
                return;
            }
            Write(this.Read());
        }

        public void SetPrivacyGuard(bool value)
        {
            // Values from earlier setter calls survive only if a handler supplies them, since Read
            // ignores the saved file.
            var settings = Read();
            settings.BatterySetting.PrivacyGuard = value;
            Write(settings);
        }

        public void SetPrivacyAlert(bool value)
        {
            var settings = Read();
            settings.BatterySetting.PrivacyAlert = value;
            Write(settings);
        }

        public void SetPostureWarning(bool value)
        {
            var settings = Read();
            settings.BatterySetting.PostureWarning = value;
            Write(settings);
        }

        public void SetEyeCare(bool value)
        {
            var settings = Read();
            settings.BatterySetting.EyeCare = value;
            Write(settings);
        }

        private EvritraViewBatterySettings Read()
        {
            // Defaults: Global and VirtualPresenter on, LowLightEnhancer off; other fields are
            // left as the constructor sets them.
            var settings = new EvritraViewBatterySettings { BatterySetting = new BatterySettings { Global = true, VirtualPresenter = true, LowLightEnhancer = false } };
            this.OnBatterySettingsUpdating?.Invoke(ref settings);
            return settings;
        }
        private void Write(EvritraViewBatterySettings settings)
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

                // The file is written first; if that throws, the service is not updated and the
                // error is only logged.
                File.WriteAllText(Path.Combine(filePath, FileName), settings.ToJson());
                _awareService.SetLvfBatterySetting(settings.BatterySetting.ToJson());
            }
            catch (Exception e)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"Write EvritraViewBatterySettings error: {e.Message}");
            }
        }
        private bool IsInitialized()
        {
            var filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                FilePath, FileName);

            // Only the file's presence counts, unlike the versioned check in
            // BaseInformationProvider.
            return File.Exists(filePath);
        }
    }
}
