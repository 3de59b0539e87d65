/*
 * Contract for a browser that takes automation elements to monitor asynchronously and raises
 * OnTextChanged with an element and a string.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace BrivoRix.ContractHandlers.Focus
{
    public interface IBrowser
    {
        event Action<AutomationElement, string> OnTextChanged;

        string Name { get; }
        Task AddBrowserMonitor(AutomationElement element);
    }
}
