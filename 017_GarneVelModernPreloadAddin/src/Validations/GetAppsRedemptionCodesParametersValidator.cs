/*
 * Validates a redemption-code UDC payload: deviceId, l1FruPn and moduleFruPn must each be
 * non-empty and match a lowercase hex pattern.
 */
using FluentValidation;
using GarneVel.ModernPreloadAddin.ParametersTypes.UDC;

namespace GarneVel.ModernPreloadAddin.Validations
{
    /// <summary>
    /// Validator for GetAppsRedemptionCodesUdcParameters.
    /// </summary>
    public class GetAppsRedemptionCodesParametersValidator : AbstractValidator<GetAppsRedemptionCodesUdcParameters>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetAppsRedemptionCodesParametersValidator"/> class.
        /// </summary>
        public GetAppsRedemptionCodesParametersValidator()
        {
            RuleFor(parameters => parameters.DeviceId).NotEmpty().WithMessage("The deviceId parameter is empty.");
            // This is a separate rule, so both rules run. An empty string fails both and yields
            // two messages, while null fails only NotEmpty because the pattern check passes null.
            RuleFor(parameters => parameters.DeviceId).IsDeviceIdValid();
            RuleFor(parameters => parameters.L1FruPn).NotEmpty().WithMessage("The l1FruPn parameter is empty.");
            // Looks for 32 lowercase hex characters; the message is set per field here, whereas
            // the device id rule keeps its built-in text.
            RuleFor(parameters => parameters.L1FruPn).IsFruPartNumberValid().WithMessage("The l1FruPn parameter is invalid.");
            RuleFor(parameters => parameters.ModuleFruPn).NotEmpty().WithMessage("The moduleFruPn parameter is empty.");
            RuleFor(parameters => parameters.ModuleFruPn).IsFruPartNumberValid().WithMessage("The moduleFruPn parameter is invalid.");
        }
    }
}
