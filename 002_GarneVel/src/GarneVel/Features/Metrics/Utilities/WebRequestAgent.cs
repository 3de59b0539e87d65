/*
 * Posts string content through a new HttpClient that uses the system default proxy. Returns the
 * reason phrase and the numeric status code as a tuple, with an empty phrase and -1 when no
 * response was received.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GarneVel.Utilities;
using Evritra.VantageService.Utilities;

namespace GarneVel.Features.Metrics.Utilities
{
    class WebRequestAgent : IWebRequestAgent
    {
        public async Task<Tuple<string, int>> PostAsync(Uri url, StringContent content, CancellationToken cancellationToken)
        {
            // A null Uri, or one with a blank path, throws before the try; this is the only
            // exception that escapes to callers.
            if (url == null || string.IsNullOrWhiteSpace(url.AbsolutePath))
                throw new ArgumentNullException($"PostAsync requires valid Uri {url}");

            string responseText = string.Empty;
            // Stays -1 when the post never completes, for example without internet consent or when
            // the request throws.
            int statusCode = -1;

            try
            {
                // Consent is checked on every call. Without it, the thrown exception is caught
                // below and the caller gets an empty phrase with -1.
                if (!CtaTagDetector.UserAgreeInternet)
                {
                    throw new Exception("Not Allowed to connect to internet!");
                }

                using (HttpClientHandler handler = new HttpClientHandler())
                {
                    handler.Proxy = WebRequest.DefaultWebProxy;

                    using (HttpClient client = new HttpClient(handler))
                    {
                        using (var response = await client.PostAsync(url, content, cancellationToken))
                        {
                            statusCode = (int)response.StatusCode;

                            // The reason phrase is kept only for success codes; the status code is
                            // returned either way.
                            if (response.IsSuccessStatusCode)
                                responseText = response.ReasonPhrase;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info($"Metrics:WebRequestAgent: : PostAsync exception " + ex.Message);
                responseText = string.Empty;
            }

            return new Tuple<string, int>(responseText, statusCode);
        }
    }
}
