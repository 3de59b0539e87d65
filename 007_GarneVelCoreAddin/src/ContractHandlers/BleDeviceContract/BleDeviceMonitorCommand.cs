/*
 * Contract handlers over the BleDevicesManager singleton: start and stop switch its subscription
 * on and off, and get reads the device list from the audio monitor configuration.
 */
using System;
using System.Collections.Generic;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.BleDeviceContract
{
    /// <summary>
    /// Starts and stops the BLE advertisement watchers of the devices in the cloud setting
    /// "AudioMonitorConfig", and lists those devices.
    /// </summary>
    public static class BleDeviceMonitorCommand
    {
        public static Response StartMonitorHandle(string payload, Action<Response> progressCallback)
        {
            // Answers success whenever Subscribe returns; an exception from it is not caught here.
            BleDevicesManager.Instance.Subscribe();
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
        }

        public static Response StopMonitorHandle(string payload, Action<Response> progressCallback)
        {
            BleDevicesManager.Instance.UnSubscribe();
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
        }

        public static Response GetMonitorHandle(string payload, Action<Response> progressCallback)
        {
            // A missing configuration or a missing device list is answered with an empty list
            // instead of an error.
            var devices = BleDevicesManager.GetAudioMonitorConfig()?.BluetoothDevices ?? new List<BleDeviceInfo>();
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = devices.ToJson() };
        }
    }
}
