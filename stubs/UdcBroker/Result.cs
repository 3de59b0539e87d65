// Stand-in for the device-connector (UDC) client broker's result type
// (Evritra.Udc.ClientBroker.Dotnet.Result): the JSON answer of the host to a plug-in's command,
// whose cppCliMessage.response.data holds the command's own answer as a JSON string.
namespace Evritra.Udc.ClientBroker.Dotnet
{
    public class Result
    {
        public CppCliMessage cppCliMessage { get; set; }

        public class CppCliMessage
        {
            public CppCliResponse response { get; set; }
        }

        public class CppCliResponse
        {
            public string data { get; set; }
        }
    }
}
