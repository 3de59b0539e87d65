// Stand-in for the add-in SDK's request/response contract (Evritra.VantageService.Utilities.Contract):
// the JSON messages that clients send to the service and that add-ins answer with.
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Contract
{
    public enum ResponseType
    {
        Result,
        Single,
        Progress,
        Event,
        Error,
        RESULT = Result,
        String,
        Object,
        Complete,
        Pending,
        Success,
        Unknown,
        ProgressResult,
        Void,
        NOTSET,
        Sync,
        Data,
        Response,
        Notification
    }

    public class Request : Serialization<Request>
    {
        public string Contract { get; set; }
        public string Command { get; set; }
        public string Payload { get; set; }
        public string ClientId { get; set; }
        public uint CallerPid { get; set; }
    }

    public class Response : Serialization<Response>
    {
        public int ErrorCode { get; set; }
        public string ErrorDesc { get; set; }
        public string Payload { get; set; }
        public ResponseType Type { get; set; }
        public int Percentage { get; set; }
    }
}
