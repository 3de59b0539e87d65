/*
 * Declares three Dolby Vision modes, whose underlying integer values follow declaration order,
 * starting from zero.
 */
namespace DolbyAccessAddin.ContractHandlers.DolbyVision
{
    public enum DolbyVisionMode
    {
        DV_Dark,
        DV_Bright,
        DV_Vivid
    }
}
