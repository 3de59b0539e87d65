using System;
using System.Linq;
using System.Security.Principal;

namespace Utilities
{
    /// <summary>
    /// Checks of the current Windows logon used to decide whether the standard-user prompts apply.
    /// </summary>
    public static class IdentityCheckUtility
    {
        /// <returns>
        /// True if user is domain account, or False
        /// </returns>
        public static bool IsDomainUser()
        {
            try
            {
                string domain = Environment.UserDomainName;
                string machine = Environment.MachineName;

                if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(machine))
                {
                    return false;
                }

                // A local account reports the machine name as its domain, so any other domain name
                // counts as a domain logon.
                return !domain.Equals(machine, StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception)
            {
                // Any failure counts as not a domain user, which also keeps IsDomainStandardUser
                // false.
                return false;
            }
        }

        /// <returns>
        /// True if current user is administrator role, or False
        /// </returns>
        public static bool IsRunAsAdministrator()
        {
            try
            {
                // Reflects the current token only; a failure here reads as not elevated.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <returns>
        /// True if current user is in Administrator group, or False
        /// </returns>
        public static bool IsCurrentUserInAdministratorGroup()
        {
            try
            {
                var winIdentity = WindowsIdentity.GetCurrent();
                if (winIdentity != null)
                {
                    var securityIdentifier = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

                    // Matches any claim whose value contains the Administrators SID string,
                    // whatever the claim type.
                    return new WindowsPrincipal(winIdentity).UserClaims.Any(x => x.Value.Contains(securityIdentifier.Value));
                }

                return false;
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <returns>
        /// True if current user is domain account with standard user, or False
        /// </returns>
        public static bool IsDomainStandardUser()
        {
            // True only for a domain logon that is neither elevated nor in Administrators.
            return IsDomainUser() && !IsRunAsAdministrator() && !IsCurrentUserInAdministratorGroup();
        }
    }
}
