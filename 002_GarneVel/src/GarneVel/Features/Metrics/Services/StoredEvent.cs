/*
 * One repository entry: a fixed Id used for removal and update, and mutable Data that
 * UpdateRetryCount rewrites with a new retry count.
 */
using Evritra.VantageService.Utilities;
using GarneVel.Features.Metrics.Helper;
using Windows.Storage;

namespace GarneVel.Features.Metrics.Services
{
    public sealed class StoredEvent
    {
        public StoredEvent(string id, string data)
        {
            Id = id;
            Data = data;
        }

        public string Id { get; }

        public string Data { get; set; }
    }
}
