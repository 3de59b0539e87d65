// Stand-in for the add-in SDK's request extensions (Evritra.VantageService.Utilities.Contract):
// the id of the client app that sent a request.
namespace Evritra.VantageService.Utilities.Contract
{
    public static class RequestExtensions
    {
        public static string GetClientId(this Request request) => request?.ClientId;
    }
}
