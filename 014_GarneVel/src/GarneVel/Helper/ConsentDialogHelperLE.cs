/*
 * Shows two consent dialogs from any calling thread and reports whether the user chose the primary
 * button. Each public method creates a TaskCompletionSource, runs the dialog through the
 * application dispatcher, and completes the task either with the comparison to
 * ContentDialogResult.Primary or with the thrown exception. The private helpers first close any
 * open consent dialog when forceDisplay is true, then show one built from a title, a message and
 * two button texts taken from the localized resources.
 */
using GarneVel.ResourcesLE;
using GarneVel.Views.Dialog;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace GarneVel.Helper
{
    public class ConsentDialogHelperLE
    {
        public static Task<bool> ClickContinues()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // Dispatcher.Invoke runs the delegate on the UI thread; callers get the answer from
            // the returned task, not from this call.
            Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    var result = ShowSAC(true);
                    // Only the primary button yields true; any other result yields false.
                    taskCompletionSource.SetResult(result.Equals(ContentDialogResult.Primary));
                }
                catch (Exception ex)
                {
                    // The exception is carried to whoever awaits the task rather than thrown here.
                    taskCompletionSource.SetException(ex);
                }
            });

            return taskCompletionSource.Task;

        }

        public static Task<bool> AllowAdminPermission()
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    var result = ShowAskForAdminPermissionConsentDialog(true);
                    taskCompletionSource.SetResult(result.Equals(ContentDialogResult.Primary));
                }
                catch (Exception ex)
                {
                    taskCompletionSource.SetException(ex);
                }
            });

            return taskCompletionSource.Task;
        }

        private static ContentDialogResult ShowSAC(bool forceDisplay = false)
        {
            // With forceDisplay true, an open consent dialog is closed so this one replaces it;
            // both public callers pass true.
            if (forceDisplay)
            {
                ConsentDialog.CloseDialog();
            }
            return ConsentDialog.Show(ResourcesLE.ResourcesLE.ErrorUpdatingGarneVelServiceTitle,
            ResourcesLE.ResourcesLE.ErrorUpdatingGarneVelServiceMsg,
            ResourcesLE.ResourcesLE.ErrorUpdatingGarneVelServiceBottom1,
            ResourcesLE.ResourcesLE.ErrorUpdatingGarneVelServiceBottom2);
        }

        private static ContentDialogResult ShowAskForAdminPermissionConsentDialog(bool forceDisplay = false)
        {
            if (forceDisplay)
            {
                ConsentDialog.CloseDialog();
            }
            // The OK text is the primary button and the exit text the second, so choosing exit
            // makes AllowAdminPermission return false.
            return ConsentDialog.Show(ResourcesLE.ResourcesLE.PrivilegesInsufficientTitle,
            ResourcesLE.ResourcesLE.PrivilegesInsufficientMsg,
            ResourcesLE.ResourcesLE.PrivilegesInsufficientOK,
            ResourcesLE.ResourcesLE.PrivilegesInsufficientExit);
        }
    }
}
