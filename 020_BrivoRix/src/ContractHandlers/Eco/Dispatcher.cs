/*
 * Reads and sets a power mode held by an external Windows service. The current mode and a version
 * number are read as integers through IRegistryQuery. Availability also requires the named service
 * to be running, and changes are sent to it as custom command codes through ServiceController.
 * Parse misses and exceptions become PowerMode.Other or false rather than being thrown. A static
 * event lets a change notifier reach subscribers without holding an instance.
 */
using Evritra.VantageService.Utilities.RegistryUtil;
using System;
using System.ServiceProcess;

namespace BrivoRix.ContractHandlers.Eco
{
    public class Dispatcher : IDispatcher
    {
        public const string DispatcherPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CURRENTCONTROLSET\SERVICES\LENOVOPROCESSMANAGEMENT\PERFORMANCE\POWERSLIDER";
        private const string ServiceName = "EvritraProcessManagement";
        private const string DispatcherVersionKey = "Version";
        private const string DispatcherModeKey = "ITS_CurrentSetting";
        private readonly IRegistryQuery _registryQuery;


        /// <summary>
        /// Static, so DispatcherChanged can raise it without an instance; EcoContract attaches to
        /// it in its constructor.
        /// </summary>
        public static event Action OnDispatcherChanged;


        public Dispatcher(IRegistryQuery registryQuery)
        {
            _registryQuery = registryQuery;
        }

        /// <summary>
        /// The string argument is ignored; only the notification is forwarded.
        /// </summary>
        public static void DispatcherChanged(string value)
        {
            OnDispatcherChanged?.Invoke();
        }

        public PowerMode GetPowerMode()
        {
            try
            {
                // Example: a stored "3" parses to 3 and maps to Performance, while "2" or a
                // non-numeric string falls through to Other.
                if (int.TryParse(_registryQuery.QueryValue(DispatcherPath, DispatcherModeKey, true), out int value))
                {
                    switch (value)
                    {
                        case 0:
                            return PowerMode.Balanced;
                        case 1:
                            return PowerMode.Efficiency;
                        case 3:
                            return PowerMode.Performance;
                    }
                }

                return PowerMode.Other;
            }
            catch
            {
                return PowerMode.Other;
            }
        }

        public bool IsAvailable()
        {
            try
            {
                if (int.TryParse(_registryQuery.QueryValue(DispatcherPath, DispatcherVersionKey, true), out int version))
                {
                    // A version below 0x2000 reports unavailable without touching the service; the
                    // service status is queried only after the version check passes.
                    if (version >= 0x2000)
                    {
                        using (var controller = new ServiceController(ServiceName))
                        {
                            return controller.Status == ServiceControllerStatus.Running;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool SetPowerMode(PowerMode type)
        {
            // Availability is checked first, so nothing is sent while the service is stopped or
            // too old. Other is rejected because it has no command code.
            if (!IsAvailable() || type == PowerMode.Other)
            {
                return false;
            }

            try
            {
                int commandCode;
                // Efficiency, Balanced and Performance map to the custom codes 164, 163 and 165;
                // any other value falls back to the Balanced code.
                switch (type)
                {
                    case PowerMode.Efficiency:
                        commandCode = 164;
                        break;
                    case PowerMode.Balanced:
                        commandCode = 163;
                        break;
                    case PowerMode.Performance:
                        commandCode = 165;
                        break;
                    default:
                        commandCode = 163;
                        break;
                }

                using (var controller = new ServiceController(ServiceName))
                {
                    // If the command cannot be delivered, ExecuteCommand throws and the catch
                    // turns that into false.
                    controller.ExecuteCommand(commandCode);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
