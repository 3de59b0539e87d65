/*
 * Holds the fixed strings and native entry points this assembly uses for branding, install names,
 * account-service requests, a native SDK bridge and metrics reporting. Every class is internal and
 * static, so its members are reachable only inside this assembly and need no instance. Each const
 * value is compiled into the code that reads it, so a changed value takes effect only once that
 * code is rebuilt. The SDK class is the one part with behavior: its imports marshal managed
 * strings to and from BSTRs and hand the native side a logging delegate.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PririZa
{
    internal static class Constants
    {
        internal const string DefaultCompany = "Evritra";
        internal const string DefaultTitle = "Pririza plug-in";
        internal const string DefaultEXEName = "Pririza plug-in dll";
        internal const string SWWORK = "SWWork";
        internal const string InstallDir = "Pririzaplugin";
        internal const string CSUPTXT = "CSUP.TXT";

        internal const string LIVE_ACCOUNT_PREFIX = "MicrosoftAccount\\";
    }

    /// <summary>
    /// Each base URL ends in a slash and each relative path begins without one, so joining a base
    /// and a path by plain concatenation yields exactly one separator between them.
    /// </summary>
    internal static class EvritraIDConstants
    {
        public const string DefaultProdUrl = "https://passport.evritra.example/";
        public const string CreateProdID = "interserver/accounts/1.2/user/new/alldevice";
        public const string LoginProdID = "interserver/authen/1.2/st/user/getustbypwd";
        public const string CreatePUKIID = "win8/proxy/lid_oobe/";

        /// <summary>
        /// This base URL and the path below form a pair, apart from the first-version base and
        /// paths above.
        /// </summary>
        public const string DefaultPUKIUrl_v2 = "https://puki-app.example/";
        public const string CreatePUKIID_v2 = "lps/win8/oobe/1.0/";

        public const string Win10_OOBE_Url = "https://www.lenovoid.example/lps/win10/oobe/2.0/";

        public const string DeviceIDType_UUID = "uuid";
        public const string DeviceIDType_MTM = "imei";

        public const string DefaultLang = "en_US";
        public const string DefaultSource = "windows:evritra_ecs:OobeAuthPlugIn:";
        public const string DefaultDeviceIDType = "evritra";
        public const string DefaultAutoLogin = "n";
        public const string DefaultRealm = "win8.oobe.proxy.com.cn";
    }

    /// <summary>
    /// With PreserveSig set to false, the marshaler treats the native result as an HRESULT and
    /// turns a failing one into an exception, so callers see errors as thrown exceptions rather
    /// than as return codes.
    /// </summary>
    internal static class McAfeeSDK
    {
        #region Public Functions and Methods

        /// <summary>
        /// The result comes back as a BSTR, which the marshaler converts to a managed string and
        /// then frees.
        /// </summary>
        [DllImport("McAfeeOemSDK.DLL", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern long IsAtlasPreinstalled([MarshalAs(UnmanagedType.BStr)] out string result);

        /// <summary>
        /// Each input string is marshaled as a BSTR that lives only for the duration of the call,
        /// so the native side must not keep those pointers after it returns.
        /// </summary>
        [DllImport("McAfeeOemSDK.DLL", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern long SendData(
            [In, MarshalAs(UnmanagedType.BStr)]
            string requestBody,
            [In, MarshalAs(UnmanagedType.BStr)]
            string appKey,
            [In, MarshalAs(UnmanagedType.BStr)]
            string sharedKey,
            [MarshalAs(UnmanagedType.BStr)]
            out string result);

        /// <summary>
        /// Winapi selects the platform default calling convention, stdcall on 32-bit Windows, which
        /// has to match what the native library uses when it invokes the callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void LoggingCallback([MarshalAs(UnmanagedType.BStr)] string loggingMessage);

        /// <summary>
        /// The native side receives only a function pointer, so the delegate passed here has to
        /// stay referenced from managed code for as long as logging may happen, or the garbage
        /// collector can reclaim it.
        /// </summary>
        [DllImport("McAfeeOemSDK.DLL", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern long SetLoggingCallback(LoggingCallback loggingCallback);

        #endregion

    }

    internal static class MetricsConstants
    {
        public const string DefaultPostDataUrl = "https://s.evritra.example/b/ss/lenovoinnovappsprod/6";
        public const string DefaultPostDataUrlDEV = "https://s.evritra.example/b/ss/lenovoinnovappsprod/6";
        public const string EvritraReportSuite = "lenovoinnovappsprod";
        public const string EvritraReportSuiteDEV = "lenovoinnovappsdev";

        /// <summary>
        /// The segment before the final path part of each URL here repeats the report-suite
        /// constant beside it, so changing one of the pair calls for the matching change to the
        /// other.
        /// </summary>
        public const string DefaultPostDataUrl_2 = "https://s.evritra.example/b/ss/lenovoappsdppluginsprod/6";
        public const string EvritraReportSuite_2 = "lenovoappsdppluginsprod";
        public const string DefaultPostPreloadUrl_2 = "https://s.evritra.example/b/ss/lenovoappspreloadtrackingprod/6";
        public const string EvritraReportPreload = "lenovoappspreloadtrackingprod";

        public const string PageName = "AdvMetrics";
        public const string PageName_2 = "OOBE";

        // App Action
        public const string APPACTION_COMPLETE = "MetricsComplete";
        public const string APPACTION_UNINSTALL = "Uninstalled";
        public const string APPACTION_ERROR = "Uninstalled - Error";

        // Cta result
        public const string SELFUPDATE_SUCCESS = "Success";
        /// <summary>
        /// Every failure result shares the "Failed-" prefix while success is a bare word, so the
        /// prefix alone separates the two outcomes.
        /// </summary>
        public const string SELFUPDATE_BAD_CHECKSUM = "Failed-Bad checksum";
        public const string SELFUPDATE_BAD_SIGNATURE = "Failed-Bad signature";
        public const string SELFUPDATE_BAD_COPY = "Failed-Copy upgrade";
        public const string SELFUPDATE_BAD_REG_UPGRADE = "Failed-Registry Key Upgrade";
        public const string SELFUPDATE_BAD_TASK_DELETE = "Failed-Task Delete";
        public const string SELFUPDATE_BAD_TASK_CREATE = "Failed-Task Create";

        public const string OOBECOMPLETE_LOGIN_LOCAL = "local"; 			// Description - Login in method is default account
        public const string OOBECOMPLETE_LOGIN_LIVE = "liveid";         // Description - Login in method is Microsoft Account


        public const string OOBECOMPLETE_CHECKBOX_ENABLE = "enabled";              // subscribecheckbox Enabled 
        public const string OOBECOMPLETE_CHECKBOX_AUTOENABLE = "auto-enabled";        // subscribecheckbox AutoEnabled
        public const string OOBECOMPLETE_CHECKBOX_DISABLE = "disabled";             // subscribecheckbox disabled
        public const string OOBECOMPLETE_CHECKBOX_NOTFOUND = "not offered";         // subscribecheckbox page not offered  
        public const string OOBECOMPLETE_CHECKBOX_UNKNOWN = "unknown";            // subscribecheckbox status unknown

        public const string OOBECOMPLETE_SUCCESS = "success";

        public const string OOBECOMPLETE_STARTER = "starter";            // Login or Launch state is from startup
        public const string OOBECOMPLETE_FAIL = "failure";			// Failure returned
        public const string OOBECOMPLETE_FAIL_TIMEOUT = "timeout";			// timeout happened
        public const string OOBECOMPLETE_FAIL_EXISTS = "already exists";	// email is exists
        public const string OOBECOMPLETE_FAIL_USS_ER = "USS Error";
        public const string OOBECOMPLETE_FAIL_NOTFOUND = "server not found";   // server is not found, internet is not connect
        public const string OOBECOMPLETE_FAIL_GOVERNMENT = "gov";		// not support for some countries

        /// <summary>
        /// NONE and UNKNOWN hold identical text, so a string comparison cannot tell which of the
        /// two was set; the other NA- values reuse the wording of the matching checkbox states.
        /// </summary>
        public const string OOBECOMPLETE_NONE = "NA-unknown";		// no status can be reported
        public const string OOBECOMPLETE_NONE_DISABLED = "NA-disabled";
        public const string OOBECOMPLETE_NONE_NOTFOUND = "NA-not offered";
        public const string OOBECOMPLETE_UNKNOWN = "NA-unknown";
        public const string OOBECOMPLETE_EMPTY = "empty";			// There are emails are not available (user clicked on 'Don't have an ID')

        public const string OOBECOMPLETE_FORMAT_VALID = "valid";			// The email is valid
        public const string OOBECOMPLETE_FORMAT_INVALID = "invalid";			// The email is not valid
        public const string OOBECOMPLETE_FORMAT_INVALIDEMAIL = "invalidemail";

        /// <summary>
        /// These are strings rather than booleans, which lets the third value, queue, sit beside
        /// true and false.
        /// </summary>
        public const string OOBECOMPLETE_RESULT_TRUE = "true";        // The account is created
        public const string OOBECOMPLETE_RESULT_FALSE = "false";       // The account is not created
        public const string OOBECOMPLETE_RESULT_QUEUE = "queue";

        public const string OOBE_VERSION_DOWNLOADLEVEL = "downlevel";
        public const string OOBE_VERSION_NEVERSIONINSTALLED = "neverinstalled";    // no app version is installed
        public const string OOBE_ISFIRSTINSTALL = "firstinstall";        //  no app version is installed before
        /// <summary>
        /// Holds the same text as OOBE_PRELOADTYPE_UPGRADE, just as OOBECOMPLETE_STARTER matches
        /// OOBE_LIDSEND_STARTER, so a raw value alone cannot show which constant of such a pair
        /// produced it.
        /// </summary>
        public const string OOBE_ISUPDRAGE = "upgrade";    // app is upgrade

        public const string OOBE_PRELOADTYPE_SHRINKWRAP = "shrinkwrap";
        public const string OOBE_PRELOADTYPE_UPGRADE = "upgrade";
        public const string OOBE_PRELOADTYPE_PRELOAD = "preload";

        public const string OOBE_LIDSEND_YES = "yes";
        public const string OOBE_LIDSEND_NO = "no";
        public const string OOBE_LIDSEND_RESEND = "resend";			// app is selected resend
        public const string OOBE_LIDSEND_STARTER = "starter";
    }
}
