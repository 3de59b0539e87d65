/*
 * Builds the JSON text of a command: one object keyed by the verb with the body under it, plus
 * FeatureId and SenderId when they are set, written without indentation.
 */
namespace ObmeRio.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// JSON command sent to the LVF/Aware service: { "&lt;verb&gt;": body, "FeatureId": ..., "SenderId": ... }
    /// </summary>
    public class RpcCommand
    {
        public string FeatureId { get; set; }

        public string SenderId { get; set; }

        public string GetCommand(string verb, JObject body)
        {
            JObject command = new JObject { [verb] = body };
            // A null id is left out of the object rather than written as JSON null. For example,
            // only SenderId "x" gives {"Set":{},"SenderId":"x"}.
            if (FeatureId != null)
            {
                command["FeatureId"] = FeatureId;
            }
            if (SenderId != null)
            {
                command["SenderId"] = SenderId;
            }
            return command.ToString(Formatting.None);
        }
    }
}
