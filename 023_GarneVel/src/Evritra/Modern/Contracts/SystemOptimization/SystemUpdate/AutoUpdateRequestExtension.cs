using System;
using System.Linq;
using Tvt.XmlPackageProcessor;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public static class AutoUpdateRequestExtension
    {
        /// <summary>
        /// Whether an automatic update from the command line takes this package: it is in the
        /// include list (when there is one), not in the exclude list, and of a reboot type and a
        /// package type of the lists (their specification numbers; 0 is "others" for the package type).
        /// </summary>
        public static bool IsRequestedPackage(this UpdateInformation update, AutoUpdateRequest request)
        {
            if (request == null)
            {
                return true;
            }
            if (request.Include?.Length > 0 && !request.Include.Contains(update.PackageID, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            if (request.Exclude?.Contains(update.PackageID, StringComparer.OrdinalIgnoreCase) == true)
            {
                return false;
            }
            if (request.RebootType?.Length > 0 && !(Enum.TryParse(update.PackageRebootType, out RebootType reboot) && request.RebootType.Contains((int)reboot)))
            {
                return false;
            }
            var packageType = Enum.TryParse(update.PackageType, out PackageType type) ? (int)type : 0;
            return !(request.PackageType?.Length > 0) || request.PackageType.Contains(packageType);
        }
    }
}
