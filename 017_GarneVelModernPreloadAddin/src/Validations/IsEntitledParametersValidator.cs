using FluentValidation;
using GarneVel.ModernPreloadAddin.ParametersTypes.UDC;

namespace GarneVel.ModernPreloadAddin.Validations
{
    /// <summary>
    /// Validator for IsEntitledUdcParameters.
    /// </summary>
    internal class IsEntitledParametersValidator : AbstractValidator<IsEntitledUdcParameters>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IsEntitledParametersValidator"/> class.
        /// </summary>
        public IsEntitledParametersValidator()
        {
            // ToUdcParameter reads DeviceId from the registry, so this checks the stored value,
            // not the caller's.
            RuleFor(parameters => parameters.DeviceId).NotEmpty().WithMessage("The deviceId parameter is empty.");
            RuleFor(parameters => parameters.DeviceId).IsDeviceIdValid();
        }
    }
}
