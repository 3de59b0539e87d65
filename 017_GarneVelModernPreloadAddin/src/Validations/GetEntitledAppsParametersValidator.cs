using FluentValidation;
using GarneVel.ModernPreloadAddin.ParametersTypes.UDC;

namespace GarneVel.ModernPreloadAddin.Validations
{
    /// <summary>
    /// Validator for GetEntitledAppsUdcParameters.
    /// </summary>
    public class GetEntitledAppsParametersValidator : AbstractValidator<GetEntitledAppsUdcParameters>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetEntitledAppsParametersValidator"/> class.
        /// </summary>
        public GetEntitledAppsParametersValidator()
        {
            // ToUdcParameter reads DeviceId from the registry, so these rules check the stored
            // value, not the caller's.
            RuleFor(parameters => parameters.DeviceId).NotEmpty().WithMessage("The deviceId parameter is empty.");
            RuleFor(parameters => parameters.DeviceId).IsDeviceIdValid();
        }
    }
}
