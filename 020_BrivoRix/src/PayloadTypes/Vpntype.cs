/*
 * Three VPN kinds numbered by position: Local 0, Windows 1, PreDefined 2.
 */
namespace BrivoRix.PayloadTypes
{
    public enum Vpntype 
    {
        Local, Windows, PreDefined 
    };
}
