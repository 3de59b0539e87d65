/*
 * Start and stop contract for a monitor that takes a domain list, which ResetBlackDomains can
 * replace.
 */
using System.Collections.Generic;

namespace BrivoRix.ContractHandlers.Focus
{
    public interface IBrowserMonitor
    {
        void Start(IEnumerable<string> blackDomains);
        void Stop();
        void ResetBlackDomains(IEnumerable<string> blackDomains);
    }
}
