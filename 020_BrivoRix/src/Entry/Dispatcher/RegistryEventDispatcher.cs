/*
 * Looks up the action registered for a changed registry key path, comparing in upper invariant
 * case, and passes the change's new value to it. Paths with no registered action are ignored.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace BrivoRix.Entry.Dispatcher
{
    public class RegistryEventDispatcher
    {
        public RegistryEventDispatcher(IDictionary<string, System.Action<string>> funcs)
        {
            Funcs = funcs;
        }

        private IDictionary<string, System.Action<string>> Funcs { get; }

        public void Invoke(RegistryChangeEventArgs eventArgs)
        {
            // A path reported in mixed case matches a key stored in upper case, while a key stored
            // in lower case would never match.
            var keyPath = eventArgs.KeyPath.ToUpperInvariant();
            if (Funcs.ContainsKey(keyPath))
            {
                Funcs[keyPath](eventArgs.NewValue);
            }
        }
    }
}
