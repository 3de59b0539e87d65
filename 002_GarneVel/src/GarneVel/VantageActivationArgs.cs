/*
 * Serializable record of how the process was activated. VantageAppInstance sends it between
 * processes as JSON, and VantageApplication.Activate passes it to StartupHelper.
 */
using System;

using Evritra.VantageService.Utilities.SerializeUtil;

using Windows.ApplicationModel.Activation;
using Windows.Foundation.Collections;

namespace GarneVel
{
    public class VantageActivationArgs : Serialization<VantageActivationArgs>
    {
        public ActivationKind Kind { get; set; }

        public string Arguments { get; set; }

        public ValueSet UserInput { get; set; }

        public Uri Uri { get; set; }
    }
}
