/*
 * Composite start-up step that runs each supplied step in enumeration order, with no error
 * handling of its own; an exception from one step propagates and the later steps do not run.
 */
using System.Collections.Generic;

namespace BrivoRix.Common
{
    public class EvritraAdaptiveModesInitialization : IEvritraAdaptiveModesInitialization
    {
        private readonly IEnumerable<IEvritraAdaptiveModesInitialization> _initializations;

        public EvritraAdaptiveModesInitialization(IEnumerable<IEvritraAdaptiveModesInitialization> initializations)
        {
            _initializations = initializations;
        }

        public void Execute()
        {
            foreach (var initialization in _initializations)
            {
                initialization.Execute();
            }
        }
    }
}
