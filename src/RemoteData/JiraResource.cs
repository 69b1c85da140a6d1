/*
 * Describes a Jira site as a serializable data contract with camel-case member names. A helper
 * derives a URL-safe identifier for an on-premises site from its address. The same address always
 * yields the same id, whatever letter case it is written in.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using Elnerex.IO.Utilities.Converters;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    [DataContract]
    public class JiraResource
    {
        [DataMember(Name = "connectionType")]
        public EmjRemoteConnectionType ConnectionType { get; set; }

        /// <summary>
        /// The string and array defaults keep newly constructed instances free of nulls.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; } = string.Empty;

        [DataMember(Name = "name")]
        public string Name { get; set; } = string.Empty;

        [DataMember(Name = "url")]
        public string Url { get; set; } = string.Empty;

        [DataMember(Name = "avatarUrl")]
        public string AvatarUrl { get; set; } = string.Empty;

        [DataMember(Name = "scopes")]
        public string[] Scopes { get; set; } = Array.Empty<string>();

        [DataMember(Name = "clientId")]
        public string ClientId { get; set; } = string.Empty;

        [DataMember(Name = "clientSecret")]
        public string ClientSecret { get; set; } = string.Empty;
        
        /// <summary>
        /// Builds a fresh instance on every read, so no caller can alter a shared empty object. It
        /// is excluded from serialization.
        /// </summary>
        [IgnoreDataMember]
        public static JiraResource Empty => new JiraResource();
    }

    public static class JiraResourceUtilities
    {
        public static string BuildOnPremisesId(string siteUri)
        {
            // A relative or malformed address throws UriFormatException here.
            Uri uri = new Uri(siteUri);
            string rslt = uri.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.Port, UriFormat.UriEscaped).ToLower();
            // The UTF-8 bytes go through the RFC 4648 section 5 helper, which is the URL- and
            // filename-safe base64 alphabet.
            rslt = Base64.ToRFC4648Section5(Encoding.UTF8.GetBytes(rslt));
            return rslt;
        }
    }
}
