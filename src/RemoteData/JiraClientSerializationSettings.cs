/*
 * Converts a Jira client's stored state to and from a JObject through Json.NET, which reads the
 * DataContract and DataMember names, so only the three marked members are written, under the keys
 * "tokens", "resource" and "queries". Each setter swaps null for an empty token set, resource or
 * list, and the field initializers cover members that are absent from the JSON.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// The stored state of a Jira client (IRemoteDataClient.Settings): tokens, site and queries.
    /// Missing or null parts read back as empty ones, never as null.
    /// </summary>
    [DataContract]
    public class JiraClientSerializationSettings
    {
        [DataMember(Name = "tokens")]
        public JiraTokens Tokens
        {
            get => m_tokens;
            // A JSON null for "tokens" lands here during ToObject and becomes JiraTokens.Empty.
            set => m_tokens = value ?? JiraTokens.Empty;
        }

        [DataMember(Name = "resource")]
        public JiraResource Resource
        {
            get => m_resource;
            set => m_resource = value ?? JiraResource.Empty;
        }

        [DataMember(Name = "queries")]
        public List<JiraQuery> Queries
        {
            get => m_queries;
            set => m_queries = value ?? new List<JiraQuery>();
        }

        public JObject Serialize()
        {
            return JObject.FromObject(this);
        }

        public static JiraClientSerializationSettings Deserialize(JObject settings)
        {
            // A null settings object, for example a client created with no stored state, gives a
            // new instance whose three parts are empty.
            return settings?.ToObject<JiraClientSerializationSettings>() ?? new JiraClientSerializationSettings();
        }

        private JiraTokens m_tokens = JiraTokens.Empty;
        private JiraResource m_resource = JiraResource.Empty;
        private List<JiraQuery> m_queries = new List<JiraQuery>();
    }
}
