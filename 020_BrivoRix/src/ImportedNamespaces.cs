// The namespaces BrivoRix.ContractHandlers.Base, BrivoRix.Exceptions and BrivoRix.ParamInputs are
// imported (ShieldContract, WellnessContract) with no member of them used: one empty marker class each.
namespace BrivoRix.ContractHandlers.Base { internal static class NamespaceMarker { } }
namespace BrivoRix.Exceptions { internal static class NamespaceMarker { } }
namespace BrivoRix.ParamInputs { internal static class NamespaceMarker { } }
