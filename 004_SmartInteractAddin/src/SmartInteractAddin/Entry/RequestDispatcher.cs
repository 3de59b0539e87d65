/*
 * Routes each request first by contract name, then by command name, to a handler delegate kept in
 * a two-level dictionary. Smart-gesture and precision-touchpad entries come from the field
 * initializer. The eye-care entry, whose names come from CTempContractConstants.Get, is added in
 * the static constructor, which runs after that initializer. Unknown pairs get a 404 response. Any
 * exception becomes a response carrying its HResult and message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Evritra.VantageService.Utilities.Contract;
using Utils = Evritra.VantageService.Utilities;
using ContractHandlers = SmartInteractAddin.ContractHandlers;
using ECMContractHandlers = SmartInteractAddin.ContractHandlers.EyeCareMode.ECMContractHandlers;
using PayloadTypes = SmartInteractAddin.PayloadTypes;
using SGContracts = Evritra.ImController.Contracts.SystemManagement.SmartGesture;
using PTContracts = Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad;

namespace SmartInteractAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Because progressCallback is optional, a handler can be invoked with or without it.
        /// </summary>
        public delegate Response CommandHandler(Request request, Action<Response> progressCallback = null);

        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so
        /// "systemmanagement.smartgesture" would not match. Several commands map to the same
        /// HandleCommand, which receives the whole request and so can read req.Command.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>()
        {
            [SGContracts.ContractConstants.ContractName] = new Dictionary<string, CommandHandler>()
            {
                [SGContracts.ContractConstants.GetSettings] = ContractHandlers.SmartGesture.SmartGestureResponder.HandleCommand,
                [SGContracts.ContractConstants.SetSettings] = ContractHandlers.SmartGesture.SmartGestureResponder.HandleCommand
            },
            [PTContracts.ContractConstants.ContractName] = new Dictionary<string, CommandHandler>()
            {
                [PTContracts.ContractConstants.GetSettings] = ContractHandlers.PrecisionTouchpad.PrecisionTouchpadResponder.HandleCommand,
                [PTContracts.ContractConstants.SetSettings] = ContractHandlers.PrecisionTouchpad.PrecisionTouchpadResponder.HandleCommand,
                [PTContracts.ContractConstants.GetSettingsSystemChange] = ContractHandlers.PrecisionTouchpad.PrecisionTouchpadResponder.HandleCommand
            },
        };

        /// <summary>
        /// Directory of the executing add-in assembly, set once when the type is loaded.
        /// </summary>
        private static readonly string BaseFolder;

        static RequestDispatcher() {

            // Dictionary.Add throws if the key already exists. An exception in a static
            // constructor makes the whole type unusable through TypeInitializationException.
            ContractHandlerMap.Add(PayloadTypes.EyeCareMode.CTempContractConstants.Get.ContractName, new Dictionary<string, CommandHandler>()
            {
                [PayloadTypes.EyeCareMode.CTempContractConstants.Get.CommandNameGetSettings] = ECMContractHandlers.GetAllECMSettingsHandleCommand,
                [PayloadTypes.EyeCareMode.CTempContractConstants.Get.CommandNameSetSettings] = ECMContractHandlers.SetECMSettingsCommand,
            });
            BaseFolder =Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Both the contract and the command must be present. A contract with an unknown
                // command falls through to the 404 reply.
                if (ContractHandlerMap.ContainsKey(req.Contract)
                    && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    var handler = ContractHandlerMap[req.Contract][req.Command];
                    // Without a callback, the delegate's optional parameter passes null.
                    if (progressCallback != null)
                    {
                        return handler.Invoke(req, progressCallback);
                    }
                    else
                    {
                        return handler.Invoke(req);
                    }
                }
                else
                {
                    // For example, contract "X" with command "Y" gives ErrorDesc "X-Y is not
                    // supported" and ErrorCode 404.
                    return new Response() { ErrorDesc = $"{req.Contract}-{req.Command} is not supported" ,ErrorCode= 404, Type = ResponseType.Object};
                }
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by handlers, and the ArgumentNullException
                // that ContainsKey throws for a null req.Contract. Type is left at its default
                // here.
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }
    }
}
