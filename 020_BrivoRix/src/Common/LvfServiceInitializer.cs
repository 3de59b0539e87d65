/*
 * Start-up step that tells the Aware and video enhancement services which app sends their
 * requests. It passes the package family name for the detected app type; any type other than
 * Commercial maps to the consumer name.
 */
using ObmeRio;

namespace BrivoRix.Common
{
    public class LvfServiceInitializer : IEvritraAdaptiveModesInitialization
    {
        private readonly IAwareService _awareService;
        private readonly IVideoEnhancement _videoEnhancement;

        public LvfServiceInitializer(IAwareService awareService, IVideoEnhancement videoEnhancement)
        {
            _awareService = awareService;
            _videoEnhancement = videoEnhancement;
        }

        public void Execute()
        {
            var type = AdaptiveModesEnvironment.GetVantageType();
            var pfn =  type == VantageType.Commercial ? VantageManager.COMMERCIALPFN
                : VantageManager.CONSUMERPFN;
            _awareService.SetSenderId(pfn);
            _videoEnhancement.SetSenderId(pfn);
        }
    }
}
