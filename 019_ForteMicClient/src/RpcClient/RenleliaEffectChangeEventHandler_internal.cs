/*
 * Declares the callback signature, with a wide-string endpoint id, that FMAPOControl's handler
 * matches.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ForteMicClient.RpcClient
{
    internal delegate bool RenleliaEffectChangeEventHandler_internal(
    [MarshalAs(UnmanagedType.LPWStr)]
    StringBuilder szEndpointId,
    int nEffectType);
}
