/*
 * Handles a registry write request: for each key in the JSON payload whose location lies under an
 * allowed root, every listed value is written, then the same payload is passed to
 * RequestKeyChildrenCommand so the response carries the keys' contents. Locations outside the
 * roots are skipped without an error. A write exception records error 498 and the remaining keys
 * are still processed. Matching compares upper-cased backslash segments, with the hive expanded
 * through RegMonitorManager.GetFullPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service;
using GarneVel.CoreAddin.PayloadTypes.Registry;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.RegContract
{
    public class RequestSetKeyChildrenCommand
    {
        private static readonly IRegistryQuery RegistryQuery = DeviceInformation.Device.Registry;

        /// <summary>
        /// Allowed roots; normalised the same way as requested paths, so short and full hive names
        /// both match.
        /// </summary>
        private static readonly IEnumerable<string> WhiteList = new List<string>
        {
            "HKCU\\SOFTWARE\\Evritra",
        };
        public static Response Handle(string payload, Action<Response> reportProgress = null)
        {
            var keyChildrenRequest = Evritra.VantageService.Utilities.SerializeUtil.Serialization<KeyChildrenRequest>.FromJson(payload);
            // Starts as success and is overwritten only by a failed key; with several failures the
            // last message is kept.
            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };

            foreach (var key in keyChildrenRequest.KeyList)
            {
                try
                {
                    if (IsUnderWhiteList(key.Location))
                    {
                        foreach (var keyChild in key.KeyChildren)
                        {
                            // keyChild.Type is cast to RegistryValueType by its numeric value.
                            RegistryQuery.WriteValue(key.Location, keyChild.Name, keyChild.Value, true, (RegistryValueType)keyChild.Type);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error(e.Message);
                    response.ErrorCode = 498;
                    response.ErrorDesc = "Write Regkey exception:" + e.Message;
                }
               
            }

            // Re-reads every requested key, including skipped ones, and takes only the payload;
            // the read's error code is not used.
            var respeatcall = RequestKeyChildrenCommand.Handle(payload, reportProgress);
            response.Payload = respeatcall.Payload;

            return response;
        }

        /// <summary>
        /// False for blank paths or unknown hives. HKEY_CURRENT_USER\Software\X\Y normalises to the
        /// segments HKEY_CURRENT_USER, SOFTWARE, X, Y, and a root given as HKCU\SOFTWARE\X has the
        /// first three as a prefix.
        /// </summary>
        private static bool IsUnderWhiteList(string location)
        {
            var parts = SplitKeyPath(location);
            // Compares whole segments as a prefix, case-insensitively. "HKCU\Software\Evritra\A"
            // matches, but "HKCU\SOFTWARE\EvritraX" does not.
            return parts != null && WhiteList.Select(SplitKeyPath).Any(root =>
                root != null && parts.Length >= root.Length && root.SequenceEqual(parts.Take(root.Length)));
        }

        private static string[] SplitKeyPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // Upper-casing makes the match case-insensitive, and doubled backslashes leave no
            // empty segments.
            var parts = path.ToUpperInvariant().Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return null;
            }

            try
            {
                // GetFullPath throws ArgumentOutOfRangeException, a subclass of ArgumentException,
                // for an unknown hive, so such paths count as not allowed.
                parts[0] = RegMonitorManager.GetFullPath(parts[0]);
            }
            catch (ArgumentException)
            {
                return null;
            }

            return parts;
        }
    }
}
