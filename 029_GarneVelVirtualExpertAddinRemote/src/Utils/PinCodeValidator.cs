/*
 * Accepts a PIN only when it is exactly six digits, reporting a wrong length apart from wrong
 * characters. For example, "12345" fails on length and "12a456" fails on content.
 */
namespace GarneVel.VirtualExpertAddin.RemoteDesktop.Utils
{
    using System.Text.RegularExpressions;
    using GarneVel.VirtualExpertAddin.Common;

    internal static class PinCodeValidator
    {
        public static ErrorCode ValidatePin(string pin)
        {
            if (pin == null || pin.Length != 6)
            {
                return ErrorCode.InvalidPinCodeLength;
            }

            bool isPinValid = Regex.IsMatch(pin, @"^\d{6}$");
            return isPinValid ? ErrorCode.Sucessful : ErrorCode.InvalidPinCode;
        }
    }
}
