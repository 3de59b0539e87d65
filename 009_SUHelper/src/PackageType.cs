/*
 * Names for the package type numbers 1 to 4 accepted by -packagetype.
 */
using System;

namespace SUHelper
{
    [Flags]
    internal enum PackageType 
    {
        Application = 1,
        Driver = 2,
        Bios = 3,
        Firmware = 4
    }
}
