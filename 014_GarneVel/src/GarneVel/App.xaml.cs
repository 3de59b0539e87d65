/*
 * Sets up application startup by subscribing two asynchronous handlers to the dependency agent's
 * install events, creating the main window, and creating the home page only when the WebView2
 * runtime check passes. Both handlers act only for a ManualInstall deployment run by a domain user
 * who is neither elevated nor in the Administrators group; otherwise they fall through to a
 * default result. The first handler shows a consent dialog and, on the primary choice, navigates
 * to the home page on the UI thread. The second asks for admin permission when WebView2 is missing
 * and shuts the application down if the user declines.
 */
using GarneVel.Config;
using GarneVel.Dependency;
using GarneVel.Utilities;
using GarneVel.Views;
using Evritra.VantageService.Utilities;
using System;
using System.Threading.Tasks;
using System.Windows;
using GarneVel.Helper;

namespace GarneVel
{
    /// <summary>
    /// App is the implement of Application on application level
    /// </summary>
    public class App : VantageApplication
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Both handlers are attached before base.OnStartup is called at the end of this
            // method.
            DependencyAgent.BeforeAllowInstallingDependency += DependencyAgent_BeforeAllowInstallingDependency;
            DependencyAgent.AfterAllowInstallingDependency += DependencyAgent_AfterAllowInstallingDependency;

            AppConfiguration.Instance.MainWindow = new MainWindow();
            // When the runtime check fails, AppConfiguration.Instance.HomePage is left as it was.
            if (WebView2RuntimeDetector.CheckWebView2Runtime())
            {
                AppConfiguration.Instance.HomePage = new HomePage();
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// Returns Block after the user accepts the dialog and navigation has run, Continue when
        /// the dialog is declined or WebView2 is not ready, and None when the conditions fail or
        /// anything throws.
        /// </summary>
        private async Task<BeforeAllowInstallingResult> DependencyAgent_BeforeAllowInstallingDependency(InstallDependencyEventArgs arg)
        {
            try
            {
                if (arg.InstalledServiceVersion != null &&
                                arg.InstalledServiceVersion > new Version("0.0.0.0") &&
                                arg.InstalledServiceVersion <= new Version("3.13.43.0") &&
                                arg.DeploymentType.Equals("ManualInstall", StringComparison.InvariantCultureIgnoreCase) &&
                                global::Utilities.IdentityCheckUtility.IsDomainUser() &&
                                !global::Utilities.IdentityCheckUtility.IsRunAsAdministrator() &&
                                !global::Utilities.IdentityCheckUtility.IsCurrentUserInAdministratorGroup())
                {
                    try
                    {
                        if (arg.DependencyStatus.IsWebView2RuntimeReady)
                        {
                            // An exception set on the helper's task is rethrown by this await,
                            // logged by the inner catch, and the method then falls through to
                            // None.
                            if (await ConsentDialogHelperLE.ClickContinues())
                            {
                                // Navigation runs synchronously on the UI dispatcher, using the
                                // agent's cached URL when it is non-null and the configured route
                                // root otherwise.
                                Dispatcher.Invoke(() =>
                                {
                                    StartupHelper.NavigateToHomePage(DependencyAgent.CacheUrl ?? ConfigAgent.RouteRoot);
                                });
                                return BeforeAllowInstallingResult.Block;
                            }
                            else
                            {
                                return BeforeAllowInstallingResult.Continue;
                            }
                        }
                        else
                        {
                            return BeforeAllowInstallingResult.Continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Info("Failed when " + ex.Message);
                    }
                }
            }
            catch
            {
                LogUtil.Logger.Error("Failed when DependencyAgent_BeforeAllowInstallingDependency");
            }

            // Reached when the conditions fail or when either catch block has logged.
            return BeforeAllowInstallingResult.None;
        }

        /// <summary>
        /// Returns true only after the user declines the admin permission dialog and shutdown has
        /// been dispatched; every other path, including errors, returns false.
        /// </summary>
        private async Task<bool> DependencyAgent_AfterAllowInstallingDependency(InstallDependencyEventArgs arg)
        {
            try
            {
                // Unlike the first handler there is no version check, and this path applies only
                // when WebView2 is not ready.
                if (!arg.DependencyStatus.IsWebView2RuntimeReady && arg.DeploymentType.Equals("ManualInstall", StringComparison.InvariantCultureIgnoreCase) &&
                    global::Utilities.IdentityCheckUtility.IsDomainUser() &&
                    !global::Utilities.IdentityCheckUtility.IsRunAsAdministrator() &&
                    !global::Utilities.IdentityCheckUtility.IsCurrentUserInAdministratorGroup())
                {
                    try
                    {
                        if (await ConsentDialogHelperLE.AllowAdminPermission())
                        {
                            return false;
                        }
                        else
                        {
                            // force exit
                            LogUtil.Logger.Info("Exit App from user click exit on PrivilegesInsufficient Dialog");
                            // Shutdown is awaited on the UI dispatcher before true is returned.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                Current.Shutdown();
                            });
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Info("Failed when " + ex.Message);
                    }
                }
            }
            catch
            {
                LogUtil.Logger.Error("Failed when DependencyAgent_AfterAllowInstallingDependency");
            }

            return false;
        }
    }
}
