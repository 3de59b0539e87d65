// Stand-in for the add-in SDK's error codes (Evritra.VantageService.Utilities.ErrorCode).
namespace Evritra.VantageService.Utilities.ErrorCode
{
    public static class ErrorCodes
    {
        public const int NO_ERROR = 0;
    }
}
