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

        public DeviceWrapper CreateFromDeviceClass(int deviceClass)
        {
            return DeviceWrapper.CreateFromDeviceClass(deviceClass);
        }

        public void FindAllByDeviceClassAsync(int deviceClass, object resultCallback)
        {
            Task.Run(async () =>
            {
                var devices = await DeviceInformation.FindAllAsync((DeviceClass)deviceClass);
                COMHelper.InvokeJsCallBack(resultCallback, new object[] { ExtractInfoFromDevices(devices) });
            });
        }

        public void FindAllBySelectorAsync(string selector, string additionalProperties, object resultCallback)
        {
            Task.Run(async () =>
             {
                 DeviceInformationCollection devices;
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
             });
        }

        public void BatteryFromIdAsync(string id, object resultCallback)
        {
            Task.Run(async () =>
            {
                var battery = await Battery.FromIdAsync(id);
                var report = battery?.GetReport();
                COMHelper.InvokeJsCallBack(resultCallback, new object[] { report.ToJson() });
            });
        }

        public void CreatePnpObjectFromIdAsync(int type, string id, string requestedProperties, object resultCallback)
        {
            Task.Run(async () =>
            {
                var properties = JsonConvert.DeserializeObject<List<string>>(requestedProperties);
                var pnpObject = await PnpObject.CreateFromIdAsync((PnpObjectType)type, id, properties);
                COMHelper.InvokeJsCallBack(resultCallback, new object[] { pnpObject.ToJson() });
            });
        }

        private String ExtractInfoFromDevices(DeviceInformationCollection devices)
        {
            return (devices?.Select(x => new { Id = x.Id, EnclosureLocation = x.EnclosureLocation == null ? null : new { Panel = x.EnclosureLocation.Panel } })).ToJson();
        }
    }
}
