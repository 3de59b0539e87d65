/*
 * Holds the negative result codes and turns a raw int result back into a code and a user-facing
 * message. A caller tests the int with IsSuccess, maps a failure with ToErrorCode, and shows
 * ToMessage of the mapped code. Any int the enum does not define falls back to Failed on the way,
 * so every value ends with some message.
 */
namespace GarneVel.VirtualExpertAddin.Common
{
    using System;

    /// <summary>
    /// Error codes of the virtual expert add-in and its remote desktop. They are returned in the
    /// same int as process ids, so every error is negative; -2 stays the command line's unknown
    /// command.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        /// <summary>
        /// An alias with the same value 0 as Success, so ToErrorCode(0) and ToMessage treat both
        /// names as one member.
        /// </summary>
        Sucessful = Success,
        Failed = -1,
        /// <summary>
        /// The gap at -2 means ToErrorCode(-2) gives Failed, because -2 is not a member of this
        /// enum.
        /// </summary>
        InvalidPinCodeLength = -3,
        InvalidPinCode = -4,
        InvalidRegistry = -5,
        TimeOut = -6,
        InvalidSession = -7,
        InvalidFileType = -8,
        InvalidCert = -9,
        DownloadFileFailed = -10,
        LMIRescueFailed = -11,
        ErrorCollectDataUserSessionNotActive = -12,
        ErrorCollectableDeviceCheck = -13,
        ErrorCollectDataAccessTokenNull = -14,
        ErrorUudsTokenInvalid = -15,
        ErrorStoreUdsToken = -16,
        StoreBaseUriFailed = -17,
        InvalidBaseUri = -18,
        KeyNotFoundError = -19,
    }

    public static class ErrorUtils
    {
        /// <summary>Zero and every positive value (a process id) is a success.</summary>
        public static bool IsSuccess(int code) => code >= 0;

        /// <summary>
        /// Enum.IsDefined checks the exact int against the members, so ToErrorCode(-4) gives
        /// InvalidPinCode, while ToErrorCode(-99) gives Failed. A process id such as 1234 also
        /// gives Failed, so callers must test IsSuccess before mapping.
        /// </summary>
        public static ErrorCode ToErrorCode(int code) => Enum.IsDefined(typeof(ErrorCode), code) ? (ErrorCode)code : ErrorCode.Failed;

        public static string ToMessage(this ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.Success: return "Success";
                case ErrorCode.InvalidPinCodeLength: return "The pin code must have 6 digits";
                case ErrorCode.InvalidPinCode: return "The pin code must be digits only";
                case ErrorCode.InvalidRegistry: return "Failed to set the remote session registry value";
                case ErrorCode.TimeOut: return "The remote session did not start in time";
                case ErrorCode.InvalidSession: return "No remote session is running";
                case ErrorCode.InvalidFileType: return "The downloaded file is not an application";
                case ErrorCode.InvalidCert: return "The downloaded application's certificate is not valid";
                case ErrorCode.DownloadFileFailed: return "Failed to download the remote session application";
                case ErrorCode.LMIRescueFailed: return "Failed to start the remote session application";
                case ErrorCode.ErrorCollectDataUserSessionNotActive: return "The user session is not active";
                case ErrorCode.ErrorCollectableDeviceCheck: return "This device is not a collectable device";
                case ErrorCode.ErrorCollectDataAccessTokenNull: return "Failed to get an access token";
                case ErrorCode.ErrorUudsTokenInvalid: return "The session token is not valid";
                case ErrorCode.ErrorStoreUdsToken: return "Failed to store the session token";
                case ErrorCode.StoreBaseUriFailed: return "Failed to store the service base uri";
                case ErrorCode.InvalidBaseUri: return "The service base uri is not valid";
                case ErrorCode.KeyNotFoundError: return "The setting was not found";
                // Reached by Failed and by any value without its own case.
                default: return "Failed";
            }
        }
    }
}
