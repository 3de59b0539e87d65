/*
 * Exposes the program's native services to script code through a single COM-visible object,
 * VantageAPI.Instance. Most members are properties that create their wrapper or client on first
 * read and return that same object afterwards. Some take a shared instance from the component's
 * own singleton, and the metrics and network wrappers are built around service singletons. A few
 * methods are called directly from the web side: ExitApp shuts the WPF application down, and
 * GetExtraPropertyAsync and BringWindowToTop report back through script callbacks. Failures reach
 * script as JSON carrying the exception's Message and HResult.
 */
using GarneVel.InjectionObject.Components;
using GarneVel.InjectionObject.Components.RpcClients;
using GarneVel.Features.Network;
using GarneVel.Features.Metrics.Services;
using Windows.Graphics.Capture;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Runtime.InteropServices;
using System;
using System.Threading;
using System.Windows;
using GarneVel.Utilities;
using GarneVel.Utilities.COM;

namespace GarneVel.InjectionObject
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VantageAPI
    {
        /// <summary>
        /// A fixed JSON object of boolean flags. It is returned as a raw string, so script code
        /// parses it itself.
        /// </summary>
        public string FeatureChanges { get; } = @"{""iframeDeleteSupport"":true,""httpTimeoutSupport"":true}";

        private LogWrapper _logger;

        private StartUpInfo _startUpInfo;

        private NetworkMonitor _networkMonitor;

        private MiscWrapper _misc;

        private LauncherWrapper _launcher;

        private GeoLocatorWrapper _geoLocator;

        private HttpClientWrapper _httpClient;

        private MetricsClient _metricsClient;

        private MSStore _msStore;

        private Shell _shell;

        private FileIO _fileIo;

        private CookieManager _cookieManager;

        private DeviceManager _deviceManager;

        private PowerManagerWrapper _powerManager;

        private AudioClient _audioClient;

        private DolbyFusionRpcClient _dolbyFusionRpcClient;

        private DolbyRpcClient _dolbyRpcClient;

        private ForteRpcClient _forteRpcClient;

        private GpuOverClockRpcClient _gpuOverClockRpcClient;

        private HumanPresenceDetectionRpcClient _humanPresenceDetectionRpcClient;

        private PowerClient _powerClient;

        private SmartMotionAlertRpcClient _smartMotionAlertRpcClient;

        private HotkeyWrapper _hotkey;

        private VantageRpcClientWrapper _vantageRpcClient;

        private AIOHumanPresenceDetectionRpcClient _aioHumanPresenceDetectionRpcClient;

        private CertPinWrapper _certPinWrapper;

        /// <summary>
        /// Get the instance, the instance is singleton.
        /// </summary>
        public static VantageAPI Instance { get; } = new VantageAPI();

        /// <summary>
        /// The constructor is private, so Instance is the only object, and every component cached
        /// below is shared by all callers.
        /// </summary>
        private VantageAPI()
        {
        }

        public LogWrapper Logger
        {
            get
            {
                // The wrapper is created on first read and kept in the field. Later reads return
                // the same object. The other lazy properties follow this pattern.
                if (_logger == null)
                {
                    _logger = new LogWrapper();
                }
                return _logger;
            }
        }

        public StartUpInfo StartUpInfo
        {
            get
            {
                if (_startUpInfo == null)
                {
                    _startUpInfo = new Components.StartUpInfo();
                }
                return _startUpInfo;
            }
        }

        public NetworkMonitor NetworkMonitor
        {
            get
            {
                if (_networkMonitor == null)
                {
                    // The monitor wraps the shared NetworkMonitorService instance rather than
                    // owning its own service.
                    _networkMonitor = new NetworkMonitor(NetworkMonitorService.Instance);
                }
                return _networkMonitor;
            }
        }

        public MiscWrapper Misc
        {
            get
            {
                if (_misc == null)
                {
                    _misc = new MiscWrapper();
                }
                return _misc;
            }
        }

        public LauncherWrapper Launcher
        {
            get
            {
                if (_launcher == null)
                {
                    _launcher = new LauncherWrapper();
                }
                return _launcher;
            }
        }

        public GeoLocatorWrapper GeoLocator
        {
            get
            {
                if (_geoLocator == null)
                {
                    _geoLocator = new GeoLocatorWrapper();
                }
                return _geoLocator;
            }
        }

        public HttpClientWrapper HttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClientWrapper();
                }
                return _httpClient;
            }
        }

        public MetricsClient MetricsClient
        {
            get
            {
                if (_metricsClient == null)
                {
                    // The client is built around the shared MetricsDeliveryService instance.
                    _metricsClient = new MetricsClient(MetricsDeliveryService.Instance);
                }
                return _metricsClient;
            }
        }

        public MSStore MSStore
        {
            get
            {
                if (_msStore == null)
                {
                    _msStore = new MSStore();
                }
                return _msStore;
            }
        }

        public Shell Shell
        {
            get
            {
                if (_shell == null)
                {
                    _shell = new Shell();
                }
                return _shell;
            }
        }

        public FileIO FileIo
        {
            get
            {
                if (_fileIo == null)
                {
                    _fileIo = new FileIO();
                }
                return _fileIo;
            }
        }

        public CookieManager CookieManager
        {
            get
            {
                if (_cookieManager == null)
                {
                    _cookieManager = new CookieManager();
                }
                return _cookieManager;
            }
        }

        /// <summary>
        /// Unlike the cached properties, this one builds a new MediaCaptureWrapper on every read,
        /// so callers do not share capture state.
        /// </summary>
        public MediaCaptureWrapper MediaCapture => new MediaCaptureWrapper();

        public DeviceManager DeviceManager
        {
            get
            {
                if (_deviceManager == null)
                {
                    _deviceManager = new DeviceManager();
                }
                return _deviceManager;
            }
        }

        public PowerManagerWrapper PowerManager
        {
            get
            {
                if (_powerManager == null)
                {
                    _powerManager = new PowerManagerWrapper();
                }
                return _powerManager;
            }
        }

        public AudioClient AudioClient
        {
            get
            {
                if (_audioClient == null)
                {
                    // These clients come from their own static accessors instead of being
                    // constructed, so this field only caches an instance that already exists
                    // elsewhere.
                    _audioClient = AudioClient.GetInstance();
                }
                return _audioClient;
            }
        }

        public DolbyFusionRpcClient DolbyFusionRpcClient
        {
            get
            {
                if (_dolbyFusionRpcClient == null)
                {
                    _dolbyFusionRpcClient = DolbyFusionRpcClient.Instance;
                }
                return _dolbyFusionRpcClient;
            }
        }

        public DolbyRpcClient DolbyRpcClient
        {
            get
            {
                if (_dolbyRpcClient == null)
                {
                    _dolbyRpcClient = DolbyRpcClient.Instance;
                }
                return _dolbyRpcClient;
            }
        }

        public ForteRpcClient ForteRpcClient
        {
            get
            {
                if (_forteRpcClient == null)
                {
                    _forteRpcClient = ForteRpcClient.GetInstance();
                }
                return _forteRpcClient;
            }
        }

        public GpuOverClockRpcClient GpuOverClockRpcClient
        {
            get
            {
                if (_gpuOverClockRpcClient == null)
                {
                    _gpuOverClockRpcClient = new GpuOverClockRpcClient();
                }
                return _gpuOverClockRpcClient;
            }
        }

        public HumanPresenceDetectionRpcClient HumanPresenceDetectionRpcClient
        {
            get
            {
                if (_humanPresenceDetectionRpcClient == null)
                {
                    _humanPresenceDetectionRpcClient = new HumanPresenceDetectionRpcClient();
                }
                return _humanPresenceDetectionRpcClient;
            }
        }

        public PowerClient PowerClient
        {
            get
            {
                if (_powerClient == null)
                {
                    _powerClient = new PowerClient();
                }
                return _powerClient;
            }
        }

        public SmartMotionAlertRpcClient SmartMotionAlertRpcClient
        {
            get
            {
                if (_smartMotionAlertRpcClient == null)
                {
                    _smartMotionAlertRpcClient = new SmartMotionAlertRpcClient();
                }
                return _smartMotionAlertRpcClient;
            }
        }

        public HotkeyWrapper Hotkey
        {
            get
            {
                if (_hotkey == null)
                {
                    _hotkey = new HotkeyWrapper();
                }
                return _hotkey;
            }
        }

        public VantageRpcClientWrapper VantageRpcClient
        {
            get
            {
                if (_vantageRpcClient == null)
                {
                    _vantageRpcClient = new VantageRpcClientWrapper();
                }
                return _vantageRpcClient;
            }
        }

        public AIOHumanPresenceDetectionRpcClient AIOHumanPresenceDetectionRpcClient
        {
            get
            {
                if (_aioHumanPresenceDetectionRpcClient == null)
                {
                    _aioHumanPresenceDetectionRpcClient = new AIOHumanPresenceDetectionRpcClient();
                }
                return _aioHumanPresenceDetectionRpcClient;
            }
        }

        public CertPinWrapper CertPin
        {
            get
            {
                if (_certPinWrapper == null)
                {
                    _certPinWrapper = new CertPinWrapper();
                }
                return _certPinWrapper;
            }
        }

        /// <summary>
        /// The setter is internal, so only code in this assembly assigns the popup. It stays null
        /// until something does.
        /// </summary>
        public WebviewPopup WebviewPopup { get; internal set; }

        #region For Angular

        /// <summary>
        /// Returns a new wrapper on every call, the same as the MediaCapture property.
        /// </summary>
        public MediaCaptureWrapper CreateCaptureWrapper()
        {
            return new MediaCaptureWrapper();
        }

        public void ExitApp()
        {
            Logger.Info("Exit App from Webapp");

            // The exit is logged first because Shutdown begins tearing the application down.
            Application.Current.Shutdown();   
        }
        #endregion

        /// <summary>
        /// Only two keys are recognised. Any other key, including null, throws.
        /// </summary>
        public object GetExtraProperty(string key)
        {
            switch (key)
            {
                case "ShellPerformanceInfo":
                    return StartUpInfo.ShellPerformanceInfo;
                case "VantageShellMemoryUsage":
                    return MemoryUsageHelper.GetVantageShellMemoryUsage();
                default:
                    // When this is reached through GetExtraPropertyAsync, the exception is caught
                    // and its message is sent to the exception callback.
                    throw new Exception("property not available");
            }
        }

        public void GetExtraPropertyAsync(string key, object resultCallback, object exceptionCallback)
        {
            // The work runs on a thread-pool thread, so this method returns at once and the result
            // arrives later only through one of the two callbacks.
            ThreadPool.QueueUserWorkItem(callBack: _ =>
            {
                try
                {
                    var returnObj = GetExtraProperty(key);

                    COMHelper.InvokeJsCallBack(resultCallback, returnObj);
                }
                catch (Exception ex)
                {
                    // The error is serialized as an object with Message and HResult properties, so
                    // script receives the failure as a JSON string.
                    COMHelper.InvokeJsCallBack(
                        exceptionCallback,
                        SerializeUtil.ToJson(new { ex.Message, ex.HResult }));
                }
            });
        }

        public void BringWindowToTop(int winHandle, object resultCallback, object exceptionCallback)
        {
            // The handle is widened from int to IntPtr. Unlike GetExtraPropertyAsync, this runs
            // synchronously on the calling thread.
            IntPtr winHwnd = new(winHandle);
            try
            {
                var result = WindowUtil.BringWindowToTop(winHwnd);
                COMHelper.InvokeJsCallBack(resultCallback, result);
            }
            catch (Exception ex)
            {
                // The failure is logged with the handle before the error JSON is passed to script.
                Logger.Warn($"Bring window to top - {winHandle}: {ex.Message}");
                COMHelper.InvokeJsCallBack(exceptionCallback,
                    SerializeUtil.ToJson(new { ex.Message, ex.HResult }));
            }
        }
    }
}
