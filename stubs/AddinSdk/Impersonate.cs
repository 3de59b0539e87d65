// Stand-in for the add-in SDK's impersonation helper (Evritra.VantageService.Utilities.Impersonate):
// the service runs as SYSTEM and impersonates the signed-in user inside this scope. Here the host
// already runs as the user, so the scope keeps the current identity.
using System;

namespace Evritra.VantageService.Utilities.Impersonate
{
    public partial class ImpersonateHelper : IDisposable
    {
        public void Dispose()
        {
        }

        public bool SuccefullyImpersonated => true;
    }
}
