// Stand-in for the plug-in SDK's event and metric helpers (Evritra.Modern.ImController.EventLogging):
// EventResponseList, the list of app requests waiting for a plug-in event (the plug-in host stand-in
// registers none, so an event reaches no app), and MetricCollection, which here writes each metric
// event to the plug-in log instead of the metrics service.
using System;
using System.Collections.Generic;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.ImController.EventLogging
{
    public class EventResponseList
    {
        private readonly string name;
        private readonly string dataType;
        private readonly string version;
        private readonly List<Func<string, bool>> waiting = new List<Func<string, bool>>();

        public EventResponseList(string name, string dataType, string version)
        {
            this.name = name;
            this.dataType = dataType;
            this.version = version;
        }

        public int GetEventCount()
        {
            lock (waiting)
            {
                return waiting.Count;
            }
        }

        /// <summary>Answers every waiting request with the event and empties the list.</summary>
        public void SetEvent()
        {
            Func<string, bool>[] answers;
            lock (waiting)
            {
                answers = waiting.ToArray();
                waiting.Clear();
            }
            var response = Serializer.Serialize(new ContractResponse { ContractVersion = version, Response = new ResponseData { Data = name, DataType = dataType } });
            foreach (var answer in answers)
            {
                answer(response);
            }
        }
    }

    public class MetricCollection
    {
        private static readonly MetricCollection Instance = new MetricCollection();

        public static MetricCollection GetInstance() => Instance;

        public void DGPUDataEvent(string status)
        {
            Logger.Log(Logger.LogSeverity.Info, "Metric DGPUDataEvent status={0}", status);
        }
    }
}

namespace Evritra.Modern.Utilities.Services
{
    /// <summary>The plug-in host's folders: the gaming plug-in's own under the service data root.</summary>
    public class PathConstants
    {
        public static PathConstants Get { get; } = new PathConstants();

        public string GamingPluginFolder => System.IO.Path.Combine(Evritra.VantageService.Utilities.VantageConfigUtil.VantageRoot, "ImController", "Plugins", "GamingPlugin") + System.IO.Path.DirectorySeparatorChar;
    }
}
