/*
 * Startup logic that keeps one primary process per package, user and terminal session. Each launch
 * starts an RPC server under a shared key, and the launch whose server starts becomes the primary.
 * Later launches send their activation arguments over RPC to the primary, bring its window forward
 * and return. Two ManualResetEventSlim gates coordinate threads: UiRequiredEvent is set when an
 * activation needs the window, and UiReadyEvent is set just before the WPF loop starts.
 * Activations arriving on pool threads therefore wait until the application can handle them.
 * Package uninstall or update events shut the primary down and kill the process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GarneVel.InjectionObject;
using GarneVel.Protocol.GenericTaskHandler;
using GarneVel.Resources;
using GarneVel.Utilities;
using GarneVel.Views.Dialog;
using GarneVel;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Impersonate;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;

namespace GarneVel
{
    public class VantageProgram
    {
        /// <summary>
        /// Assigned in Run and read by the activation and quit handlers on other threads.
        /// </summary>
        private static VantageApplication _app;

        /// <summary>
        /// OnActivated waits on this without a timeout, so activations delivered early are held
        /// until Run is about to enter the message loop.
        /// </summary>
        private static readonly ManualResetEventSlim UiReadyEvent = new ManualResetEventSlim(false);

        /// <summary>
        /// Set by OnActivated for any activation that needs UI. A toast-launched process waits up
        /// to ten minutes on it before starting the UI, and returns without a UI if it is never
        /// set.
        /// </summary>
        private static readonly ManualResetEventSlim UiRequiredEvent = new ManualResetEventSlim(false);

        private static VantageAppInstance _keyAppInstance;

        private static VantageActivationArgs _activationArgs;

        private static PackageCatalog _packageCatalog;

        private static bool _isToastActivated;

        protected static void Run(string[] args, VantageApplication app)
        {
            SetUiCulture();

            // An elevated process is refused unless the signed-in account itself is an
            // administrator type; the message box appears and Run returns before any instance
            // registration.
            if (ImpersonateHelper.IsAdministrator() && !AccountsHelper.IsCurrentAccountAdministratorType())
            {
                VantageMessageBox.Show(Resources.Resources.CannotRunByAdmin_Content, Resources.Resources.CannotRunByAdmin_Title);
                return; 
            }

            VantageAPI.Instance.StartUpInfo.AppStartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            _app = app;

            // Only the first argument is checked, as an exact match; a toast launch then skips the
            // normal activation parsing below.
            _isToastActivated = args.FirstOrDefault() == "-ToastActivated";

            // The key includes the user name and the terminal session id, so separate users or
            // sessions each get their own primary.
            _keyAppInstance = VantageAppInstance.FindOrRegisterInstanceForKey(Environment.UserName);

            // The using declaration unregisters the RPC server whenever Run returns, including the
            // early returns for a toast timeout and a redirected activation.
            using var _ = new DisposeAction(() => { _keyAppInstance.UnRegister(); });

            // Raises the pool minimum so the many work items queued here and during activation
            // start without waiting for the pool to grow.
            ThreadPool.SetMinThreads(10, 10);

            // Certificate checks and the update trigger run in the background on every launch,
            // whether primary or not.
            ThreadPool.QueueUserWorkItem(
                _ =>
                {
                    RootCertDetector.Instance.CheckRootCertValidTask();
                    CertValidatorHelper.Instance.ValidateCertificate(Config.ConfigAgent.RouteRoot);

                    CheckUpdate();
                });

            // Only the primary subscribes to redirected activations, toast clicks and package
            // events.
            if (_keyAppInstance.IsCurrentInstance)
            {
                SetupFirstInstanceEventHandlers();
            }

            //We do not want toasts to trigger our startup logic
            //because we already have a window opened and the logic will run twice.
            if (_isToastActivated)
            {
                // A toast launch has nothing of its own to activate. It waits for OnActivated,
                // such as a foreground toast redirected to itself, to request UI, and a
                // background-only toast leaves the event unset until the timeout.
                if (!UiRequiredEvent.Wait(TimeSpan.FromMinutes(10)))
                {
                    return;
                }
            }
            else
            {
                // Parsed as an absolute URI first; anything else becomes a plain launch.
                _activationArgs = GetActivationArgs(args);

                LogUtil.Logger.Info($"activation kind: {_activationArgs.Kind}, {string.Join(",", args)}");

                if (_keyAppInstance.IsCurrentInstance)
                {
                    // The primary handles its own activation on a pool thread through the same
                    // path as redirected ones. Calling OnActivated here directly would block
                    // forever, because it waits on UiReadyEvent, which is set further down this
                    // thread.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        OnActivated(_keyAppInstance, _activationArgs);
                    });
                }
                else
                {
                    // A secondary hands its arguments to the primary and returns without starting
                    // a UI; the using declaration then unregisters it.
                    _keyAppInstance.RedirectActivationTo(_activationArgs);
                    return;
                }
            }

            // Releases any OnActivated waiting to call _app.Activate; Run then blocks this thread
            // in the WPF message loop until shutdown.
            UiReadyEvent.Set();
            _app.Run();
        }

        private static void CheckUpdate()
        {
            // Fire-and-forget request to a separate RPC endpoint to trigger an update for the
            // current app's brand, or a null ClientId when the app is not identified. Failures are
            // only logged.
            Task.Run(() =>
            {
                var requestUpdateUI = new Request
                {
                    Contract = "Vantage.UpdateUI",
                    Command = "TriggerUpdate",
                    ClientId = AppIdentify.GetCurrentVantageApp()?.Brand
                };
                RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                try
                {
                    rpcClient.MakeRequest(requestUpdateUI.ToJson());
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error($"check update error: {e.Message}");
                }
            });
        }

        private static void SetupFirstInstanceEventHandlers()
        {
            // Redirected activations arrive on pool threads from ActivationRedirected and are
            // handled by OnActivated.
            _keyAppInstance.Activated += OnActivated;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                ToastNotificationManagerCompat.OnActivated += OnToastActivated;

                //the app will be uninstalled when this event triggered.
                //therefore, we need exit app when this event triggered.
                try
                {
                    // A failure here only skips the package event hooks; the toast handler above
                    // is already attached.
                    _packageCatalog = PackageCatalog.OpenForCurrentPackage();

                    // Uninstalling and updating both lead to the same forced quit.
                    _packageCatalog.PackageUninstalling += OnQuitRequired;
                    _packageCatalog.PackageUpdating += OnQuitRequired;
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Error($"Exception while setup Vantage installing & uninstalling event handler. ErrMsg: {exception.Message}");
                }
            });
        }

        private static void OnQuitRequired(object sender, object args)
        {
            // The orderly Shutdown runs on a pool thread, but the process is killed after one
            // second whether or not shutdown has finished.
            Task.Run(() =>
            {
                try
                {
                    _app?.Shutdown();
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            });

            //Vantage inactive to quit caused by update deploying requires Quit in 10 seconds.
            Thread.Sleep(TimeSpan.FromSeconds(1));
            Process.GetCurrentProcess().Kill();
        }

        private static void OnActivated(object sender, VantageActivationArgs args)
        {
            if (args.Kind == ActivationKind.ToastNotification)
            {
                // Toast arguments are an '&'-separated list, and the first entry starting with
                // activationType decides routing. For "a=1&activationType=background" the entry
                // splits into ["activationType", "background"], so the message goes to generic
                // messaging and no UI is shown.
                var activationTypeArg = args.Arguments.Split('&', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(it => it.StartsWith("activationType"));
                // With no activationType entry, or any other value, the toast is treated as
                // foreground and falls through to the UI path.
                if (activationTypeArg != null)
                {
                    var keyValue = activationTypeArg.Split('=', StringSplitOptions.TrimEntries);

                    // activtaionType not defined or equals to "background"
                    if (keyValue.Length <= 1 || keyValue[1].Equals("background"))
                    {
                        GenericMessageHandler.GetInstance().ForwardToGenericMessaging(args.Arguments);
                        return;
                    }
                }
            }

            try
            {
                // Order matters: setting UiRequiredEvent releases a waiting toast launch in Run,
                // which then sets UiReadyEvent. Waiting first would deadlock that case.
                UiRequiredEvent.Set();

                UiReadyEvent.Wait();

                _app.Activate(args);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }
        }

        private static void OnToastActivated(ToastNotificationActivatedEventArgsCompat toastArgs)
        {
            // Even in the primary, toast clicks go over RPC to its own key, so they pass the
            // caller check in ActivationRedirected and re-enter OnActivated on a pool thread.
            _keyAppInstance.RedirectActivationTo(new VantageActivationArgs
            {
                Kind = ActivationKind.ToastNotification,
                Arguments = toastArgs.Argument,
                UserInput = toastArgs.UserInput,
            });
        }

        /// <summary>
        /// Arguments are rejoined with spaces before parsing, so a URI split across several args is
        /// reassembled. Text that is not an absolute URI yields Launch with that text; an empty
        /// args array gives an empty string, so it also yields Launch with Arguments "".
        /// </summary>
        private static VantageActivationArgs GetActivationArgs(string[] args)
        {
            var vantageActivationArgs = new VantageActivationArgs();

            var argumentString = string.Join(" ", args);

            if (Uri.TryCreate(argumentString, UriKind.Absolute, out var experienceUri))
            {
                vantageActivationArgs.Kind = ActivationKind.Protocol;
                vantageActivationArgs.Uri = experienceUri;
            }
            else
            {
                vantageActivationArgs.Kind = ActivationKind.Launch;
                vantageActivationArgs.Arguments = argumentString;
            }

            return vantageActivationArgs;
        }

        private static void SetUiCulture()
        {
            try
            {
                // A null locale falls back to "en". An unrecognized locale name throws, which is
                // logged and leaves the default culture in place. Only the calling thread's
                // cultures change.
                var uiCulture = new CultureInfo(Device.Os.CurrentLocale ?? "en");
                Thread.CurrentThread.CurrentCulture = uiCulture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while SetUiCulture. ErrMsg: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Owns the per-key RPC server whose start result decides primary status and which receives
    /// activations redirected by later launches.
    /// </summary>
    internal class VantageAppInstance
    {
        private readonly string _key;

        private readonly RpcServer _server;

        private readonly string _thisPfn;
        public event EventHandler<VantageActivationArgs> Activated;

        public bool IsCurrentInstance { get; }

        private VantageAppInstance(string key)
        {
            _thisPfn = AppConfiguration.Instance.AppId;
            // For example, package family name P, user name U and term id 2 give the key "P.U.2";
            // the server and every client use this same string.
            _key = $"{_thisPfn}.{key}.{TermIdHelper.GetCurrentTermId()}";
            _server = new RpcServer(_key);

            // IsCurrentInstance is exactly the result of Start, and Run treats true as the
            // primary.
            IsCurrentInstance = _server.Start(ActivationRedirected);
        }

        /// <summary>
        /// Always constructs a new instance; whether this one registers or finds an existing
        /// primary is decided by the server start inside.
        /// </summary>
        public static VantageAppInstance FindOrRegisterInstanceForKey(string key)
        {
            return new VantageAppInstance(key);
        }

        public void RedirectActivationTo(VantageActivationArgs activatedEventArgs)
        {
            try
            {
                // Connects to the same key, so a secondary reaches the primary, and for toasts the
                // primary reaches itself.
                RpcClient client = new RpcClient(_key);
                client.MakeRequest(activatedEventArgs.ToJson());

                // Reached only if the request did not throw; on failure the warning is logged and
                // no window is raised.
                BringUIWindowToTop();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
        }

        public void UnRegister()
        {
            // Stop runs on a pool thread so a hanging stop can be timed out; if it does not finish
            // within one second, the process is killed.
            ManualResetEventSlim waiter = new ManualResetEventSlim(false);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                _server.Stop();
                waiter.Set();
            });
            if (!waiter.Wait(1000))
            {
                LogUtil.Logger.Fatal($"Stopping RpcServer timed out for 3 seconds, killing process now!");
                Thread.Sleep(100);
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Returns true in both branches. A request from a process whose package family name
        /// differs from this one gets an empty response and is otherwise ignored.
        /// </summary>
        private bool ActivationRedirected(string request, out string response, uint callerPid)
        {
            response = string.Empty;

            var caller = Evritra.VantageService.Utilities.WinRTHelper.WinRtUtil.GetPackageFamilyName(callerPid);

            if (_thisPfn != caller)
            {
                return true;
            }

            var args = VantageActivationArgs.FromJson(request);

            // Handlers run on a pool thread so this RPC callback returns at once instead of
            // blocking on OnActivated's wait for the UI.
            ThreadPool.QueueUserWorkItem(_ => Activated?.Invoke(this, args));

            return true;
        }

        private void BringUIWindowToTop()
        {
            var currentProcess = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(currentProcess.ProcessName);

            var currentFilePath = currentProcess.MainModule?.FileName;
            // The process list includes the current process, so the first match by executable path
            // may be this one; its main window handle, or IntPtr.Zero, goes to WindowUtil.
            var firstExisting = processes.First(it => it.MainModule?.FileName == currentFilePath)?.MainWindowHandle ?? IntPtr.Zero;
            WindowUtil.BringWindowToTop(firstExisting);
        }
    }
}
