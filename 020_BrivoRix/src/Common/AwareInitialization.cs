/*
 * Enables the Aware service once per machine. A stored flag short-circuits later calls, and
 * StartToUse tells subscribers to record that use has started.
 */
using System;
using ObmeRio;
using Evritra.VantageService.Utilities.LogUtil;

namespace BrivoRix.Common
{
    public class AwareInitialization : IAwareInitialization
    {
        public static event Action StartToUse;

        private readonly IAwareService _service;
        private readonly IStorage _storage;

        public AwareInitialization(IAwareService service,IStorage storage)
        {
            _service = service;
            _storage = storage;
        }

        public void Enable()
        {
            try
            {
                if (_storage.GetAwareEnbale())
                {
                    return;
                }
                if (_service.SetStartToUse()==0)
                {
                    _storage.SetAwareEnbale();
                }
                // Raised even when SetStartToUse returned nonzero; in that case the flag stays
                // unset and the next Enable tries again.
                StartToUse?.Invoke();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
        }
    }
}
