using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// A field of Jira's field list (GET field) and the import rules for it: which topic fields it
    /// may go to, whether it is mapped or suggested for grouping by default, and whether edits of it
    /// go back to Jira.
    /// </summary>
    [DataContract]
    public class JiraFieldDescription : JiraObservableModel
    {
        [DataMember(Name = "id")]
        public string Id { get; private set; } = string.Empty;

        [DataMember(Name = "key")]
        public string Key { get; private set; } = string.Empty;

        [DataMember(Name = "name")]
        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// Null for fields without a schema, such as issuekey.
        /// </summary>
        [DataMember(Name = "schema")]
        public JiraFieldSchema Schema { get; private set; }

        public bool CanBeMapped => TopicFields.Any();

        /// <summary>
        /// Fields whose values are names (users, statuses, versions, labels...) can group the issues.
        /// </summary>
        public bool CanGroupBy => CanBeMapped && (IsGroupSuggested || (!c_buildInFields.ContainsKey(Id)
            && (c_namedValueTypes.Contains(ValueType) || (Schema.IsArrayType && ValueType == c_string))));

        public bool IsGroupSuggested => GroupSuggestedOrder > 0;

        public int GroupSuggestedOrder => c_buildInFields.TryGetValue(Id, out var builtIn) ? builtIn.GroupOrder : 0;

        public bool IsMappedByDefault => MappedByDefaultOrder > 0;

        public int MappedByDefaultOrder => c_buildInFields.TryGetValue(Id, out var builtIn) ? builtIn.MappedOrder : 0;

        public TopicField TopicFieldDefault => TopicFields.FirstOrDefault();

        public ObservableCollection<TopicField> TopicFieldOptionsDefault => new ObservableCollection<TopicField>(TopicFields);

        /// <summary>
        /// Only the fields that editing an item writes back: priority and assignee by an update,
        /// status by a transition.
        /// </summary>
        public bool IsEditable => Id == JiraApi.Priority || Id == JiraApi.Assignee;

        public bool IsTransition => Id == JiraApi.Status;

        public bool IsAllowedValuesEnabled => IsEditable || IsTransition;

        /// <summary>
        /// The default topic field of a field that the translation treats by id, else null.
        /// </summary>
        public static TopicField? GetBuildInTopicFieldDefault(string fieldId)
        {
            return c_buildInFields.TryGetValue(fieldId ?? string.Empty, out var builtIn) ? builtIn.Options[0] : (TopicField?)null;
        }

        /// <summary>
        /// Type of the value, or of the elements of an array.
        /// </summary>
        private string ValueType => Schema?.IsArrayType == true ? Schema.Items : Schema?.Type;

        /// <summary>
        /// The topic fields the field may go to, the default first. The values of each topic field
        /// must be readable by JiraTopicFieldMapping: names for tags, iconUrl for icons, dates for
        /// dates.
        /// </summary>
        private TopicField[] TopicFields
        {
            get
            {
                if (c_buildInFields.TryGetValue(Id, out var builtIn))
                {
                    return builtIn.Options;
                }
                switch (ValueType)
                {
                    case c_string:
                        return Schema.IsArrayType
                            ? new[] { TopicField.Tag, TopicField.PropertyText }
                            : new[] { TopicField.PropertyText, TopicField.Text, TopicField.Tag, TopicField.Notes };
                    case "number":
                        return new[] { TopicField.PropertyNumber };
                    case "date":
                        return new[] { TopicField.PropertyDate, TopicField.StartDate, TopicField.DueDate };
                    case "datetime":
                        return new[] { TopicField.PropertyDateTime, TopicField.PropertyDate, TopicField.StartDate, TopicField.DueDate };
                    case "user":
                        return new[] { TopicField.Resource, TopicField.Tag, TopicField.PropertyText };
                    case "issuetype":
                        return new[] { TopicField.Icon, TopicField.Tag, TopicField.PropertyText };
                    default:
                        return c_namedValueTypes.Contains(ValueType)
                            ? new[] { TopicField.Tag, TopicField.PropertyText }
                            : Array.Empty<TopicField>();
                }
            }
        }

        private const string c_string = "string";

        /// <summary>
        /// Schema types whose values are objects with a name.
        /// </summary>
        private static readonly string[] c_namedValueTypes =
        {
            "user", "issuetype", "priority", "status", "resolution", "project", "version", "component", "group", "securitylevel"
        };

        /// <summary>
        /// Fields that JiraTopicFieldMapping builds from the issue's own members, and status. Orders
        /// start at 1; 0 means not mapped or not suggested by default.
        /// </summary>
        private static readonly Dictionary<string, (TopicField[] Options, int MappedOrder, int GroupOrder)> c_buildInFields =
            new Dictionary<string, (TopicField[], int, int)>
            {
                { JiraApi.Summary, (new[] { TopicField.Text, TopicField.PropertyText, TopicField.Notes }, 1, 0) },
                { JiraApi.IssueKey, (new[] { TopicField.Hyperlink, TopicField.PropertyText, TopicField.Text, TopicField.Tag }, 2, 0) },
                { JiraApi.Description, (new[] { TopicField.Notes }, 3, 0) },
                { JiraApi.Priority, (new[] { TopicField.Priority }, 4, 2) },
                { JiraApi.Assignee, (new[] { TopicField.Resource, TopicField.Tag, TopicField.PropertyText, TopicField.Text }, 5, 3) },
                { JiraApi.Status, (new[] { TopicField.Tag, TopicField.Icon, TopicField.PropertyText, TopicField.Text }, 6, 1) },
                { JiraApi.Comment, (new[] { TopicField.Comments, TopicField.Notes }, 0, 0) },
            };
    }

    /// <summary>
    /// The schema of a Jira field: the value type and, for arrays, the element type.
    /// </summary>
    [DataContract]
    public class JiraFieldSchema
    {
        [DataMember(Name = "type")]
        public string Type { get; private set; } = string.Empty;

        [DataMember(Name = "items")]
        public string Items { get; private set; } = string.Empty;

        public bool IsArrayType => Type == "array";
    }
}
