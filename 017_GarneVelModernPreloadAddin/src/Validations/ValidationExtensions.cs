using FluentValidation;

namespace GarneVel.ModernPreloadAddin.Validations
{
    /// <summary>
    /// Extension methods to help with common validations.
    /// </summary>
    public static class ValidationExtensions
    {
        /// <summary>
        /// Determines whether a device id string is valid.
        /// </summary>
        /// <typeparam name="T">Type of the class to be validated.</typeparam>
        /// <param name="rule">The validation rule to be applied to the device id.</param>
        /// <returns>The validation rule to be applied to the device id.</returns>
        public static IRuleBuilderOptions<T, string> IsDeviceIdValid<T>(this IRuleBuilder<T, string> rule)
        {
            // The pattern is a run of 64 characters from 0-9 and a-f, and uppercase letters do not
            // count. The message is set here, so callers add none.
            return rule.Matches("[0-9a-f]{64}").WithMessage("Invalid Device ID");
        }

        /// <summary>
        /// Determines whether a Fru Part Number string is valid.
        /// </summary>
        /// <typeparam name="T">Type of the class to be validated.</typeparam>
        /// <param name="rule">The validation rule to be applied to the Fru Part Number.</param>
        /// <returns>The validation rule to be applied to the Fru Part Number.</returns>
        public static IRuleBuilderOptions<T, string> IsFruPartNumberValid<T>(this IRuleBuilder<T, string> rule)
        {
            // The pattern is a run of 32 characters from 0-9 and a-f. No message is set here, so
            // each caller supplies its own.
            return rule.Matches("[0-9a-f]{32}");
        }
    }
}
