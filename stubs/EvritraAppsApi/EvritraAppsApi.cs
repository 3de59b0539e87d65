// Stand-in for the maker's apps API client (EvritraAppsApi): the identity and registration models, the
// registration agent of the campaign (UPE) service and its HTTP agent. The campaign service is an
// ad service that is not rebuilt: no registration service is here, so a device never gets an API key
// and nothing is cached. The HTTP agent sends plain HTTP requests; SHA256Wrapper hashes for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EvritraAppsApi.Models.Identity;
using EvritraAppsApi.Models.Register;

namespace EvritraAppsApi.Models.Identity
{
    public class UserIdentity
    {
        public string AnonymousDeviceId { get; set; }
        public string AnonymousUserId { get; set; }
        public string ClientAgentId { get; set; }
        public string ClientAppId { get; set; }
        public string ApiKey { get; set; }
    }
}

namespace EvritraAppsApi.Models.Register
{
    public class Registration
    {
        public string ApiKey { get; set; }
        public string Nonce { get; set; }
        public string Timestamp { get; set; }
    }
}

namespace EvritraAppsApi.Services
{
    public abstract class RegistrationAgentBase
    {
        private Registration _cached;

        public void SaveCachedDetails(Registration registration) => _cached = registration;

        public Registration GetCachedDetails() => _cached;

        public abstract Task<Registration> RegisterDeviceAsync(UserIdentity identity, Uri serviceUrl, string userAgent, IEnumerable<string> publicKeys);
    }
}

namespace EvritraAppsApi.Services.UPE
{
    using EvritraAppsApi.Services;

    public class RegistrationAgent : RegistrationAgentBase
    {
        public override Task<Registration> RegisterDeviceAsync(UserIdentity identity, Uri serviceUrl, string userAgent, IEnumerable<string> publicKeys)
            => Task.FromResult<Registration>(null);
    }
}

namespace EvritraAppsApi.Utilities
{
    public static class SHA256Wrapper
    {
        public static string GetSha256Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)).Select(b => b.ToString("x2")));
            }
        }
    }

    public interface IHttpRequestAgent
    {
        void RegisterPublicKeys(IEnumerable<string> publicKeys);

        Task<Tuple<string, HttpResponseMessage>> SecureSendHttpRequestAsync(string method, Uri url, string body, Dictionary<string, string> headers, string userAgent);
    }

    public class HttpRequestAgent : IHttpRequestAgent
    {
        private static readonly HttpClient Client = new HttpClient();
        private List<string> _publicKeys = new List<string>();

        public void RegisterPublicKeys(IEnumerable<string> publicKeys) => _publicKeys = publicKeys?.ToList() ?? new List<string>();

        public async Task<Tuple<string, HttpResponseMessage>> SecureSendHttpRequestAsync(string method, Uri url, string body, Dictionary<string, string> headers, string userAgent)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            var response = await Client.SendAsync(request);
            return Tuple.Create(await response.Content.ReadAsStringAsync(), response);
        }
    }
}
