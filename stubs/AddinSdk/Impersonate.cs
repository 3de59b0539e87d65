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

        /// <summary>Whether this process runs elevated (its token holds the Administrators group).</summary>
        public static bool IsAdministrator() =>
            new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
}
