// Stand-in for the contracts that the service host answers itself, when no add-in serves them:
// Utilities.DeviceFilter / calc evaluates the JsonLogic filter of the payload against the device's
// facts (the SDK's DefaultFilterData) and the hypothesis groups of the cloud settings
// ("HypothesisGroups", a JSON object), and answers {"result": value}; GarneVel.EventHub / FireEvent
// fires the custom event of the payload to the add-ins (EventHelper.FireCustomEvent).
using System;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceHost
{
    public static class ServiceContracts
    {
        /// <summary>The service's answer, or null when the service has no such contract.</summary>
        public static Response Handle(Request request)
        {
            if (request.Contract == "GarneVel.EventHub" && request.Command == "FireEvent")
            {
                var code = EventHelper.FireCustomEvent(Event.FromJson(request.Payload));
                return new Response { ErrorCode = code, ErrorDesc = code == 0 ? "Succeed" : "Failed", Type = ResponseType.Result };
            }
            if (request.Contract != "Utilities.DeviceFilter" || request.Command != "calc")
            {
                return null;
            }
            try
            {
                var result = new LogicProcessor().Evaluate(JToken.Parse(request.Payload ?? "null"), new ServiceFilterData()).Value;
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = JsonConvert.SerializeObject(new { result }), Type = ResponseType.Result };
            }
            catch (Exception e)
            {
                return new Response { ErrorCode = -1, ErrorDesc = e.Message, Type = ResponseType.Result };
            }
        }

        private class ServiceFilterData : IEvritraFilterDataProvidor
        {
            public JObject GetFilterData()
            {
                var facts = new DefaultFilterData().GetFilterData();
                AddinEnvironment.CloudSettings.TryGetValue("HypothesisGroups", out var groups);
                facts["HypothesisGroups"] = string.IsNullOrEmpty(groups) ? new JObject() : JObject.Parse(groups);
                return facts;
            }
        }
    }
}
