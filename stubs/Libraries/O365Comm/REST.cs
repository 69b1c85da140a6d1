// Stand-in for the O365Comm SharePoint client library (no package serves it): sign-in, tokens and the HTTP plumbing,
// called members only. Sign-in is a plain stand-in: the token endpoint beside the site (/sites/oauth2/token on its
// host) hands out the tokens that the SharePoint stand-in of stubs/Servers accepts.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace O365Comm.REST
{
    public enum EmjAuthorizationMethod
    {
        None,
        WorkOrSchool,
    }

    // A SharePoint error: SPCode is the number of the server's "code, type" error text.
    public class SPException : Exception
    {
        public SPException(int code, string message) : base(message)
        {
            SPCode = code;
        }

        public int SPCode { get; }
    }

    public interface IAccessTokenProvider
    {
        // Makes sure the Graph token stays valid for the minutes given, and returns it.
        Task<string> GetAccessTokenAsync(CancellationToken ct, int minutes);
    }

    // The tokens of one signed-in host.
    public class Authorization : IAccessTokenProvider
    {
        DateTime m_expires, m_graphExpires;

        internal Authorization(Uri site, EmjAuthorizationMethod method)
        {
            TokenUri = site.GetLeftPart(UriPartial.Authority) + "/sites/oauth2/token";
            Method = method;
        }

        public string AccessToken { get; private set; }
        public string GraphAccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public string ClientId { get; } = "5e0a7c3d-2b4f-4e1a-9c6d-8f7e0a1b2c3d";
        public string TokenCache => JsonConvert.SerializeObject(new { access_token = AccessToken, refresh_token = RefreshToken, expires_on = m_expires });
        public string TokenUri { get; }
        public string RedirectUri { get; } = "http://localhost";
        public EmjAuthorizationMethod Method { get; }
        public IAccessTokenProvider AccessTokenProvider => Method == EmjAuthorizationMethod.WorkOrSchool ? this : null;

        internal async Task SignInAsync(CancellationToken ct)
        {
            var token = await RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["scope"] = ".default" }, ct).ConfigureAwait(false);
            SetTokens(token);
        }

        public async Task<bool> RefreshAccessTokenAsync(CancellationToken ct)
        {
            if (string.IsNullOrEmpty(RefreshToken))
                return false;
            SetTokens(await RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = RefreshToken }, ct).ConfigureAwait(false));
            return true;
        }

        public async Task<string> GetAccessTokenAsync(CancellationToken ct, int minutes)
        {
            if (GraphAccessToken == null || m_graphExpires < DateTime.UtcNow.AddMinutes(minutes))
            {
                var token = await RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = RefreshToken, ["scope"] = "graph .default" }, ct).ConfigureAwait(false);
                GraphAccessToken = (string)token["access_token"];
                m_graphExpires = DateTime.UtcNow.AddSeconds((int)token["expires_in"]);
            }
            return GraphAccessToken;
        }

        internal async Task EnsureValidAsync(CancellationToken ct)
        {
            if (Method == EmjAuthorizationMethod.WorkOrSchool && m_expires < DateTime.UtcNow.AddMinutes(1))
                await RefreshAccessTokenAsync(ct).ConfigureAwait(false);
        }

        void SetTokens(JObject token)
        {
            AccessToken = (string)token["access_token"];
            RefreshToken = (string)token["refresh_token"] ?? RefreshToken;
            m_expires = DateTime.UtcNow.AddSeconds((int)token["expires_in"]);
        }

        async Task<JObject> RequestTokenAsync(Dictionary<string, string> form, CancellationToken ct)
        {
            form["client_id"] = ClientId;
            using (var client = IO.GetNonAuthorizedHttpClient())
            using (var response = await client.PostAsync(TokenUri, new FormUrlEncodedContent(form), ct).ConfigureAwait(false))
            {
                var token = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (!response.IsSuccessStatusCode)
                    throw new UnauthorizedAccessException("Sign-in failed: " + token["error"]);
                return token;
            }
        }
    }

    // The authorizations of the hosts signed in to, kept for the process.
    public static class AuthorizationsManager
    {
        static readonly Dictionary<string, Authorization> s_authorizations = new Dictionary<string, Authorization>();

        static string Key(Uri site) => site.GetLeftPart(UriPartial.Authority).ToLowerInvariant();

        internal static Authorization Find(Uri site)
        {
            lock (s_authorizations)
                return s_authorizations.TryGetValue(Key(site), out var auth) ? auth : null;
        }

        internal static void Add(Uri site, Authorization auth)
        {
            lock (s_authorizations)
                s_authorizations[Key(site)] = auth;
        }

        // The stand-in has one client app a host, so both kinds of removal forget the host's tokens.
        public static void RemoveAuthorization(Uri siteUri, bool allClientApps)
        {
            lock (s_authorizations)
                s_authorizations.Remove(Key(siteUri));
        }

        // Uploads go through Microsoft Graph when the application setting O365Comm.UseMsGraph is true.
        public static bool IsUseMsGraph() => bool.TryParse(ConfigurationManager.AppSettings["O365Comm.UseMsGraph"], out bool use) && use;
    }

    public static class IO
    {
        public static HttpClient GetHttpClient(Authorization auth)
        {
            var client = GetNonAuthorizedHttpClient();
            if (!string.IsNullOrEmpty(auth?.AccessToken))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            return client;
        }

        public static HttpClient GetNonAuthorizedHttpClient() => new HttpClient(new HttpClientHandler { UseDefaultCredentials = true });

        public static async Task<HttpClient> GetHttpClientAsync(Authorization auth, CancellationToken ct)
        {
            if (auth != null)
                await auth.EnsureValidAsync(ct).ConfigureAwait(false);
            return GetHttpClient(auth);
        }

        // One REST call: the JSON answer, or the server's error as an SPException.
        internal static async Task<JObject> SendAsync(Authorization auth, HttpMethod method, Uri uri, HttpContent content, CancellationToken ct)
        {
            using (var client = await GetHttpClientAsync(auth, ct).ConfigureAwait(false))
            using (var request = new HttpRequestMessage(method, uri) { Content = content })
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using (var response = await client.SendAsync(request, ct).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw ToException(response, text);
                    return string.IsNullOrEmpty(text) ? new JObject() : JObject.Parse(text);
                }
            }
        }

        internal static JObject Send(Authorization auth, HttpMethod method, Uri uri, HttpContent content = null) =>
            Task.Run(() => SendAsync(auth, method, uri, content, CancellationToken.None)).GetAwaiter().GetResult();

        internal static Exception ToException(HttpResponseMessage response, string text)
        {
            JToken error = null;
            try
            {
                error = JObject.Parse(text)["error"];
            }
            catch (JsonException)
            {
            }
            string code = (string)error?["code"];
            string message = (string)error?["message"]?["value"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
            return code != null && int.TryParse(code.Split(',').First(), out int spCode)
                ? new SPException(spCode, message)
                : (Exception)new HttpRequestException(message);
        }
    }

    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> GetAsync(this HttpClient client, Uri uri, Action<HttpRequestMessage> configure, CancellationToken ct)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            configure?.Invoke(request);
            return client.SendAsync(request, ct);
        }
    }
}
