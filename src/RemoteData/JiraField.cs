using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// A field value as Jira returns it, with its HTML form from renderedFields when there is one.
    /// </summary>
    public class JiraFieldValue
    {
        public JToken Value { get; set; }

        public string RenderedValue { get; internal set; }

        public bool HasRenderedValue => !string.IsNullOrEmpty(RenderedValue);

        /// <summary>
        /// The iconUrl of the value, or of its first element: priorities, statuses and issue types
        /// carry one.
        /// </summary>
        public string IconUrl => (string)((((Value as JArray)?.FirstOrDefault() ?? Value) as JObject)?[JiraApi.IconUrl]) ?? string.Empty;
    }

    /// <summary>
    /// A field of an issue with its display name and the values the user may choose from.
    /// </summary>
    public class JiraField : JiraFieldValue
    {
        public JiraField(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public IEnumerable<JiraFieldValue> AllowedValues { get; internal set; } = Enumerable.Empty<JiraFieldValue>();
    }

    /// <summary>
    /// One entry of an issue's editmeta.fields: present when the user may edit the field.
    /// </summary>
    [DataContract]
    public class JiraFieldEditMetadata
    {
        [DataMember(Name = "allowedValues")]
        public JArray AllowedValues { get; private set; } = new JArray();
    }
}
