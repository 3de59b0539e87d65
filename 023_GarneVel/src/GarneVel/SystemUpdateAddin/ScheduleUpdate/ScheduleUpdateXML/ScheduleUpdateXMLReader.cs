/*
 * Reads, validates and writes the update-schedule XML kept in the add-in's session folder, and
 * makes a readable copy of a plugin's schedule file. ReadXMLOrDefault loads a file only if it
 * exists and passes XSD validation, then deserializes it into a SetScheduleRequest and converts
 * that into UpdateScheduleXMLData. Otherwise it returns the Tuesday default. UpdateXml compares
 * the requested data with the current file and rewrites it only when they differ, reporting
 * whether it wrote. CreateXML writes unconditionally. Both writers save to the one path fixed in
 * the constructor.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using ConfigScheduledTask;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Tvsu.Environment;
using Tvt.XmlPackageProcessor;
using Tvsu.Util.Log;

namespace GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    public class ScheduleUpdateXMLReader : IScheduleUpdateXMLReader
    {
        /// <summary>
        /// Combined with the program data folder to locate the plugin's own session copy of the
        /// schedule.
        /// </summary>
        private const string _PluginSessionRelativePath = "Evritra\\ImController\\SystemPluginData\\EvritraSystemUpdatePlugin\\session\\";

        private readonly string _AppDataFolder = null;

        private readonly ITvsuLogger _Logger;
        private readonly IFileWrapper _File;
        private readonly IEnvironmentManager _EnvironmentManager;
        private readonly string _UpdateScheduleXmlPath;

        private readonly IConfigScheduleTaskSubscription _ConfigScheduleTaskSubscription;

        public ScheduleUpdateXMLReader(IFileWrapper file, IEnvironmentManager environmentManager, IConfigScheduleTaskSubscription configScheduleTaskSubscription, ITvsuLogger logger)
        {
            _EnvironmentManager = environmentManager;
            _File = file;
            _ConfigScheduleTaskSubscription = configScheduleTaskSubscription;
            _Logger = logger;

            _AppDataFolder = _EnvironmentManager.GetAppProgramDataFolder();

            // The path is computed once, so later changes to the add-in folder are not picked up
            // by this instance.
            _UpdateScheduleXmlPath = Path.Combine(_EnvironmentManager.GetAddinAppDataFolder(), $@"session\UpdateSchedule.xml");
        }

        public string UpdateScheduleXmlPath => _UpdateScheduleXmlPath;

        /// <summary>
        /// If the plugin file exists, copies it to "UpdateSchedule-copy.xml" in the same folder,
        /// overwriting any earlier copy, and returns the copy's path. Otherwise it returns an empty
        /// string.
        /// </summary>
        public string GetUpdateScheduleXMLPluginPath()
        {
            var pluginUpdateScheduleXMLFolder = Path.Combine(_AppDataFolder, _PluginSessionRelativePath);
            var pluginUpdateScheduleXmlPath = Path.Combine(pluginUpdateScheduleXMLFolder, "UpdateSchedule.xml");
            if (_File.Exists(pluginUpdateScheduleXmlPath))
            {
                var fileExtension = Path.GetExtension(pluginUpdateScheduleXmlPath);
                var fileName = Path.GetFileName(pluginUpdateScheduleXmlPath);
                fileName = fileName.Replace(fileExtension, "");
                string destFile = Path.Combine(pluginUpdateScheduleXMLFolder, fileName + "-copy" + fileExtension);
                _File.Copy(pluginUpdateScheduleXmlPath, destFile, true);
                return destFile;
            }
            return string.Empty;
        }

        public UpdateScheduleXMLData ReadXMLOrDefault(string xmlFile)
        {
            UpdateScheduleXMLData returnSchedulerXMLData = UpdateScheduleXMLData.Default;

            // Plain concatenation, so the schema is found only if InstallDirectory ends with a
            // path separator.
            var xsdFile = EnvironmentManager.InstallDirectory + "UpdateScheduleSchema.xsd";

            // A missing file or a failed schema check returns the default without throwing. Errors
            // raised while deserializing a valid file do propagate.
            if (_File.Exists(xmlFile) && PackageProcessor.ValidateDescriptor(xmlFile, xsdFile))
            {
                using (var stream = _File.Open(xmlFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // DTDs are ignored and there is no resolver, so external references are not
                    // fetched. Character checking is off, so invalid XML characters do not stop
                    // the read.
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Ignore,
                        XmlResolver = null,
                        CheckCharacters = false,
                        IgnoreWhitespace = true
                    };
                    using (var reader = XmlReader.Create(stream, settings))
                    {
                        var contractValue = Serializer.Deserialize<SetScheduleRequest>(XDocument.Load(reader).ToString());
                        returnSchedulerXMLData = contractValue.ToUpdateScheduleXMLData();
                    }
                }
            }

            return returnSchedulerXMLData;

        }

        public bool UpdateXml(UpdateScheduleXMLData updateScheduleXMLData)
        {
            if(updateScheduleXMLData == null)
            {
                return false;
            }

            bool isValueUpdated = false;
            try
            {
                // check whether plugin file is present or not.
                string pluginscheduleXMLFile = GetUpdateScheduleXMLPluginPath();

                if (_File.Exists(_UpdateScheduleXmlPath))
                {
                    // If the current file fails validation, this yields Default, so a request
                    // equal to Default leaves that invalid file unchanged.
                    var existingUpdateScheduleXMLData = ReadXMLOrDefault(_UpdateScheduleXmlPath);

                    // Equality covers every schedule field, so any single difference, even in
                    // UTCTimeToCheck, causes a rewrite.
                    if (existingUpdateScheduleXMLData.Equals(updateScheduleXMLData))
                    {
                        _Logger.Info("Settings in UpdateSchedule.xml is same with task, not need to update");
                        return isValueUpdated;
                    }
                }
             
                // If ToScheduleItems returns null, the item array stays null rather than becoming
                // empty.
                var scheduleSetRequest = new SetScheduleRequest { ScheduleleItem = updateScheduleXMLData.ToScheduleItems()?.ToArray() };
                _Logger.Info($"ScheduleUpdateXMLReader - UpdateXml {scheduleSetRequest.ToIntentedJson()}");
                XDocument.Parse(Serializer.Serialize(scheduleSetRequest)).Save(_UpdateScheduleXmlPath);
                isValueUpdated = true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false, never rethrown.
                _Logger.Info($"Exception while handling UpdateScheduleXml exception info:{ex.Message.ToString()}");
            }

            return isValueUpdated;
        }

        public void CreateXML(UpdateScheduleXMLData xmlData)
        {
            try
            {
                var scheduleSetRequest = new SetScheduleRequest { ScheduleleItem = xmlData.ToScheduleItems()?.ToArray() };
                XDocument.Parse(Serializer.Serialize(scheduleSetRequest)).Save(_UpdateScheduleXmlPath);

            }
            catch (Exception ex)
            {
                // Errors are reported as a metric and swallowed, so callers cannot tell whether
                // the file was written.
                SystemUpdateAgent.SendScheduleSubscriptionMetric("Exception while disabling Scheduler. Message: " + ex.Message);
            }

        }

    }
}
