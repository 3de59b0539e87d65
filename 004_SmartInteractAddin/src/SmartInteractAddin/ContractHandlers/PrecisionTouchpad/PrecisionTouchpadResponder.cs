/*
 * Dispatches touchpad contract commands by their exact command string to the singleton agent, and
 * answers unknown commands with a 404 Complete response. A separate entry point checks support
 * through WMI on its own, without using the agent.
 */
namespace SmartInteractAddin.ContractHandlers.PrecisionTouchpad
{
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Contract;
    using System;
    using Newtonsoft.Json;
    using System.Management;
    using Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad;

    public class PrecisionTouchpadResponder
    {
        public static Response HandleCommand(Request request, Action<Response> reportProgress)
        {
            switch (request.Command)
            {
                case "Get-PrecisionTouchPad":
                    return PrecisionTouchpadAgent.GetInstance().GetPrecisionTouchPad(request, reportProgress);

                case "Set-PrecisionTouchPad":
                    return PrecisionTouchpadAgent.GetInstance().SetPrecisionTouchPad(request, reportProgress);


                case "Get-PrecisionTouchPadOnSystemChange":
                    return PrecisionTouchpadAgent.GetInstance().GetPrecisionTouchPadOnSystemChange(request, reportProgress);

                default:
                    // The error text joins the contract and command, for example "X-Foo is not
                    // supported".
                    return new Response() { ErrorDesc = request.Contract + "-" + request.Command + " is not supported", ErrorCode = 404, Type = ResponseType.Complete };
            }
        }
        /// <summary>
        /// Calls GetIfSupportOrVersion with datatype 0x12 on each instance of the WMI class and
        /// reports true as soon as any instance returns Data of at least 0x18. Failures are written
        /// to the console, and the response still says Succeed, with support false.
        /// </summary>
        public static Response DoesSupportPrecisionTouchPad(Request request, Action<Response> reportProgress)
        {
            string support = "false";
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM EVRITRA_UTILITY_DATA"))
                {
                    foreach (ManagementObject obj in s.Get())
                    {
                        ManagementBaseObject inParams = obj.GetMethodParameters("GetIfSupportOrVersion");
                        inParams["datatype"] = 0x12;
                        ManagementBaseObject result = obj.InvokeMethod("GetIfSupportOrVersion", inParams, null);
                        // The unboxing cast throws if Data is not a uint. That exception lands in
                        // the general catch and leaves support false.
                        if (result != null && (uint)result["Data"] >= 0x18)
                        {
                            support = "true";
                            break;
                        }
                    }
                }
            }
            catch (ManagementException mex)
            {
                Console.WriteLine("ManagementException " + mex.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception " + ex.ToString());
            }

            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = "{\"support\": " + support + "}",
                Type = ResponseType.Complete
            };
        }
    }
}
