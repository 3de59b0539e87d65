/*
 * Gives page script asynchronous access to Windows device enumeration, battery reports and PnP
 * objects, plus DeviceWrapper objects that raise access-change events. Each Find or From method
 * starts its work with Task.Run and returns at once. The outcome is delivered by calling
 * resultCallback with a JSON string, or with the JSON text null when the call throws. Integer
 * arguments are cast straight to the WinRT enums DeviceClass and PnpObjectType, and list arguments
 * arrive as JSON string arrays.
 */
using GarneVel.InjectionObject.Components.Shared;
using GarneVel.Utilities.COM;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Enumeration.Pnp;
using Windows.Devices.Power;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class DeviceManager : EventListener
    {
        internal DeviceManager() : base()
        {
        }

        /// <summary>
        /// Returns null when no access information is produced for the class, as
        /// DeviceWrapper.CreateFromDeviceClass shows.
        /// </summary>
        public DeviceWrapper CreateFromDeviceClass(int deviceClass)
        {
            return DeviceWrapper.CreateFromDeviceClass(deviceClass);
        }

        public void FindAllByDeviceClassAsync(int deviceClass, object resultCallback)
        {
            // The work runs on a thread-pool thread, so resultCallback is invoked from that thread
            // rather than from the caller's.
            Task.Run(async () =>
            {
                try
                {
                    var devices = await DeviceInformation.FindAllAsync((DeviceClass)deviceClass);
                    COMHelper.InvokeJsCallBack(resultCallback, new object[] { ExtractInfoFromDevices(devices) });
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn($"FindAllByDeviceClassAsync {deviceClass} failed: {e.Message}");
                    // JsonConvert.SerializeObject(null) yields the string null, so script receives
                    // a string in both outcomes.
                    COMHelper.InvokeJsCallBack(resultCallback, new object[] { JsonConvert.SerializeObject(null) });
                }
            });
        }

        public void FindAllBySelectorAsync(string selector, string additionalProperties, object resultCallback)
        {
            Task.Run(async () =>
             {
                 try
                 {
                     DeviceInformationCollection devices;
                     // Without extra properties the plain selector overload is used. Otherwise
                     // additionalProperties must be a JSON array of property names such as
                     // ["System.ItemNameDisplay"], and malformed JSON lands in the catch.
                     if (string.IsNullOrEmpty(additionalProperties))
                     {
                         devices = await DeviceInformation.FindAllAsync(selector);
                     }
                     else
                     {
                         var properties = JsonConvert.DeserializeObject<List<string>>(additionalProperties);
                         devices = await DeviceInformation.FindAllAsync(selector, properties);
                     }
                     COMHelper.InvokeJsCallBack(resultCallback, new object[] { ExtractInfoFromDevices(devices) });
                 }
                 catch (Exception e)
                 {
                     LogUtil.Logger.Warn($"FindAllBySelectorAsync {selector} failed: {e.Message}");
                     COMHelper.InvokeJsCallBack(resultCallback, new object[] { JsonConvert.SerializeObject(null) });
                 }
             });
        }

        public void BatteryFromIdAsync(string id, object resultCallback)
        {
            Task.Run(async () =>
            {
                try
                {
                    var battery = await Battery.FromIdAsync(id);
                    // The null-conditional keeps a missing battery from throwing here; report is
                    // then null when it is serialized.
                    var report = battery?.GetReport();
                    COMHelper.InvokeJsCallBack(resultCallback, new object[] { report.ToJson() });
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn($"BatteryFromIdAsync {id} failed: {e.Message}");
                    COMHelper.InvokeJsCallBack(resultCallback, new object[] { JsonConvert.SerializeObject(null) });
                }
            });
        }

        public void CreatePnpObjectFromIdAsync(int type, string id, string requestedProperties, object resultCallback)
        {
            Task.Run(async () =>
            {
                try
                {
                    // requestedProperties is parsed in the same way as additionalProperties, as a
                    // JSON array of property keys.
                    var properties = JsonConvert.DeserializeObject<List<string>>(requestedProperties);
                    var pnpObject = await PnpObject.CreateFromIdAsync((PnpObjectType)type, id, properties);
                    COMHelper.InvokeJsCallBack(resultCallback, new object[] { pnpObject.ToJson() });
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn($"CreatePnpObjectFromIdAsync {id} failed: {e.Message}");
                    COMHelper.InvokeJsCallBack(resultCallback, new object[] { JsonConvert.SerializeObject(null) });
                }
            });
        }

        private String ExtractInfoFromDevices(DeviceInformationCollection devices)
        {
            // Projects each device to only its Id and, when present, its EnclosureLocation panel,
            // so a device without a location serializes with EnclosureLocation null. A null
            // collection is passed to ToJson as null.
            return (devices?.Select(x => new { Id = x.Id, EnclosureLocation = x.EnclosureLocation == null ? null : new { Panel = x.EnclosureLocation.Panel } })).ToJson();
        }
    }
}
