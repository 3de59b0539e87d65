/*
 * Wraps the access information for a device class and forwards its AccessChanged events to script
 * as "accesschanged" events through the EventListener base.
 */
using GarneVel.InjectionObject.Components.Shared;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Runtime.InteropServices;
using Windows.Devices.Enumeration;

namespace GarneVel.InjectionObject.Components
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class DeviceWrapper: EventListener
    {
        private DeviceAccessInformation _deviceAccessInformation;
        internal DeviceWrapper(DeviceAccessInformation deviceAccessInformation) : base()
        {
            _deviceAccessInformation = deviceAccessInformation;
            // The handler stays attached for as long as the wrapper lives, and nothing here
            // detaches it.
            _deviceAccessInformation.AccessChanged += OnAccessChanged;
        }

        internal static DeviceWrapper CreateFromDeviceClass(int deviceClass)
        {
            DeviceAccessInformation info =  DeviceAccessInformation.CreateFromDeviceClass((DeviceClass)deviceClass);
            if(info == null)
            {
                return null;
            }
            return new DeviceWrapper(info);
        }

        internal void OnAccessChanged(DeviceAccessInformation sender, DeviceAccessChangedEventArgs arg)
        {
            // The payload is JSON with a single status field taken from the WinRT
            // DeviceAccessStatus.
            this.DispatchEvent("accesschanged", new { status = arg.Status }.ToJson());
        }
    }
}
