/*
 * Declares the start and stop pair that custom event sources implement.
 */
namespace GarneVel.CoreAddin.CustomEvents
{
    public interface ICustomEventSource
    {
        void Start();
        void Stop();
    }
}
