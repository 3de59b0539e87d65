/*
 * Decides whether the host should keep this add-in alive. It asks for keep-alive while either the
 * gesture monitor runs or the night-light schedule is on, and cancels it otherwise. It is called
 * after every monitor start or stop.
 */
using System;
using SmartInteractAddin.ContractHandlers.SmartGesture;
using Utils = SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Addin = Evritra.VantageService.Utilities.Addin;

namespace SmartInteractAddin.ContractHandlers
{
    public class CommonRequest
    {
        private static object _lock = new object();

        public static void RequestKeepAlive()
        {
            try
            {
                // The lock makes the status read and the host call one step per caller, so callers
                // on different threads apply their request or cancel one after another.
                lock (_lock)
                {
                    if (GetAllAliveStatus() == true)
                    {
                        Addin.AddinEnvironment.RequestKeepAlive();
                        LogUtil.Logger.Info("Request Keep Alive");
                    }
                    else
                    {
                        Addin.AddinEnvironment.CancelKeepAlive();
                        LogUtil.Logger.Info("Cancel Keep Alive");
                    }
                }
            }catch (Exception ex)
            {
                LogUtil.Logger.Error("request keep alive: " + ex.Message);
            }
        }

        private static Boolean GetAllAliveStatus()
        {
            if ((SmartGestureAgent.GetAliveStatus() == true) || (Utils.NightLight.GetScheduleState() == true))
            {
                return true;
            }

            return false;
        }

    }


}
