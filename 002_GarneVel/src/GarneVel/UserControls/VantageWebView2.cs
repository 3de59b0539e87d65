using System;
using Evritra.VantageService.Utilities;
using Microsoft.Web.WebView2.Wpf;

namespace GarneVel.UserControls
{
    /// <summary>
    /// WebView2 control that ignores WM_SETFOCUS once Destroy has been called, and keeps exceptions
    /// from leaving the window procedure.
    /// </summary>
    public class VantageWebView2 : WebView2
    {
        // Windows message WM_SETFOCUS. Send to the window after it has gained the keyboard focus.This message is handled by the system and should not be sent or posted by applications.
        // https://learn.microsoft.com/zh-cn/windows/win32/inputdev/wm-setfocus
        // WebView2 Core api which will be invoked when the message received: WebView2CompositionControllerWindow::SetFocus
        private const int WMSETFOCUS = 7;

        private bool _isDestroyed = false;

        public void Destroy()
        {
            _isDestroyed = true;
        }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                // Only focus messages are dropped after Destroy; every other message still reaches
                // the base control.
                if (msg == WMSETFOCUS && _isDestroyed)
                {
                    return IntPtr.Zero;
                }

                return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while VantageWebView2.WndProc. ErrMsg: {e.Message}");
            }

            // After a logged exception the message result is zero.
            return IntPtr.Zero;
        }
    }
}
