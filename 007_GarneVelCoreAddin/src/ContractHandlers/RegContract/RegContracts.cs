/*
 * Holds the registry contract's name as a single compile-time string constant.
 */
namespace GarneVel.CoreAddin.ContractHandlers.RegContract
{
    public static class RegContracts
    {
        public const string Contract = "SystemUtilities.Registry";
    }
}
