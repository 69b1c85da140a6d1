using System.Runtime.Serialization;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// A Jira object offered for choice by id and name: a project, filter, group or filter column.
    /// </summary>
    [DataContract]
    public class JiraItem
    {
        [DataMember(Name = "id")]
        public string Id { get; set; } = string.Empty;

        [DataMember(Name = "name")]
        public string Name { get; set; } = string.Empty;
    }
}
