using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// A Jira user. Id is the accountId on Cloud and the user name on Data Center, the names by which
    /// each takes a user back, for instance as an assignee.
    /// </summary>
    public class JiraAccount
    {
        public string Id { get; internal set; } = string.Empty;

        /// <summary>
        /// The display name.
        /// </summary>
        public string Name { get; internal set; } = string.Empty;

        public string Email { get; internal set; } = string.Empty;
    }

    internal static class JiraAccountUtilities
    {
        /// <summary>
        /// Reads a Jira user object. Data Center users without a name fall back to their key.
        /// </summary>
        internal static JiraAccount Deserialize(JObject user)
        {
            return new JiraAccount
            {
                Id = (string)user[JiraApi.AccountId] ?? (string)user[JiraApi.Name] ?? (string)user[JiraApi.Key] ?? string.Empty,
                Name = (string)user[JiraApi.DisplayName] ?? string.Empty,
                Email = (string)user[JiraApi.EmailAddress] ?? string.Empty
            };
        }
    }
}
