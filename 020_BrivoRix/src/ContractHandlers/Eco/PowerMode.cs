/*
 * Power modes; Other uses int.MaxValue to stay apart from the ordinal values.
 */
namespace BrivoRix.ContractHandlers.Eco
{
    public enum PowerMode
    {
        Efficiency,
        Balanced,
        Performance,
        Other=int.MaxValue
    }
}
