/*
 * Manages session tokens against a backend reached at a given base URI. A wust value is exchanged
 * over HTTP for a token set, and its refresh token is kept in the credential store. Later, that
 * refresh token is posted to get a new token set: the new refresh token replaces the stored one
 * and the access token is returned. Session activity is judged locally from the stored token's
 * expiry, without an HTTP call.
 */
using GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.IdentityModel.Tokens.Jwt;

namespace GarneVel.VirtualExpertAddin.Utils
{
    public class TokenManager
    {
        private const string RefreshTokenEndpoint = "auth/refresh-token";
        private const string ExchangeUdsTokenEndpoint = "auth/exchange-token?scope=offline";
        /// <summary>
        /// One credential-store name is used for both storing and reading, so a token written by
        /// one TokenManager is found by any other, whatever its base URI.
        /// </summary>
        private const string VESchedulerAppName = "EvritraVEScheduler";

        private readonly HttpClient _client;
        private readonly string bffBaseUri;

        public TokenManager(string bffBaseUri)
        {
            this.bffBaseUri = bffBaseUri;
            // No HTTP client exists for a null or empty base URI, so only the credential-store
            // methods apply then. A non-empty string that is not an absolute URI makes the Uri
            // constructor throw.
            if (!string.IsNullOrEmpty(bffBaseUri))
            {
                _client = new HttpClient
                {
                    BaseAddress = new Uri(this.bffBaseUri)
                };
                _client.DefaultRequestHeaders.Accept.Clear();
            }
        }

        public async Task<int> ExchangeAndStoreUdsTokenAsync(string wust)
        {
            if (string.IsNullOrEmpty(wust))
            {
                LogUtil.Logger.Debug("Invalid wust token");
                return (int)Common.ErrorCode.ErrorUudsTokenInvalid;
            }
            // A failed exchange yields null, which StoreToken turns into -1.
            var udsToken = await ExchangeUdsToken(wust);
            return StoreToken(udsToken);
        }

        public int StoreToken(UDSToken token)
        {
            if( token == null || string.IsNullOrEmpty(token.RefreshToken))
            {
                LogUtil.Logger.Debug("Invalid uds token");
                // -1 is a bare value, not taken from ErrorCode, returned for a null token or an
                // empty refresh token.
                return -1;
            }
            // Only the refresh token is written, under a fixed user name, replacing any secret
            // already stored for this application name.
            var r = CredentialManagerHelper.Write(VESchedulerAppName, "VESessionToken", token.RefreshToken);
            if (!r)
            {
                LogUtil.Logger.Debug("Failed to store uds token");
                return (int)Common.ErrorCode.ErrorStoreUdsToken;
            }
            return 0;
        }

        public async Task<UDSToken> FetchTokenResponseAsync()
        {
            var refreshToken = FetchRefreshToken();
            
            if (refreshToken == null)
            {
                return null;
            }
            
            var tokenResponse = await RefreshAccessTokenAsync(refreshToken);
            
            if (tokenResponse == null)
            {
                return null;
            }
            
            // Saving the new refresh token lets the next refresh use it. The token set is returned
            // whether or not saving succeeds.
            StoreToken(tokenResponse);
            
            return tokenResponse;
        }

        public async Task<string> FetchAccessTokenAsync()
        {
                
            var tokenResponse = await FetchTokenResponseAsync();
            
            return tokenResponse?.AccessToken;
        }

        public bool IsUserSessionActive()
        {
            var refreshToken = FetchRefreshToken();
            // Decided by the stored refresh token's expiry alone; a missing token, or one that
            // fails to parse, counts as inactive.
            return refreshToken != null && IsTokenValid(refreshToken);
        }

        private async Task<UDSToken> ExchangeUdsToken(string wust)
        {
            var wustJson = new
            {
                wust = wust,
            };
            var serializedObject = JsonConvert.SerializeObject(wustJson);

            // The endpoint is relative and is resolved against BaseAddress by standard URI rules.
            // A base whose path does not end in a slash therefore loses its last path segment.
            var request = new HttpRequestMessage(HttpMethod.Post, ExchangeUdsTokenEndpoint)
            {
                Content = new StringContent(serializedObject, Encoding.UTF8, "application/json")
            };

            
            var response = await _client.SendAsync(request);
            
            // A non-success status gives null rather than an exception, while network failures
            // still throw from SendAsync.
            if ((response == null)||(!response.IsSuccessStatusCode))
            {
                return null;
            }

            
            var responseMessage = await response.Content.ReadAsStringAsync();
            
            var accessTokenResponse = JsonConvert.DeserializeObject<UDSToken>(responseMessage);

            return accessTokenResponse;
        }
        
        private string FetchRefreshToken()
        {
            return CredentialManagerHelper.Read(VESchedulerAppName);
        }

        private async Task<UDSToken> RefreshAccessTokenAsync(string refreshToken)
        {
            var tokenJson = new
            {
                refreshToken = refreshToken
            };

            var serializedObject = JsonConvert.SerializeObject(tokenJson);

            var request = new HttpRequestMessage(HttpMethod.Post, RefreshTokenEndpoint)
            {
                Content = new StringContent(serializedObject, Encoding.UTF8, "application/json")
            };

            
            var response = await _client.SendAsync(request);
            
            if ((response == null)||(!response.IsSuccessStatusCode))
            {
                return null;
            }

            
            var responseMessage = await response.Content.ReadAsStringAsync();
            
            var accessTokenResponse = JsonConvert.DeserializeObject<UDSToken>(responseMessage);

            return accessTokenResponse;
        }

        private bool IsTokenValid(string token)
        {
            try
            {
                var jwtToken = new JwtSecurityToken(token);
                // Only the expiry time is compared with the current UTC time. A string not in
                // compact JWT form throws in the constructor and counts as invalid.
                return jwtToken.ValidTo > DateTime.UtcNow;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
