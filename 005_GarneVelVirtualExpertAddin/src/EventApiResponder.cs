/*
 * Thin wrappers that turn EventHelper calls into Response objects, each taking a JSON or plain
 * string payload. Where EventHelper returns a status, it becomes the error code, while the two
 * query methods always report 0.
 */
using Evritra.SystemUpdate;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using System;
using System.Globalization;

namespace GarneVel.VirtualExpertAddin
{
    static class EventApiResponder
    {
        public static Response FireCustomEvent(string payload, Action<Response> callback = null)
        {
            var e = Event.FromJson(payload);

            return new Response { ErrorCode = EventHelper.FireCustomEvent(e) };
        }


        public static Response GetNextRunTime(string payload, Action<Response> callback)
        {
            // The next run time is formatted with the invariant culture, so the payload text does
            // not change with the machine's regional settings.
            return new Response { ErrorCode = 0, Payload = EventHelper.GetNextRunTime(payload).ToString(CultureInfo.InvariantCulture) };
        }


        public static Response GetEventSubscription(string payload, Action<Response> callback)
        {
            return new Response { ErrorCode = 0, Payload = new FullEventSubscrition { EventSubscriptions = EventHelper.GetEventSubscription() }.ToIntentedJson() };
        }


        public static Response RegisterEvent(string payload, Action<Response> callback)
        {
            // Before registering, a fixed progress event is fired reporting 512,000 of 5,242,880
            // bytes downloaded. Its result does not affect the response.
            Event customEvent = new Event()
            {
                Name = "Evritra.SystemUpdate.UpdateProgressEvent",
                EventArgs = new UpdateProgressEventArgs() { TotalBytesDownloaded = 512*1000, TotalBytesToDownload = 5 * 1024 * 1024 }.ToJson()
            };

            var r = EventHelper.FireCustomEvent(customEvent);
            var eventscription = EventSubscription.FromJson(payload);

            // Only the registration result becomes the error code, and the payload must parse as
            // an EventSubscription.
            return new Response { ErrorCode = EventHelper.RegisterCustomEvent(eventscription) };
        }

        public static Response UnRegisterEvent(string payload, Action<Response> progresscallback)
        {
            var eventscription = EventSubscription.FromJson(payload);
            return new Response { ErrorCode = EventHelper.UnRegisterCustomEvent(eventscription) };
        }

        /// <summary>
        /// A shared 404 response instance for payloads that fail to parse. Because it is a public
        /// static field, any change to it is seen by every later user.
        /// </summary>
        public static Response ErrorResponse = new Response { ErrorCode = 404, ErrorDesc = "Unable to parse the request, makesure it matches the format.", Type = ResponseType.Result };
    }
}
