// Stand-in for the plug-in SDK's models (Evritra.Modern.ImController.ImClient.Models): the request,
// response and event types that the plug-in host and its plug-ins exchange as XML.
namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractRequest
    {
        public string PluginName { get; set; }
        public string Name { get; set; }
        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandRequest
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
        public string RequestType { get; set; }
    }

    public class BrokerResponseTask
    {
        public bool IsComplete { get; set; }
        public int PercentageComplete { get; set; }
        public ContractResponse ContractResponse { get; set; }

        public BrokerResponseTask()
        {
        }

        /// <summary>A response carrying the data as its result.</summary>
        public BrokerResponseTask(string data, bool isComplete, int percentageComplete)
        {
            IsComplete = isComplete;
            PercentageComplete = percentageComplete;
            ContractResponse = new ContractResponse { Response = new ResponseData { Data = data, DataType = string.Empty } };
        }

        /// <summary>How long the plug-in asks the host to keep it loaded after this response.</summary>
        public int KeepAliveMinutes { get; set; }
    }

    public class ContractResponse
    {
        public string ContractVersion { get; set; }
        public ResponseData Response { get; set; }
        public FailureData Error { get; set; }
    }

    public class ResponseData
    {
        public string Data { get; set; }
        public string DataType { get; set; }
    }

    public class FailureData
    {
        public string ResultCode { get; set; }
        public string ResultDescription { get; set; }
    }

    public class EventReaction
    {
        public string Monitor { get; set; }
        public string Trigger { get; set; }
        public string DataType { get; set; }
        public string Parameter { get; set; }
    }

    public class EventResponse
    {
        public string DataType { get; set; }
        public string Parameter { get; set; }
        public int KeepAliveMinutes { get; set; }
        public FailureData Error { get; set; }
        public string Data { get; set; }
    }
}
