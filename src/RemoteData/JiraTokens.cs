using System;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// OAuth 2.0 tokens of a Jira site. The expiry is kept as an absolute UTC time, so the tokens
    /// stay meaningful when stored in the client settings and read back later.
    /// </summary>
    [DataContract]
    public class JiraTokens
    {
        [DataMember(Name = "accessToken")]
        public string AccessToken { get; private set; } = string.Empty;

        [DataMember(Name = "refreshToken")]
        public string RefreshToken { get; private set; } = string.Empty;

        [DataMember(Name = "expiresAt")]
        public DateTime ExpiresAt { get; private set; } = DateTime.MinValue;

        public bool HasRefreshToken => !string.IsNullOrEmpty(RefreshToken);

        /// <summary>
        /// An access token that is present and not yet expired.
        /// </summary>
        public bool IsAccessTokenValid => !string.IsNullOrEmpty(AccessToken) && DateTime.UtcNow < ExpiresAt.ToUniversalTime();

        [IgnoreDataMember]
        public static JiraTokens Empty => new JiraTokens();

        /// <summary>
        /// Reads the answer of an OAuth token endpoint. expires_in counts seconds from now; an answer
        /// without it gives an access token that does not expire.
        /// </summary>
        public static JiraTokens CreateTokensFromAuthResponce(JObject authResponse)
        {
            var expiresIn = authResponse?[JiraApi.ExpiresIn]?.ToObject<double?>();
            return new JiraTokens
            {
                AccessToken = (string)authResponse?[JiraApi.AccessToken] ?? string.Empty,
                RefreshToken = (string)authResponse?[JiraApi.RefreshToken] ?? string.Empty,
                ExpiresAt = expiresIn.HasValue ? DateTime.UtcNow.AddSeconds(expiresIn.Value) : DateTime.MaxValue
            };
        }
    }
}
