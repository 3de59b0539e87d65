/*
 * Power-mode read and write, with an availability check.
 */
namespace BrivoRix.ContractHandlers.Eco
{
    public interface IDispatcher
    {
        bool IsAvailable();

        PowerMode GetPowerMode();
        bool SetPowerMode(PowerMode type);
    }
}
