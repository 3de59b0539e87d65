// Stand-in for the add-in SDK's JsonLogic extension points (Evritra.VantageService.Utilities.Jsonlogic):
// custom operators added to the operators every LogicProcessor uses (over JsonLogic.Net), and the
// reading of a named field of the data a rule is evaluated against (the filter data provider that
// the facts were taken from, else the data itself).
using System;
using System.Reflection;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using JsonLogic.Net;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    public interface IJsonLogicProcessor
    {
        object Apply(JToken rule, object data);
    }

    public static class LogicOperators
    {
        public static void AddOperator(string name, Func<IJsonLogicProcessor, JToken[], object, object> operation)
        {
            EvaluateOperators.Default.AddOperator(name, (processor, args, data) => operation(new Processor(processor), args, data));
        }

        private class Processor : IJsonLogicProcessor
        {
            private readonly IProcessJsonLogic _processor;

            public Processor(IProcessJsonLogic processor)
            {
                _processor = processor;
            }

            public object Apply(JToken rule, object data) => _processor.Apply(rule, data);
        }
    }

    public static class DataExtensions
    {
        public static object GetValueByName(this object data, string name)
        {
            var source = (data as JToken)?.Annotation<IEvritraFilterDataProvidor>() ?? data;
            if (source is JObject facts)
            {
                return facts[name]?.ToObject<object>();
            }
            return source?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(source);
        }
    }
}
