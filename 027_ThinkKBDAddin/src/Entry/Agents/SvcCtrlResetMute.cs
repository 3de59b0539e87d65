using System;
using System.ServiceProcess;
using Evritra.VantageService.Utilities;

namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// Restarts the named service so it reads the mute method again. False when the service is
    /// missing or does not come back in time.
    /// </summary>
    static class SvcCtrlResetMute
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        public static bool ResetMute(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
                    }
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, Timeout);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("ResetMute " + serviceName + ": " + ex.Message);
                return false;
            }
        }
    }
}
