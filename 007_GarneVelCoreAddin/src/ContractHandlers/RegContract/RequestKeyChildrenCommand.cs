/*
 * Handles a registry read request whose JSON payload lists key locations. Each location's whole
 * subtree is walked depth-first, producing a KeyList for every key where QueryAll returns a
 * result, and the results of all requested locations are flattened into one array. The array is
 * returned as a progress-result response with error code 0, and every value is labelled
 * RegistryKind.String.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneVel.CoreAddin.PayloadTypes.Registry;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.RegContract
{
    public class RequestKeyChildrenCommand
    {
        /// <summary>
        /// Shared registry reader used for every value and subkey query.
        /// </summary>
        private static readonly IRegistryQuery RegistryQuery = DeviceInformation.Device.Registry;
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            using (new ImpersonateHelper()) // no special privilege needed. no need to impersonate. just add it in case of so special processes.
            {
                var keyChildrenRequest = Evritra.VantageService.Utilities.SerializeUtil.Serialization<KeyChildrenRequest>.FromJson(payload);
                var childrenKeys = new List<KeyList>();
                // Results for each requested location are appended in request order.
                foreach (var key in keyChildrenRequest.KeyList)
                {
                    childrenKeys.AddRange(GetChildrenKeys(key.Location));
                }

                var keyChildrenResponse = new KeyChildrenResponse
                {
                    KeyList = childrenKeys.ToArray()
                };

                return new Response
                {
                    ErrorCode = 0,
                    Type = ResponseType.ProgressResult,
                    Payload = keyChildrenResponse.ToJson()
                };
            }
        }

        /// <summary>
        /// Recursive; a key's own entry comes first, then each subkey's subtree, so A with subkeys
        /// B and C yields A, A\B and below, then A\C and below. A blank location yields an empty
        /// list.
        /// </summary>
        private static IEnumerable<KeyList> GetChildrenKeys(string location)
        {
            var childKeys = new List<KeyList>();
            if (string.IsNullOrWhiteSpace(location))
            {
                return childKeys;
            }
            

            var keyValues = RegistryQuery.QueryAll(location, true);
            // A null value result leaves this key without an entry, but its subkeys are still
            // walked.
            if (keyValues != null)
            {
                childKeys.Add(new KeyList
                {
                    Location = location,
                    KeyChildren = keyValues.Select(keyValue => new KeyChild
                    {
                        Name = keyValue.Key, Type = RegistryKind.String, Value = keyValue.Value
                    }).ToArray()
                });
            }

            var keyNames = RegistryQuery.QuerySubKeys(location, true);
            // A null subkey result ends the recursion at this key.
            if (keyNames == null)
            {
                return childKeys;
            }

            foreach (var keyName in keyNames)
            {
                // Child paths are joined with a backslash, so recursion depth follows the registry
                // depth.
                childKeys.AddRange(GetChildrenKeys(location + "\\" + keyName));
            }

            return childKeys;
        }
    }
}
