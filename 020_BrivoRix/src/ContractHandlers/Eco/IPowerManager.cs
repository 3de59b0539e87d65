/*
 * Reads and sets the power mode, returning a bool from the set.
 */
namespace BrivoRix.ContractHandlers.Eco
{
    public interface IPowerManager
    {
        PowerMode GetPowerMode();

        bool SetPowerMode(PowerMode type);
    }
}
