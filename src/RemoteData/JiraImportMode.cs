/*
 * Jira import modes. StringEnumConverter makes Json.NET write them by name ("Connection", "Query")
 * instead of as 0 and 1.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum JiraImportMode
    {
        Connection,
        Query
    }
}
