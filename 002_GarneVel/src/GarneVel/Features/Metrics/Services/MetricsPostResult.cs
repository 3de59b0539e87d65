/*
 * Outcome of one metrics post: Success when accepted, IgnoreEvent when the event should be
 * discarded, and the raw HTTP status in ErrorCode.
 */
namespace GarneVel.Features.Metrics.Services
{
    internal class MetricsPostResult
    {
        public MetricsPostResult()
        {
            Success = false;
            IgnoreEvent = false;
            ErrorCode = 400;
        }

        public bool Success { get; set; }

        public bool IgnoreEvent { get; set; }

        public int ErrorCode { get; set; }
    }
}
