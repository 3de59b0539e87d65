/*
 * Parses a JSON list of registry keys and subscribes each value on the shared RegMonitor that
 * RegMonitorManager returns for that path and view. A null value name becomes the empty string,
 * which RegMonitor treats as a whole-subtree watch. The first failing key ends the call with error
 * -1, and keys before it stay subscribed.
 */
using System;
using GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.RegEventContract
{
	public class SubscribeCommand
	{
		public static Response Handle(string payload, Action<Response> reportProgress)
		{
			var subArgs = payload.FromJson<RegistryChangeEventSubArgs>();
			
			if (subArgs?.Keys != null)
			{
				foreach (var key in subArgs.Keys)
				{
					try
					{
						RegMonitorManager.GetInstance(key.KeyPath, key.Is32BitView).Subscribe(key.ValueName ?? string.Empty);
						LogUtil.Logger.Info(key.KeyPath + " is added to monitor.");
					}
					catch (Exception e)
					{
						var msg = "Try monitor " + key.KeyPath + " error: " + e.Message;
						LogUtil.Logger.Error(msg);
						return new Response { ErrorDesc = msg, ErrorCode = -1 };
					}
				}
			}

			return new Response() { ErrorDesc = "Handle subscribe reg change event complete." };
		}
	}
}
