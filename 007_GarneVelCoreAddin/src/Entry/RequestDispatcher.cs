/*
 * Routes each Request to a handler by looking up its contract name and then its command name in
 * two static tables. Handlers in ContractHandlerMap receive only the payload string. Handlers in
 * CompleteContractHandlerMap receive the whole Request. The first table is checked first, so if a
 * pair were in both tables, only the payload handler would run. An unknown pair produces a 404
 * response, and any exception is returned as an error response instead of propagating.
 */
using System;
using System.Collections.Generic;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract;
using GarneVel.CoreAddin.ContractHandlers.BiosAssistant;
using GarneVel.CoreAddin.ContractHandlers.ConfigInfo;
using GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers;
using GarneVel.CoreAddin.ContractHandlers.OOBEContract;
using GarneVel.CoreAddin.ContractHandlers.RegContract;
using GarneVel.CoreAddin.ContractHandlers.RegEventContract;
using GarneVel.CoreAddin.ContractHandlers.SelfSelectContract;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline;
using GarneVel.CoreAddin.ContractHandlers.Vantage.Components;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.CoreAddin.ContractHandlers.CommonShell;
using GarneVel.CoreAddin.ContractHandlers.BleDeviceContract;

namespace GarneVel.CoreAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Signature for handlers that need only the raw payload string plus an optional progress
        /// callback.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

        /// <summary>
        /// Signature for handlers that need the full Request, such as its contract or command, not
        /// just the payload.
        /// </summary>
        public delegate Response CompleteCommandHandler(Request res, Action<Response> progressCallback = null);

        /// <summary>
        /// Keys are matched with the default ordinal, case-sensitive string comparison, so
        /// "Get-Config" and "get-config" are different commands. The initializer uses Add, so a
        /// duplicate key would throw while the class initializes and break every request. Example:
        /// contract "Vantage.BleDeviceMonitor" with command "Start" calls
        /// BleDeviceMonitorCommand.StartMonitorHandle(payload, progressCallback).
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    "GarneVel.RegistryEvent", new Dictionary<string, CommandHandler>
                    {
                        {"SubscribeRegChange", SubscribeCommand.Handle},
                        {"UnSubscribeRegChange", UnSubscribeCommand.Handle}
                    }
                },
                {
                    "GarneVel.AddinSetting", new Dictionary<string, CommandHandler>
                    {
                        {"DeleteSetting", DeleteSettingCommand.Handle},
                        {"ReadAllSettings", ReadAllSettingsCommand.Handle},
                        {"ReadSetting", ReadSettingCommand.Handle},
                        {"WriteSetting", WriteSettingCommand.Handle},
                        {"DeleteTable", DeleteTableCommand.Handle}
                    }
                },
                {
                    "CustomerInfo.SelfSelect", new Dictionary<string, CommandHandler>
                    {
                        {"Update-Config", UpdateSelfSelectCommand.Handle},
                        {"Get-Config", GetSelfSelectCommand.Handle}
                    }
                },
                {
                    "SystemUtilities.Registry-Get-KeyChildren", new Dictionary<string, CommandHandler>
                    {
                        {"Get-KeyChildren", RequestKeyChildrenCommand.Handle},
                        {"Set-KeyChildren", RequestSetKeyChildrenCommand.Handle}
                    }
                },
                {
                    "VantageService.DeviceInfo", new Dictionary<string, CommandHandler>
                    {
                        {"Get-DiskInfo", DiskInfoCommand.Handle},
                        {"Get-DeviceInfo", MachineInfoCommand.Handle},
                        {"Get-MemoryUsage", MemoryInfoCommand.Handle},
                        {"Monitor-SystemPerformance", SystemMonitorCommand.Handle},
                        {"Monitor-PerformanceInfo", PerformanceInfoCommand.Handle}
                    }
                },
                {
                    "VantageService.OOBE", new Dictionary<string, CommandHandler>
                    {
                        {"Calc-QuietPeriod", QuietPeriodCommand.Handle}
                    }
                },
                {
                    "GarneVel.ConfigInfo", new Dictionary<string, CommandHandler>
                    {
                        {"Get-ABParams", ABParamsCommand.Handle}
                    }
                },
                {
                    "Vantage.Components", new Dictionary<string, CommandHandler>
                    {
                        {"List-All", ListAllComponentsCommand.Handle}
                    }
                },
                {
                    "Vantage.UpdateUI", new Dictionary<string, CommandHandler>
                    {
                        {"NotifyWebAppStatus", StatusManagerCommand.NotifyWebAppStatusHandle}
                    }
                },
                {
                    "Vantage.CoreBiosAssistant", new Dictionary<string, CommandHandler>
                    {
                        {"Get-SupportFunction", BiosAssistantHandler.GetBiosCapability}
                    }
                },
                {
                    "Vantage.CommonShell", new Dictionary<string, CommandHandler>
                    {
                        {"Get-RunningShellInfo", RunningShellInfoCommand.GetRunningShellInfoHandle},
                        {"Set-RunningShellInfo", RunningShellInfoCommand.SetRunningShellInfoHandle}
                    }
                },
                {
                    "Vantage.BleDeviceMonitor", new Dictionary<string, CommandHandler>
                    {
                        {"Start", BleDeviceMonitorCommand.StartMonitorHandle},
                        {"Stop", BleDeviceMonitorCommand.StopMonitorHandle},
                        {"GetMonitorDevices", BleDeviceMonitorCommand.GetMonitorHandle}
                    }
                }
            };

        /// <summary>
        /// "Vantage.UpdateUI" also appears in the first table, where it holds only
        /// NotifyWebAppStatus. Its other commands are found here, after the first lookup misses on
        /// the command name.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CompleteCommandHandler>>
            CompleteContractHandlerMap =
                new Dictionary<string, Dictionary<string, CompleteCommandHandler>>
                {
                    {
                        "Vantage.UpdateUI", new Dictionary<string, CompleteCommandHandler>
                        {
                            {"TriggerUpdate", UpdateOfflineCommand.Handle},
                            {"NeedRefresh", StatusManagerCommand.Handle},
                            {"GetLatestFolder", GetLatestFolderCommand.Handle}
                        }
                    }
                };

        /// <summary>
        /// Lookups happen in order: first the payload table, then the complete table, then the 404
        /// fallback. The returned Response is whatever the handler produced, passed through
        /// unchanged.
        /// </summary>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // If req.Contract is null, ContainsKey throws; a null Command with a known
                // contract does the same. A null req fails on member access. Each of these is
                // caught below and returned as an error response.
                if (ContractHandlerMap.ContainsKey(req.Contract) &&
                    ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command]
                        .Invoke(req.Payload, progressCallback);
                }

                // Example: "Vantage.UpdateUI"/"TriggerUpdate" finds the contract in the first
                // table but not the command, so it falls through to here and
                // UpdateOfflineCommand.Handle gets the whole request.
                if (CompleteContractHandlerMap.ContainsKey(req.Contract) &&
                    CompleteContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return CompleteContractHandlerMap[req.Contract][req.Command]
                        .Invoke(req, progressCallback);
                }

                // Example: Contract "Foo" with Command "Bar" returns ErrorDesc "Foo-Bar is not
                // supported", ErrorCode 404 and Type Unknown.
                return new Response()
                    {ErrorDesc = $"{req.Contract}-{req.Command} is not supported", ErrorCode = 404, Type = ResponseType.Unknown};
            }
            catch (Exception e)
            {
                // Exceptions from handlers land here as well. ErrorCode takes the exception's
                // HResult instead of 404, and Type is left at its default.
                return new Response {ErrorCode = e.HResult, ErrorDesc = e.Message};
            }
        }
    }
}
