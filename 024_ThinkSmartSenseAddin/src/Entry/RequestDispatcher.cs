/*
 * Routes each incoming Request to a CommandHandler delegate by two string lookups, contract name
 * then command name, and returns that handler's Response. Unknown pairs get a 404 reply. Any
 * exception thrown during lookup or handling becomes a Response carrying the exception's HResult
 * and message rather than propagating to the caller.
 */
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Logger;
using System;
using System.Collections.Generic;
using ThinkSmartSenseAddin.ContractHandlers;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Keys are the strings from SmartSenseContractConstants, matched with the default ordinal,
        /// case-sensitive comparer. The collection initializer calls Add, so a duplicate command
        /// string would throw during type initialization and leave the dispatcher unusable.
        /// Get-SmartSenseSetting and Get-NeverMode map to the same delegate, which receives only
        /// the payload and so cannot tell the two commands apart.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    SmartSenseContractConstants.Get.ContractName,
                    new Dictionary<string, CommandHandler>
                    {
                        {SmartSenseContractConstants.Get.CommandGetCapabilities, CommonCommand.GetCapabilityCommand },
                        {SmartSenseContractConstants.Get.CommandNameGetICSetting, IntelligentCoolingCommand.GetCommand },
                        {SmartSenseContractConstants.Get.CommandNameSetICSetting, IntelligentCoolingCommand.SetCommand },
                        {SmartSenseContractConstants.Get.CommandNameGetSmartSenseSetting, SmartSenseCommand.GetCommand },
                        {SmartSenseContractConstants.Get.CommandNameGetNeverMode, SmartSenseCommand.GetCommand },
                        {SmartSenseContractConstants.Get.CommandNameSetSmartSenseSetting, SmartSenseCommand.SetCommand },
                        {SmartSenseContractConstants.Get.CommandName_GetHPDSettings, HPDCommand.GetCommand },
                        {SmartSenseContractConstants.Get.CommandName_SetHPDSetting, HPDCommand.SetCommand },
                        {SmartSenseContractConstants.Get.CommandName_GetHPDAdvancedSettings, HPDCommand.GetAdvancedCommand },
                        {SmartSenseContractConstants.Get.CommandName_SetHPDAdvancedSetting, HPDCommand.SetAdvancedCommand },
                        {SmartSenseContractConstants.Get.CommandName_ResetHPDSettings, HPDCommand.ResetHPDCommand }
                    }
                
                }

            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (ContractHandlerMap.ContainsKey(req.Contract)
                    && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    // Both keys were just checked, so these indexers cannot throw
                    // KeyNotFoundException; the handler's own Response is returned unchanged.
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }

                // Example: contract "SystemManagement.SmartSense" with command "Get-Foo" yields
                // ErrorDesc "SystemManagement.SmartSense-Get-Foo is not supported" with code 404.
                return new Response
                {
                    ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.String
                };
            }
            catch (Exception ex)
            {
                // This also catches exceptions escaping a handler. Such a handler reports its
                // HResult, which is negative for most .NET exceptions, instead of a code it chose
                // itself.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }


        /// <summary>
        /// Signature every handler must match. progressCallback defaults to null, so a handler can
        /// be invoked with the payload alone.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
    }
}
