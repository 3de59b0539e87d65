/*
 * Reads and writes one string value, PageToLoad, under a fixed per-user registry key through the
 * registry wrapper, exposed by a lazily created singleton. GetPageToLoad falls back to "PageOne"
 * when the key, the value or the read is unavailable. SetPageToLoad reports only whether the write
 * ran. Both methods swallow every exception, so neither ever throws.
 */
using System;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;

namespace GenericMessagingPlugin.Services.SLRecs
{
    public class SLRecsRegistry
    {
        /// <summary>
        /// Lazy construction of singleton
        /// </summary>
        private static readonly Lazy<SLRecsRegistry> Instance = new Lazy<SLRecsRegistry>(() => new SLRecsRegistry());

        public static SLRecsRegistry GetInstance()
        {
            return Instance.Value;
        }

        public string GetPageToLoad()
        {
            // This default is returned whenever the key or the value is missing or any step
            // throws.
            var strPageFile = "PageOne";
            try
            {
                string strRoute = @"HKEY_CURRENT_USER\Software\Evritra\ImController\PluginData\GenericMessagingPlugin\SLRecs";
                IRegistry registry = new RegistrySystem();
                IContainer container = registry.LoadContainer(strRoute);
                if (container != null)
                {
                    IContainerValue pageToLoad = container.GetValue(@"PageToLoad");
                    if (pageToLoad != null)
                    {
                        strPageFile = pageToLoad.GetValueAsString();
                    }
                }

            }
            catch (Exception)
            {
            }

            return strPageFile;
        }

        public bool SetPageToLoad(string pageName)
        {
            bool bResult = false;
            try
            {
                string strRoute = @"HKEY_CURRENT_USER\Software\Evritra\ImController\PluginData\GenericMessagingPlugin\SLRecs";
               
                IRegistry registry = new RegistrySystem();
                IContainer container = registry.LoadContainer(strRoute);
                // A null container means the key could not be loaded, so nothing is written and
                // the method returns false.
                if (container != null)
                {
                    container.SetValue(@"PageToLoad", pageName);
                    // Set only after SetValue returns; an exception from it is swallowed and
                    // leaves the result false.
                    bResult = true;
                }
            }
            catch (Exception)
            {
            }

            return bResult;
        }
    }
}
