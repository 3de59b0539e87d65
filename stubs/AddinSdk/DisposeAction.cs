// Stand-in for the add-in SDK's DisposeAction (Evritra.VantageService.Utilities): runs an action
// when the using scope ends.
using System;

namespace Evritra.VantageService.Utilities
{
    public sealed class DisposeAction : IDisposable
    {
        private Action action;

        public DisposeAction(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            var run = action;
            action = null;
            run?.Invoke();
        }
    }
}
