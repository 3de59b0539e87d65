/*
 * GetStatesRequest names the AdaptiveMode values to ask about and whether to include the power
 * mode. ModeStates answers with one bool per mode name plus an optional PowerMode and
 * DispatcherMode. EnableModeRequest and SetPowerModeRequest carry changes. Both power members are
 * nullable in the answer and in SetPowerModeRequest, so either one may be absent.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using BrivoRix.Common;
using BrivoRix.ContractHandlers.Eco;

namespace BrivoRix.PayloadTypes
{
    /// <summary>
    /// Get-States answer and UpdateModesStateEvent arguments: mode states keyed by the lower-cased mode name.
    /// </summary>
    public class ModeStates : Serialization<ModeStates>
    {
        public Dictionary<string, bool> States { get; set; }
        public PowerMode? PowerMode { get; set; }
        public PowerMode? DispatcherMode { get; set; }
    }

    public class GetStatesRequest : Serialization<GetStatesRequest>
    {
        public IEnumerable<AdaptiveMode> Modes { get; set; }
        public bool IncludePowerMode { get; set; }
    }

    public class EnableModeRequest : Serialization<EnableModeRequest>
    {
        public bool Enable { get; set; }
    }

    public class SetPowerModeRequest : Serialization<SetPowerModeRequest>
    {
        public PowerMode? DispatcherMode { get; set; }
        public PowerMode? PowerMode { get; set; }
    }
}
