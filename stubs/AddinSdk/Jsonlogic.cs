// Stand-in for the add-in SDK's JsonLogic filters (Evritra.VantageService.Utilities.Jsonlogic): a
// cloud filter is a JsonLogic rule evaluated (through the JsonLogic.Net package) against the
// machine's facts that a filter data provider supplies.
using System;
using System.Collections.Generic;
using System.Globalization;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using JsonLogic.Net;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>Supplies the data that a filter's "var" operations read.</summary>
    public interface IEvritraFilterDataProvidor
    {
        JObject GetFilterData();
    }

    /// <summary>The machine's facts: MTM, OS version and name, locale and country.</summary>
    public class DefaultFilterData : IEvritraFilterDataProvidor
    {
        public JObject GetFilterData()
        {
            return JObject.FromObject(new Dictionary<string, string>
            {
                ["mtm"] = Device.Smbios.Mtm,
                ["osVersion"] = Device.Os.OsFullVersion,
                ["osName"] = Device.Os.OsName,
                ["locale"] = CultureInfo.CurrentUICulture.Name.ToLowerInvariant(),
                ["country"] = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLowerInvariant()
            });
        }
    }

    public class LogicResult
    {
        private readonly object value;

        public LogicResult(object value)
        {
            this.value = value;
        }

        public object Value => value;

        /// <summary>JsonLogic truthiness: false, null, 0, "" and [] are false.</summary>
        public bool IsTruthy() => value.IsTruthy();
    }
}

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    public class LogicProcessor
    {
        private readonly JsonLogicEvaluator evaluator = new JsonLogicEvaluator(EvaluateOperators.Default);

        public LogicResult Evaluate(JToken rule, IEvritraFilterDataProvidor data)
        {
            // the facts carry their provider, whose other fields custom operators read by name
            var facts = data?.GetFilterData();
            facts?.AddAnnotation(data);
            return new LogicResult(evaluator.Apply(rule, facts));
        }
    }
}
