// Stand-in for the service host that loads the add-ins: it creates each
// [Export(typeof(GarneVel.Addin.IAddin))] class of the given assemblies through MEF, hands a request
// to the add-in that serves its contract (passing on progress responses and the final response), and
// raises host events and custom events on every loaded add-in.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.Addin;
using Newtonsoft.Json;

namespace ServiceHost
{
    public class AddinHost : IDisposable
    {
        private readonly List<CompositionContainer> containers = new List<CompositionContainer>();

        public AddinHost()
        {
            Current = this;
            EventHelper.CustomEventFired += OnCustomEventFired;
            AddinEnvironment.ExitRequested += Dispose;
        }

        /// <summary>The host that the in-process RpcClient stand-in hands its requests to.</summary>
        public static AddinHost Current { get; private set; }

        public List<IAddin> Addins { get; } = new List<IAddin>();

        public IList<IAddin> Load(string assemblyPath)
        {
            var container = new CompositionContainer(new AssemblyCatalog(Assembly.LoadFrom(Path.GetFullPath(assemblyPath))));
            containers.Add(container);
            var loaded = container.GetExportedValues<IAddin>().ToList();
            Addins.AddRange(loaded);
            return loaded;
        }

        /// <summary>
        /// Asks the loaded add-ins in turn; the first answer that is not "contract-command is not
        /// supported" (404) is the add-in's answer.
        /// </summary>
        public Response HandleRequest(Request request, Action<Response> progressCallback)
        {
            var answer = new Response { ErrorCode = 404, ErrorDesc = $"{request.Contract}-{request.Command} is not supported", Type = ResponseType.Result };
            foreach (var addin in Addins.ToList())
            {
                answer = addin.HandleRequest(request, progressCallback);
                if (!IsUnsupported(answer))
                {
                    break;
                }
            }
            answer = IsUnsupported(answer) ? ServiceContracts.Handle(request) ?? answer : answer;
            return answer;
        }

        public string HandleRequest(string requestJson, Action<string> progressCallback)
        {
            var response = HandleRequest(Request.FromJson(requestJson), r => progressCallback?.Invoke(r.ToJson()));
            return response?.ToJson();
        }

        /// <summary>
        /// Raises a host event by its callback name (OnSessionChange, OnSchedulerEvent, ...) on every
        /// add-in; argsJson is the JSON of the callback's event args.
        /// </summary>
        public void RaiseEvent(string callbackName, string argsJson)
        {
            var callback = typeof(IAddin).GetMethod(callbackName) ?? throw new ArgumentException("No host event " + callbackName);
            foreach (var addin in Addins.ToList())
            {
                Isolated(addin, () => callback.Invoke(addin, callback.GetParameters()
                    .Select(p => JsonConvert.DeserializeObject(string.IsNullOrEmpty(argsJson) ? "{}" : argsJson, p.ParameterType))
                    .ToArray()));
            }
        }

        /// <summary>An add-in's failure in a host event (or in reading its arguments) is logged and does not reach the other add-ins or the host.</summary>
        private static void Isolated(IAddin addin, Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                var error = (e as TargetInvocationException)?.InnerException ?? e;
                Evritra.VantageService.Utilities.LogUtil.Logger.Error($"{addin.Name}: {error}");
                Console.Error.WriteLine($"{addin.Name}: {error.GetType().Name}: {error.Message}");
            }
        }

        private static bool IsUnsupported(Response response)
        {
            return response != null && response.ErrorCode == 404 && (response.ErrorDesc ?? "").EndsWith("is not supported");
        }

        private void OnCustomEventFired(Event e)
        {
            foreach (var addin in Addins.ToList())
            {
                addin.OnCustomEvents(e);
            }
        }

        public void Dispose()
        {
            EventHelper.CustomEventFired -= OnCustomEventFired;
            AddinEnvironment.ExitRequested -= Dispose;
            foreach (var addin in Addins)
            {
                Isolated(addin, addin.OnExiting);
            }
            Addins.Clear();
            containers.ForEach(c => c.Dispose());
            containers.Clear();
            if (Current == this)
            {
                Current = null;
            }
        }
    }
}
