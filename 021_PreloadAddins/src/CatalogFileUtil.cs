/*
 * Registers and unregisters Windows security catalog (.cat) files through the wintrust catalog
 * administrator API, and checks whether a catalog file is present under the CatRoot folder.
 * AddCatalog and RemoveCatalog each acquire an administrator context for the DriverActionVerify
 * subsystem, do one operation, release what they acquired, log the outcome and report success as a
 * bool. The nested NativeMethods class holds the P/Invoke declarations both of them use.
 */
using System;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.LogUtil;
using IOFile = System.IO.File;

namespace PreloadAddins
{
    internal static class CatalogFileUtil
    {
        /// <summary>
        /// Subsystem GUID passed to CryptCATAdminAcquireContext; isCatInstall builds its folder
        /// path from the same GUID text.
        /// </summary>
        public static readonly Guid DriverActionVerify = new Guid("{f750e6c3-38ee-11d1-85e5-00c04fc295ee}");

        /// <summary>
        /// strFullPath is the catalog file to copy in and strFilePart is the name it is stored
        /// under. Returns false without throwing when either the context or the add fails.
        /// </summary>
        public static bool AddCatalog(string strFullPath, string strFilePart)
        {
            if(!NativeMethods.CryptCATAdminAcquireContext(out var hcatadmin, DriverActionVerify, 0))
            {
                Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
                return false;
            }

            var hCat = NativeMethods.CryptCATAdminAddCatalog(hcatadmin, strFullPath, strFilePart, 0);
            // A zero handle means the add failed, but the context was still acquired, so it is
            // released here before returning.
            if(hCat == IntPtr.Zero)
            {
                NativeMethods.CryptCATAdminReleaseContext(hcatadmin, 0);
                Logger.Trace("CAPI Error: Unable to add catalog file" + strFilePart);
                return false;
            }

            // The catalog handle belongs to the admin context, so it is released first and the
            // context last.
            NativeMethods.CryptCATAdminReleaseCatalogContext(hcatadmin, hCat, 0);

            NativeMethods.CryptCATAdminReleaseContext(hcatadmin, 0);

            Logger.Trace($"{strFilePart} added successfully");
            return true;
        }

        /// <summary>
        /// strFile is the name the catalog was stored under, the same value AddCatalog received as
        /// strFilePart.
        /// </summary>
        public static bool RemoveCatalog(string strFile)
        {
            if(!NativeMethods.CryptCATAdminAcquireContext(out var hcatadmin, DriverActionVerify, 0))
            {
                Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
                return false;
            }

            var removed = NativeMethods.CryptCATAdminRemoveCatalog(hcatadmin, strFile, 0);
            Logger.Trace(
                !removed
                    ? "CAPI Error: Unable to remove catalog"
                    : $"{strFile} removed successfully");

            // The context is released whether or not the removal succeeded, and the removal result
            // is returned afterwards.
            if(hcatadmin != IntPtr.Zero)
            {
                NativeMethods.CryptCATAdminReleaseContext(hcatadmin, 0);
                Logger.Trace($"{strFile} cleanup successfully");
            }

            return removed;
        }

        /// <summary>
        /// Only checks that the file exists at a fixed path and does not ask the catalog API, so
        /// the result is just file existence.
        /// </summary>
        public static bool isCatInstall(string strFilename)
        {
            var filename = @"C:\Windows\System32\CatRoot\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}\" + strFilename;
            return IOFile.Exists(filename);
        }

        internal class NativeMethods
        {
            private const string WintrustDll = "wintrust.dll";

            /// <summary>
            /// LPStruct passes the Guid as a pointer to the GUID, which is what the native function
            /// takes.
            /// </summary>
            [DllImport(WintrustDll, CharSet = CharSet.Unicode, EntryPoint = "CryptCATAdminAcquireContext",
                SetLastError = true)]
            public static extern bool CryptCATAdminAcquireContext(out IntPtr catAdminHandle,
                [In] [MarshalAs(UnmanagedType.LPStruct)]
                Guid subsystem, [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, EntryPoint = "CryptCATAdminReleaseContext",
                SetLastError = true)]
            public static extern bool CryptCATAdminReleaseContext([In] IntPtr catAdminHandle, [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, EntryPoint = "CryptCATAdminReleaseCatalogContext",
                SetLastError = true)]
            public static extern bool CryptCATAdminReleaseCatalogContext([In] IntPtr catAdminHandle, [In] IntPtr catInfoHandle,
                [In] int flags);

            /// <summary>
            /// Returns IntPtr.Zero on failure, which is how AddCatalog detects an error.
            /// </summary>
            [DllImport(WintrustDll, CharSet = CharSet.Unicode, EntryPoint = "CryptCATAdminAddCatalog",
                SetLastError = true)]
            public static extern IntPtr CryptCATAdminAddCatalog([In] IntPtr catAdminHandle,
                [In] [MarshalAs(UnmanagedType.LPWStr)] string strFile,
                [In] [MarshalAs(UnmanagedType.LPWStr)] string strBase, [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, EntryPoint = "CryptCATAdminRemoveCatalog",
                SetLastError = true)]
            public static extern bool CryptCATAdminRemoveCatalog([In] IntPtr catAdminHandle,
                [In] [MarshalAs(UnmanagedType.LPWStr)] string strFile, [In] int flags);
        }
    }
}
