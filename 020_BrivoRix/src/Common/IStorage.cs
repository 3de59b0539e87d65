/*
 * Per-mode storage of config, on/off state and metrics, plus a machine-wide Aware-enabled flag;
 * the generic Get methods return false when nothing is stored.
 */
namespace BrivoRix.Common
{
    public interface IStorage
    {
        bool GetConfig<T>(AdaptiveMode modesEnum, out T value);

        void SetConfig<T>(AdaptiveMode modesEnum, T value);

        bool GetState(AdaptiveMode modesEnum);

        void SetState(AdaptiveMode modesEnum, bool value);

        bool GetMetrics<T>(AdaptiveMode modesEnum, out T value);

        void SetMetrics<T>(AdaptiveMode modesEnum, T value);

        bool GetAwareEnbale();
        void SetAwareEnbale();
    }

}
