// Stand-in for the plug-in SDK's entry plumbing (Evritra.Modern.ImController.ImClient.Plugin): the
// IPlugin contract the plug-in host calls, the CommandMapper a plug-in registers its handlers on, and
// the PluginEntryWrapper that parses the request or event XML, runs the registered handler (passing
// its intermediate answers on and honouring the host's cancel handle) and returns the final answer
// as XML. A request or event no handler is registered for gets a failure result.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;

namespace Evritra.Modern.ImController.ImClient.Plugin
{
    public interface IPlugin
    {
        string HandleEvent(string eventReaction);

        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);
    }

    public class CommandMapper
    {
        private readonly Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>> requestHandlers =
            new Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Func<EventReaction, Task<EventResponse>>> eventHandlers =
            new Dictionary<string, Func<EventReaction, Task<EventResponse>>>(StringComparer.Ordinal);

        public void RegisterRequestCommandHandler(string contract, string command, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> handler)
        {
            requestHandlers[contract + "/" + command] = handler;
        }

        public void RegisterEventHandler(string monitor, string trigger, Func<EventReaction, Task<EventResponse>> handler)
        {
            eventHandlers[monitor + "/" + trigger] = handler;
        }

        internal Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> FindRequestHandler(string contract, string command)
        {
            requestHandlers.TryGetValue(contract + "/" + command, out var handler);
            return handler;
        }

        internal Func<EventReaction, Task<EventResponse>> FindEventHandler(string monitor, string trigger)
        {
            eventHandlers.TryGetValue(monitor + "/" + trigger, out var handler);
            return handler;
        }
    }

    public class PluginEntryWrapper
    {
        public const string NotHandled = "NotHandled";
        public const string Cancelled = "Cancelled";
        public const string Failed = "Failed";

        private readonly CommandMapper commandMapper;

        public PluginEntryWrapper(CommandMapper commandMapper)
        {
            this.commandMapper = commandMapper;
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            ContractRequest request;
            try
            {
                request = Serializer.Deserialize<ContractRequest>(contractRequestXml);
            }
            catch (Exception ex)
            {
                return Serializer.Serialize(RequestFailure(Failed, "The contract request could not be read: " + ex.Message));
            }

            var handler = commandMapper.FindRequestHandler(request?.Name, request?.Command?.Name);
            if (handler == null)
            {
                return Serializer.Serialize(RequestFailure(NotHandled, $"Contract {request?.Name} command {request?.Command?.Name} is not handled by this plug-in"));
            }

            using (var cancellation = new CancellationTokenSource())
            {
                var registration = cancelEvent == null ? null
                    : ThreadPool.RegisterWaitForSingleObject(cancelEvent, (state, timedOut) =>
                    {
                        try
                        {
                            cancellation.Cancel();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }, null, Timeout.Infinite, true);
                try
                {
                    Func<string, bool> intermediate = answer => !cancellation.IsCancellationRequested && (responseFunction?.Invoke(answer) ?? true);
                    var task = handler(request, intermediate, cancellation.Token);
                    var cancelled = Task.Delay(Timeout.Infinite, cancellation.Token);
                    if (Task.WhenAny(task, cancelled).GetAwaiter().GetResult() != task)
                    {
                        return Serializer.Serialize(RequestFailure(Cancelled, $"Contract {request.Name} command {request.Command.Name} was cancelled"));
                    }
                    return Serializer.Serialize(task.GetAwaiter().GetResult());
                }
                catch (Exception ex)
                {
                    return Serializer.Serialize(RequestFailure(Failed, ex.ToString()));
                }
                finally
                {
                    registration?.Unregister(null);
                }
            }
        }

        public string HandleEvent(string eventReactionXml)
        {
            EventReaction reaction;
            try
            {
                reaction = Serializer.Deserialize<EventReaction>(eventReactionXml);
            }
            catch (Exception ex)
            {
                return Serializer.Serialize(EventFailure(Failed, "The event could not be read: " + ex.Message));
            }

            var handler = commandMapper.FindEventHandler(reaction?.Monitor, reaction?.Trigger);
            if (handler == null)
            {
                return Serializer.Serialize(EventFailure(NotHandled, $"Event {reaction?.Monitor} trigger {reaction?.Trigger} is not handled by this plug-in"));
            }
            try
            {
                return Serializer.Serialize(handler(reaction).GetAwaiter().GetResult());
            }
            catch (Exception ex)
            {
                return Serializer.Serialize(EventFailure(Failed, ex.ToString()));
            }
        }

        private static BrokerResponseTask RequestFailure(string code, string description)
        {
            return new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse { Error = new FailureData { ResultCode = code, ResultDescription = description } }
            };
        }

        private static EventResponse EventFailure(string code, string description)
        {
            return new EventResponse { Error = new FailureData { ResultCode = code, ResultDescription = description } };
        }
    }
}
