using System;
using System.Collections.Generic;
using System.Linq;
using Elnerex.Wildcat.RestClient.Properties;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// A Jira issue as search and issue return it, or as JiraIssueFieldMapping rebuilds it from an
    /// edited topic. Fields holds the fields that were present, by id.
    /// </summary>
    public class JiraIssue
    {
        public string Id { get; internal set; } = string.Empty;

        public string Key { get; internal set; } = string.Empty;

        public string Summary { get; internal set; } = string.Empty;

        /// <summary>
        /// HTML when Jira rendered it, else the stored text.
        /// </summary>
        public string Description { get; internal set; } = string.Empty;

        /// <summary>
        /// The id of the Jira priority, 0 when the issue has none.
        /// </summary>
        public int Priority { get; internal set; }

        /// <summary>
        /// The name of the status.
        /// </summary>
        public string Status { get; internal set; } = string.Empty;

        /// <summary>
        /// An empty account when the issue is unassigned.
        /// </summary>
        public JiraAccount Assignee { get; internal set; } = new JiraAccount();

        public IEnumerable<JiraComment> Comments { get; internal set; } = Enumerable.Empty<JiraComment>();

        public IDictionary<string, JiraField> Fields { get; } = new Dictionary<string, JiraField>();

        /// <summary>
        /// The fields the user may edit, by id; null when the issue was read without editmeta.
        /// </summary>
        public IDictionary<string, JiraFieldEditMetadata> EditMetadata { get; internal set; }

        public IEnumerable<JiraIssueLink> LinkedIssues { get; internal set; } = Enumerable.Empty<JiraIssueLink>();

        /// <summary>
        /// The transitions open to the issue from its status (expand=transitions).
        /// </summary>
        internal IEnumerable<JObject> Transitions { get; set; } = Enumerable.Empty<JObject>();

        /// <summary>
        /// The display texts of a field's value, one for each element of a multi-valued field.
        /// </summary>
        public IEnumerable<string> GetFieldGroupValues(string fieldId)
        {
            if (!Fields.TryGetValue(fieldId, out var field))
            {
                return Enumerable.Empty<string>();
            }
            var values = field.Value as JArray ?? (IEnumerable<JToken>)new[] { field.Value };
            return values
                .Select(v => v is JObject o ? JiraIssueUtilities.Text(o[JiraApi.DisplayName] ?? o[JiraApi.Name] ?? o[JiraApi.Value]) : JiraIssueUtilities.Text(v))
                .Where(v => v != null)
                .ToList();
        }

        /// <summary>
        /// The PUT body that brings priority and assignee of the original issue to those of the
        /// changed one, for the fields the changed issue holds; empty when nothing changes. The
        /// assignee goes by accountId on Cloud and by user name on Data Center.
        /// </summary>
        public static JObject BuildUpdateIssueJson(JiraIssue original, JiraIssue changed, EmjRemoteConnectionType connectionType)
        {
            var fields = new JObject();

            if (changed.Fields.ContainsKey(JiraApi.Priority) && changed.Priority != original.Priority)
            {
                if (changed.Priority == 0)
                {
                    throw new InvalidOperationException(Resources.ErrorJiraInvalidNonPriority);
                }
                // The original issue's edit metadata lists the priorities the issue may take.
                if (original.Fields.TryGetValue(JiraApi.Priority, out var priorityField) && priorityField.AllowedValues.Any()
                    && !priorityField.AllowedValues.Any(v => JiraIssueUtilities.Text((v.Value as JObject)?[JiraApi.Id]) == changed.Priority.ToString()))
                {
                    throw new InvalidOperationException(Resources.ErrorJiraInvalidPriorityValue);
                }
                fields[JiraApi.Priority] = new JObject { { JiraApi.Id, changed.Priority.ToString() } };
            }

            var assignee = changed.Assignee;
            if (changed.Fields.ContainsKey(JiraApi.Assignee) && assignee.Id != original.Assignee.Id)
            {
                // A topic field of text names the assignee without an id: only an unchanged name can
                // be taken.
                if (string.IsNullOrEmpty(assignee.Id) && !string.IsNullOrEmpty(assignee.Name))
                {
                    if (assignee.Name != original.Assignee.Name)
                    {
                        throw new InvalidOperationException(Resources.ErrorJiraIssueData);
                    }
                }
                else
                {
                    fields[JiraApi.Assignee] = string.IsNullOrEmpty(assignee.Id)
                        ? JValue.CreateNull()
                        : new JObject { { connectionType == EmjRemoteConnectionType.Cloud ? JiraApi.AccountId : JiraApi.Name, assignee.Id } };
                }
            }

            return fields.HasValues ? new JObject { { JiraApi.Fields, fields } } : new JObject();
        }

        /// <summary>
        /// The transition body that moves the original issue to the changed issue's status, found
        /// among the original's transitions by target status or transition name; empty when the
        /// status is the same or not given.
        /// </summary>
        public static JObject BuildTransitionIssueJson(JiraIssue original, JiraIssue changed, EmjRemoteConnectionType connectionType)
        {
            var status = changed.Status;
            if (!changed.Fields.ContainsKey(JiraApi.Status) || string.IsNullOrEmpty(status)
                || string.Equals(status, original.Status, StringComparison.OrdinalIgnoreCase))
            {
                return new JObject();
            }

            bool IsNamed(JToken token) => string.Equals(JiraIssueUtilities.Text(token), status, StringComparison.OrdinalIgnoreCase);
            var transition = original.Transitions.FirstOrDefault(t => IsNamed((t[JiraApi.To] as JObject)?[JiraApi.Name]))
                ?? original.Transitions.FirstOrDefault(t => IsNamed(t[JiraApi.Name]));
            if (transition == null)
            {
                throw new InvalidOperationException(string.Format(Resources.ErrorJiraNoTransactionToStatusFormat, status));
            }

            return new JObject { { JiraApi.Transition, new JObject { { JiraApi.Id, transition[JiraApi.Id] } } } };
        }
    }

    /// <summary>
    /// A comment of an issue; the body is HTML when Jira rendered it.
    /// </summary>
    public class JiraComment
    {
        /// <summary>
        /// The author's display name.
        /// </summary>
        public string Author { get; internal set; } = string.Empty;

        public string Body { get; internal set; } = string.Empty;

        public DateTime? Created { get; internal set; }
    }

    /// <summary>
    /// A link of an issue to another issue. Title is the link type's name and DirectionName its
    /// wording in the link's direction, such as "blocks" or "is blocked by".
    /// </summary>
    public class JiraIssueLink
    {
        public enum DirectionType
        {
            Inward,
            Outward
        }

        public string Id { get; internal set; } = string.Empty;

        public string Title { get; internal set; } = string.Empty;

        public DirectionType Direction { get; internal set; }

        public string DirectionName { get; internal set; } = string.Empty;

        public JiraIssue LinkedIssue { get; internal set; } = new JiraIssue();
    }
}
