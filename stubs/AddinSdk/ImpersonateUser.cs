// Stand-in for the add-in SDK's impersonation helper, continued: the constructor that says whether
// to impersonate the signed-in user (the host already runs as the user).
namespace Evritra.VantageService.Utilities.Impersonate
{
    public partial class ImpersonateHelper
    {
        public ImpersonateHelper()
        {
        }

        public ImpersonateHelper(bool impersonate)
        {
        }
    }
}
