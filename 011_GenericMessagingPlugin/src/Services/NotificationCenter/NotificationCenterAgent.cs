/*
 * Forwards messages to the notification center over an RPC client. AddNotification converts a
 * message into an add-notification request, logs it, and hands the RPC call to a background task
 * so the caller does not wait for it. AddNotificationWithoutSubstitution first loads the message's
 * stored resource and resolves it against the machine information, and it calls AddNotification
 * only if that succeeds. One lazily created instance is shared through GetInstance.
 */
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Repositories.NotificationCenter;
using GenericMessagingPlugin.Services.Repositories.Resources;
using GenericMessagingPlugin.Services.Transform;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace GenericMessagingPlugin.Services.NotificationCenter
{
    public class NotificationCenterAgent
    {
        private const string VantageServiceCredential = "<vantage-service-credential>";

        /// <summary>
        /// Lazy&lt;T&gt; creates the single instance on the first GetInstance call, and the private
        /// constructor keeps other code from making more.
        /// </summary>
        private static readonly Lazy<NotificationCenterAgent> Instance = new Lazy<NotificationCenterAgent>(()=>new NotificationCenterAgent());
        private NotificationCenterAgent() 
        {

        }

        public static NotificationCenterAgent GetInstance()
        {
            return Instance.Value;
        }


        public void AddNotification(Message message)
        {
            try
            {
                AddNotificationRequest notification = WebAppNotification.FromMessageToAddNotificationRequest(message);
                Logger.Log(Logger.LogSeverity.Info, "NotificationCenterAgent: Try to add notification: " + notification.ToIntentedJson());
                // The task is not awaited, so failures inside TryAddNotification never reach the
                // catch below; that method logs its own errors. The catch only sees failures in
                // converting or logging the request, and it rethrows them.
                Task.Run(() => TryAddNotification(notification));
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "NotificationCenterAgent : Fail to add notification, ErrMsg:" + e.Message);
                throw;
            }
           
        }

        public void AddNotificationWithoutSubstitution(Message message, MachineInformation machineInfo)
        {
            Logger.Log(Logger.LogSeverity.Warning, String.Format("NotificationCenterAgent: Resolving resources to add notification. Message id: {0}", message.Id));

            try
            {
                var repository = new MessageResourceRepository();
                var resourceContent = repository.GetResource(message.Id);
                // When the resource cannot be resolved, the message is not sent. Any exception
                // here, including one rethrown by AddNotification, is logged and swallowed rather
                // than passed to the caller.
                var isResourceResolved = MessageResourceModifier.ResolveResource(resourceContent, message, machineInfo);
                if (isResourceResolved)
                {
                    AddNotification(message);
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Warning, String.Format("NotificationCenterAgent: Resources cannot be resolved to add notification, Message id: {0}", message.Id));
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, String.Format("NotificationCenterAgent: Exception resolving resources to add notification messageid: {0}. ErrMsg: {1}", message?.Id, e.Message));
            }
        }

        private void TryAddNotification(AddNotificationRequest request)
        {
            try
            {
                var rpcClient = new GarneVel.RpcClient(VantageServiceCredential);

                // The request is a contract and command envelope whose payload is the notification
                // serialized as JSON.
                var req = new Request
                {
                    Contract = "NotificationCenter",
                    Command = "Add-Notification",
                    Payload = JsonConvert.SerializeObject(request)
                };
                var str = req.ToJson();
                // The response's error code and description are only logged; a nonzero code does
                // not raise or retry.
                var response = Response.FromJson(rpcClient.MakeRequest(str, null, null));
                Logger.Log(Logger.LogSeverity.Info, String.Format("NotificationCenterAgent: forward message[{0}] to GMA message center. ErrorCode: {1}, ErrorDesc: {2}", request.Id, response.ErrorCode, response.ErrorDesc));
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while GetLatestFolder. ErrMsg: " + e.Message);
            }
        }
    }
}
