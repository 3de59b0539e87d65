/*
 * Entry point the host loads through its MEF export. It forwards every request to
 * RequestDispatcher and reacts to package and session events. Installing the gesture UI package
 * runs smart-gesture setup again. Removing it, or the enterprise settings package, resets gestures
 * or night light depending on which related packages remain. On exit the agent releases Tof
 * fusion.
 */
using System;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using ContractHandlers = SmartInteractAddin.ContractHandlers;
using Utils = Evritra.VantageService.Utilities;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartInteractAddin.Entry
{
    /// <summary>
    /// The host finds the add-in through this MEF export under its IAddin interface.
    /// </summary>
    [Export(typeof(GarneVel.Addin.IAddin))]
    public class AddinEntry : AddinBase
    {
        public AddinEntry()
        {
        }
        public override string Name { get { return "SmartInteractAddin"; } }

        /// <summary>
        /// All routing lives in the static dispatcher, so this class keeps no per-request state.
        /// </summary>
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            // Null event args are ignored.
            if (eventArgs == null) return;
            switch (eventArgs.Trigger)
            {
                case AppxDeploymentTrigger.Install:
                    {
                        LogUtil.Logger.Info("OnAppxDeploymentEvent: install");
                        // Only the install of the package named by
                        // SmartGestureHelper.VantageFamilyName triggers Recover. Other installs
                        // are only logged.
                        if (eventArgs.AppxPfn == ContractHandlers.SmartGesture.SmartGestureHelper.VantageFamilyName)
                        {
                            ContractHandlers.SmartGesture.SmartGestureAgent.GetInstance().Recover();
                        }
                        break;
                    }
                case AppxDeploymentTrigger.Uninstall:
                    {
                        LogUtil.Logger.Info("OnAppxDeploymentEvent: uninstall");
                        // The night-light singleton is fetched once and shared by both uninstall
                        // branches.
                        var nightLight = ContractHandlers.EyeCareMode.Utils.NightLight.Instance;

                        if (eventArgs.AppxPfn == ContractHandlers.SmartGesture.SmartGestureHelper.VantageFamilyName)
                        {
                            ContractHandlers.SmartGesture.SmartGestureAgent.GetInstance().Reset();
                            ContractHandlers.EyeCareMode.Utils.InstallationChecker.IsPackageInstalled(ContractHandlers.EyeCareMode.Utils.InstallationChecker.VantageBetaFamilyName);
                            // When the gesture UI package is removed, gestures are always reset.
                            // The night-light session event is unregistered and night light reset
                            // only when IsPackageInstalled reports the enterprise settings package
                            // as absent.
                            if (ContractHandlers.EyeCareMode.Utils.InstallationChecker.IsPackageInstalled(ContractHandlers.EyeCareMode.Utils.InstallationChecker.SettingsForEnterpriseFamiliyName)== false )
                            {
                                nightLight.RegisterUndelayedSessionChangeEvent(false);
                                nightLight.Reset(true);
                            }
                        }
                        else if (eventArgs.AppxPfn == ContractHandlers.EyeCareMode.Utils.InstallationChecker.SettingsForEnterpriseFamiliyName)
                        {
                            // This branch mirrors the one above. Removing the enterprise settings
                            // package resets night light only when the package named by
                            // InstallationChecker.VantageFamilyName is reported absent.
                            var vt = ContractHandlers.EyeCareMode.Utils.InstallationChecker.IsPackageInstalled(ContractHandlers.EyeCareMode.Utils.InstallationChecker.VantageFamilyName);
                            ContractHandlers.EyeCareMode.Utils.InstallationChecker.IsPackageInstalled(ContractHandlers.EyeCareMode.Utils.InstallationChecker.VantageBetaFamilyName);
                            if (vt == false)
                            {
                                nightLight.RegisterUndelayedSessionChangeEvent(false);
                                nightLight.Reset(true);
                            }
                         
                        }
                     
                        break;
                    }
                default:
                    break;
            }
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            if (eventArgs == null) return;

            switch (eventArgs.Trigger)
            {
                // Unlock affects night light only, and gesture state is left as it is.
                case Evritra.VantageService.Utilities.EventHub.EventArgs.SessionChangeTrigger.SessionUnlock:
                    {
                        LogUtil.Logger.Info("sessionUnlock trigger: " + eventArgs.ToIntentedJson());
                        var nightLight = ContractHandlers.EyeCareMode.Utils.NightLight.Instance;
                        nightLight.UpdateSunsetSunRise();  //更新日出日落时间
                        break;
                    }
                    case Evritra.VantageService.Utilities.EventHub.EventArgs.SessionChangeTrigger.SessionLogon:
                    {
                        LogUtil.Logger.Info("sessionChange trigger: " + eventArgs.ToIntentedJson());
                        // GetInstance builds the agent if no earlier call has done so. Its
                        // constructor then runs the device check and setup by the time of logon at
                        // the latest.
                        ContractHandlers.SmartGesture.SmartGestureAgent agent = ContractHandlers.SmartGesture.SmartGestureAgent.GetInstance();
                        var nightLight = ContractHandlers.EyeCareMode.Utils.NightLight.Instance;
                        break;
                    }
                default:
                    break;
            }
        }

        public override void OnUnDelayedSessionChangeEvent(SessionChangeEventArgs eventArgs)
        {
            if (eventArgs == null) return;

            switch (eventArgs.Trigger)
            {
                case Evritra.VantageService.Utilities.EventHub.EventArgs.SessionChangeTrigger.SessionLogon:
                    {
                        LogUtil.Logger.Info("UnDelayedSessionChangeEvent trigger: " + eventArgs.ToIntentedJson());
                        var nightLight = ContractHandlers.EyeCareMode.Utils.NightLight.Instance;
                        break;
                    }
                default:
                    break;
            }
        }
        public override void OnExiting()
        {
            // If no earlier call has built the agent, GetInstance builds it here, and its full
            // setup runs just before Uninit.
            ContractHandlers.SmartGesture.SmartGestureAgent.GetInstance().Uninit();
            LogUtil.Logger.Info("OnExiting");
        }
    }
}
