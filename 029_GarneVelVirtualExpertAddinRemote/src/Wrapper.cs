namespace GarneVel.VirtualExpertAddin.RemoteDesktop
{
    using Evritra.VantageService.Utilities.LogUtil;

    // To provide command line interface to developper
    internal class Wrapper
    {
        /// <summary>
        /// To launch Evritra remote control.
        /// </summary>
        /// <param name="args">StartSession/StopSession/GetCurrentSession, 6 digits PinCode.</param>
        /// <returns>Process id of the session or 0 on success, a negative error code otherwise; -2 for an unknown command.</returns>
        private static int Main(string[] args)
        {
            Logger.Setup("RemoteDesktop");
            Logger.Info("Main()");
            var rescue = new Rescue();
            // No arguments yields -2, the same code as an unknown command.
            if (args == null || args.Length == 0)
            {
                return -2;
            }

            var operation = args[0];
            // Command names are matched case-sensitively.
            switch (operation)
            {
                case "StartSession":
                    // A missing PIN is passed as null, which the validator reports as
                    // InvalidPinCodeLength.
                    return rescue.StartSession(args.Length > 1 ? args[1] : null);
                case "StopSession":
                    return rescue.StopSession();
                case "GetCurrentSession":
                    return rescue.GetCurrentSession();
            }

            return -2;
        }
    }
}
