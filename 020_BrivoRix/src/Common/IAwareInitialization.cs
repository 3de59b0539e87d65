/*
 * Contract for the one-time Aware enabling step, implemented by AwareInitialization.
 */
namespace BrivoRix.Common
{
    public interface IAwareInitialization
    {
        void Enable();
    }
}
