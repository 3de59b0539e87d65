/*
 * Assembles the set of device and user identifiers that accompany telemetry. A lazily created
 * single instance pulls system information from SystemInformationAgent and adds three IDs: a
 * machine ID read from or written to the local-machine registry, a device ID hashed from the
 * serial number, and a per-user metrics ID stored under that user's registry hive. The machine ID
 * is kept in a static field after its first lookup, and the device ID after the first non-blank
 * serial number, so later calls reuse them for the life of the process. PersistentDetails carries
 * the result and can be rendered as one text line for logging.
 */
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using Evritra.ImController.EventLogging;
using Evritra.Modern.Utilities.Services.Logging;
using GenericTelemetryPlugin.Model;
using GenericTelemetryPlugin.Utilities;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace GenericTelemetryPlugin.Services
{
    internal class PersistentDataAgent
    {
        /// <summary>
        /// Created on the first GetInstance call and then returned to every later caller.
        /// </summary>
        private static PersistentDataAgent _instance;
        private readonly SystemInformationAgent _systemInfoAgent;
        /// <summary>
        /// Set on the first GetUniqueSystemGuid call, even when that call falls back to GuidEmpty,
        /// and never cleared afterwards.
        /// </summary>
        private static string _cachedSystemId;
        /// <summary>
        /// Stays null until GetDeviceId receives a non-blank serial number; after that, the hash of
        /// that first serial is returned whatever serial is passed later.
        /// </summary>
        private static string _cachedDeviceId;


        public static PersistentDataAgent GetInstance()
        {
            return _instance ?? (_instance = new PersistentDataAgent());
        }

        private PersistentDataAgent()
        {
            _systemInfoAgent = SystemInformationAgent.GetInstance();
        }

        internal class PersistentDetails
        {
            public string TransmitterVersion { get; set; }
            public string SystemId { get; set; }
            public string DeviceId { get; set; }
            public string DeviceMtm { get; set; }
            public string DeviceBrand { get; set; }
            public string DeviceSubBrand { get; set; }
            public string DeviceFamily { get; set; }
            public string DeviceOsVersion { get; set; }
            public string Country { get; set; }
            public string Locale { get; set; }
            public string SdkVersion { get; set; }
            public Dictionary<string, string> MetricUserIdDictionary { get; set; }

            /// <summary>
            /// Writes each property except MetricUserIdDictionary as "Name: value.| " in a fixed
            /// order, with &lt;NULL&gt; for missing values; a null object yields &lt;Null&gt;
            /// instead.
            /// </summary>
            public static string AsText(PersistentDetails details)
            {
                if (details == null) return "<Null>";
                var sb = new StringBuilder();

                Action<string, string> append = (name, value) => sb.Append($"{name}: {value ?? "<NULL>"}.| ");

                append("TransmitterVersion", details.TransmitterVersion);
                append("SystemId", details.SystemId);
                append("DeviceId", details.DeviceId);
                append("Mtm", details.DeviceMtm);
                append("Brand", details.DeviceBrand);
                append("subbrand", details.DeviceSubBrand);
                append("Family", details.DeviceFamily);
                append("OSVersion", details.DeviceOsVersion);
                append("Country", details.Country);
                append("Locale", details.Locale);
                append("SdkVer", details.SdkVersion);

                return sb.ToString();
            }
        }


        /// <summary>
        /// Throws when the user or the system information is missing, because no details can be
        /// built without them. Registry errors for the metrics user ID are only logged, so the
        /// caller still gets details, with an empty MetricUserIdDictionary in that case.
        /// </summary>
        public async Task<PersistentDetails> GetPersistentDetailsAsync(User user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("PersistentDataAgent: User object provided was null");
            }
            var machineInformation = await _systemInfoAgent.GetSystemInformationAsync();
            if (machineInformation == null)
            {
                throw new InvalidOperationException("Unable to retrieve system information");
            }

            // TransmitterVersion and SdkVersion both take PublicConstants.SdkVersion, so they
            // always carry the same value.
            var details =
                    new PersistentDetails()
                    {
                        SystemId = GetUniqueSystemGuid(),
                        Country = machineInformation.CountryCode,
                        Locale = machineInformation.Locale,
                        DeviceId = GetDeviceId(machineInformation.SerialNumber),
                        DeviceOsVersion = machineInformation.OperatingSystemVerion,
                        DeviceBrand = machineInformation.Brand.ToString(),
                        DeviceFamily = machineInformation.Family,
                        DeviceMtm = machineInformation.MTM,
                        DeviceSubBrand = machineInformation.SubBrand,
                        TransmitterVersion = PublicConstants.SdkVersion,
                        SdkVersion = PublicConstants.SdkVersion,
                        MetricUserIdDictionary = new Dictionary<string, string>()
                    };
            try
            {
                RegistryKey metricsHive = SystemContextRegistryAgent.LocateKey(true, user.Sid,
                    @"HKEY_CURRENT_USER\SOFTWARE\Evritra\Customer Feedback", true);
                string metricsUserId = SystemContextRegistryAgent.GetKeyValueAsString(metricsHive, "UserID");
                // A blank or missing UserID is replaced by a new dashed GUID, which is written
                // back so the same user keeps the same ID on later calls. If the write fails, the
                // ID is recorded as null rather than as an unsaved value that would change on
                // every call.
                if (string.IsNullOrWhiteSpace(metricsUserId))
                {
                    var newUserId = Guid.NewGuid().ToString();
                    if (SystemContextRegistryAgent.TrySetKeyStringValue(metricsHive, "UserID", newUserId))
                    {
                        metricsUserId = newUserId;
                    }
                    else
                    {
                        metricsUserId = null;
                    }
                }
                // Keyed by the user's SID. The dictionary is created fresh for this call, so this
                // single Add cannot hit a duplicate key.
                details.MetricUserIdDictionary.Add(user.Sid, metricsUserId);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, $"PersistentDataAgent: Error while getting details for user {user.Sid} ");
            }

            return details;
        }

        /// <summary>
        /// Computes the machine ID on the first call only; every later call returns the cached
        /// string without touching the registry.
        /// </summary>
        private static string GetUniqueSystemGuid()
        {
            if (_cachedSystemId == null)
            {
                string uniqueId = null;
                // Reads the value from the given hive. If the read finds nothing or throws, it
                // creates the subkey and stores a new 32-hex-digit GUID with the dashes removed. A
                // null result therefore means both the read and the write failed.
                Func<RegistryKey, string, string, string> getMachineIdFromRegistry = (hive, keyName, valueName) =>
                {
                    string retVal = null;
                    try
                    {
                        if (hive != null && !string.IsNullOrWhiteSpace(keyName) && !string.IsNullOrWhiteSpace(valueName))
                        {
                            RegistryKey accessKey = hive.OpenSubKey(keyName, false);

                            if (accessKey != null)
                            {
                                object id = accessKey.GetValue(valueName);

                                if (id != null)
                                {
                                    retVal = Convert.ToString(id);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    { }

                    //We have lost our machine ID, create a new one.
                    try
                    {
                        if (retVal == null && hive != null)
                        {
                            RegistryKey writeKey = hive.CreateSubKey(keyName);

                            if (writeKey != null)
                            {
                                string newGuid = Guid.NewGuid().ToString().Replace("-", string.Empty);

                                writeKey.SetValue(valueName, newGuid);
                                retVal = newGuid;
                            }
                        }
                    }
                    catch (Exception)
                    { }

                    return retVal;
                };

                var localMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                // The 32-bit view is tried first. Because the lambda writes a new ID whenever none
                // exists, the default view is consulted only when the 32-bit view can be neither
                // read nor written.
                var id = getMachineIdFromRegistry(localMachine32, PersistentDataConstants.CustomerFeedbackKeyName, PersistentDataConstants.MachineId)
                    ?? getMachineIdFromRegistry(localMachine64, PersistentDataConstants.CustomerFeedbackKeyName, PersistentDataConstants.MachineId);
                
                if (!string.IsNullOrWhiteSpace(id))
                {
                    uniqueId = Convert.ToString(id);
                }

                // When both attempts fail, GuidEmpty is cached and returned, so callers never
                // receive null or a blank string.
                if (string.IsNullOrWhiteSpace(uniqueId))
                {
                    uniqueId = PersistentDataConstants.GuidEmpty;
                }

                _cachedSystemId = uniqueId;
            }

            return _cachedSystemId;
        }

        private static string GetDeviceId(string serialNumber)
        {
            // With a blank serial and nothing cached, nothing is computed and the method returns
            // null, leaving DeviceId null.
            if (_cachedDeviceId == null && !string.IsNullOrWhiteSpace(serialNumber))
            {
                using (var sha256 = SHA256.Create())
                {
                    // The serial is prefixed with Salt and hashed as UTF-8 bytes with SHA-256. The
                    // 32 hash bytes then become 64 lowercase hex characters, two per byte via
                    // "x2"; for example, byte 0x0A becomes "0a".
                    var saltedObfuscatedSerial = PersistentDataConstants.Salt + serialNumber;
                    var encoding = new UTF8Encoding();
                    var hashBytes = sha256.ComputeHash(encoding.GetBytes(saltedObfuscatedSerial));

                    var sb = new StringBuilder();
                    foreach (var b in hashBytes)
                    {
                        sb.Append(b.ToString("x2"));
                    }

                    _cachedDeviceId = sb.ToString();
                }
            }

            return _cachedDeviceId;
        }

        /// <summary>
        /// Key path, value name, fallback ID and hash prefix shared by GetUniqueSystemGuid and
        /// GetDeviceId.
        /// </summary>
        private static class PersistentDataConstants
        {
            public const string CustomerFeedbackKeyName = @"SOFTWARE\Evritra\Customer Feedback";
            public const string MachineId = "MachineId";
            public const string GuidEmpty = "00000000000000000000000000000000";
            public const string Salt = "<SALT_PLACEHOLDER>";
        }
    }
}
