/*
 * Switches camera extended controls (background segmentation for blur and the digital window for
 * auto framing) by sending requests over an app-service connection to a camera-settings bridge.
 * The first availability check finds the front-panel camera and caches its id. Each later
 * availability check or set reuses that id, opens a fresh connection, sends a ValueSet and treats
 * a "result" of "0" as success. AutoFraming and BackgroundBlur check availability first, so the id
 * is filled before any set is sent.
 */
using System;
using System.Linq;

using Windows.ApplicationModel.AppService;
using Windows.Devices.Enumeration;
using Windows.Foundation.Collections;
using Windows.Media.Capture;

using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.LogUtil;

using BrivoRix.Common;

namespace BrivoRix.ContractHandlers.Meet
{
    public class Mep : IMep
    {
        private readonly IRegistryQuery _registryQuery;

        /// <summary>
        /// This id stays null or empty until a front camera is found, so the device lookup repeats
        /// on every check until one is found.
        /// </summary>
        private string _cameraDeviceId;

        public Mep(
            IRegistryQuery registryQuery)
        {
            _registryQuery = registryQuery;
        }

        public bool IsBackgroundBlurAvailable() => IsAvailable(ExtendedControlKind.BackgroundSegmentation);

        public bool IsAutoFramingAvailable() => IsAvailable(ExtendedControlKind.DigitalWindow);

        public void AutoFraming(bool enable)
        {
            if (IsAvailable(ExtendedControlKind.DigitalWindow))
            {
                SetProperty(ExtendedControlKind.DigitalWindow, enable);
            }
        }

        public void BackgroundBlur(bool enable)
        {
            if (IsAvailable(ExtendedControlKind.BackgroundSegmentation))
            {
                SetProperty(ExtendedControlKind.BackgroundSegmentation, enable);
            }
        }
        /// <summary>
        /// Blocks on device enumeration and picks the first video-capture device whose enclosure
        /// panel is Front. It returns null when none matches and an empty string on any exception;
        /// IsAvailable treats both as unavailable.
        /// </summary>
        private string GetCameraId()
        {
            try
            {
                var deviceCollectionTask = DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask();
                deviceCollectionTask.Wait();
                return deviceCollectionTask.Result?.FirstOrDefault(x => x.EnclosureLocation != null && x.EnclosureLocation.Panel == Windows.Devices.Enumeration.Panel.Front)?.Id;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The check sends value 0 with propertyCheck set to 1, so the bridge reports support
        /// instead of changing the control.
        /// </summary>
        private bool IsAvailable(ExtendedControlKind propertyId)
        {
            if(string.IsNullOrEmpty(_cameraDeviceId))
            {
                _cameraDeviceId = GetCameraId();
                if(string.IsNullOrEmpty(_cameraDeviceId))
                {
                    return false;
                }
            }
            return SendMessage(ControllerType.ExtendedCameraControl, propertyId, 0, true);
        }

        /// <summary>
        /// Sends 1 for on and 0 for off; the success result is ignored.
        /// </summary>
        private void SetProperty(ExtendedControlKind propertyId, bool enable)
        {
            SendMessage(ControllerType.ExtendedCameraControl, propertyId, enable ? 1 : 0, false);
        }

        /// <summary>
        /// Blocks on both the open and the send. The target package is chosen from the current
        /// Vantage type. Returns false if the connection does not open, and returns true only if
        /// the response status is Success, a message is present and its "result" entry reads "0".
        /// </summary>
        private bool SendMessage(ControllerType propertySet, ExtendedControlKind propertyId, int value, bool propertyCheck)
        {
            var sender = new AppServiceConnection()
            {
                AppServiceName = "CameraSettingBridgeService",
                PackageFamilyName = AdaptiveModesEnvironment.GetVantageType() == VantageType.Commercial ? "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8" : "E046963F.EvritraCompanion_k1h2ywk1493x8",
            };

            var openTask = sender.OpenAsync().AsTask();
            openTask.Wait();
            if (openTask.Result != AppServiceConnectionStatus.Success)
            {
                return false;
            }

            var inputData = new ValueSet()
            {
                ["cameraId"] = _cameraDeviceId,
                ["propertySet"] = (int)propertySet,
                ["propertyId"] = (int)propertyId,
                ["value"] = value,
                ["propertyCheck"] = propertyCheck ? 1 : 0
            };

            var sendTask = sender.SendMessageAsync(inputData).AsTask();
            sendTask.Wait();
            var response = sendTask.Result;

            sender.Dispose();
            return response.Status == AppServiceResponseStatus.Success 
                && response.Message != null 
                && response.Message["result"].ToString() == "0";
        }
    }
}
