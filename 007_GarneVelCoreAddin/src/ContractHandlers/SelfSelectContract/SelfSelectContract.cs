/*
 * Declares an empty class with no members or behavior in the self-select namespace.
 */
namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract
{
    public class SelfSelectContract
    {
    }
}
