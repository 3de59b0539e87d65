using System;
using System.Reflection;
using Evritra.VantageService.Utilities;

namespace GarneVel.Utilities.COM
{
    public static class COMHelper
    {
        /// <summary>
        /// Calls a JavaScript function handed over by the page (a COM dispatch object) with the given
        /// arguments. Answers the function's numeric result, 0 when it returns no number, and -1 when the
        /// call fails (no callback, or the page threw).
        /// </summary>
        public static int InvokeJsCallBack(object callback, params object[] args)
        {
            if (callback == null)
            {
                return -1;
            }

            try
            {
                var result = callback.GetType().InvokeMember("[DISPID=0]", BindingFlags.InvokeMethod, null, callback, args);
                return result is IConvertible convertible && int.TryParse(convertible.ToString(), out var number) ? number : 0;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("InvokeJsCallBack failed: " + e.Message);
                return -1;
            }
        }
    }
}
