using System;
using System.Linq;
using Elnerex.Wildcat.RestClient.Properties;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Maps an edited topic back to a Jira issue: the reverse of JiraTopicFieldMapping.TranslateIssue
    /// for what editing an item can change.
    /// </summary>
    internal static class JiraIssueFieldMapping
    {
        /// <summary>
        /// Rebuilds the issue id and, from the topic fields whose id is priority, assignee or status,
        /// in whatever topic section they were mapped to, the values that can be written back. Only
        /// the fields found go into the issue's Fields; a field with no value clears the value.
        /// </summary>
        /// <param name="topic">Topic object as TranslateIssue built it and the host edited it</param>
        /// <returns>Issue with the topic's values</returns>
        internal static JiraIssue TranslateTopic(JObject topic)
        {
            var issue = new JiraIssue { Id = JiraIssueUtilities.Text(topic?[RemoteDataConstants.Id]) ?? string.Empty };
            if (string.IsNullOrEmpty(issue.Id))
            {
                throw new InvalidOperationException(Resources.ErrorJiraIssueData);
            }

            var topicFields = topic.Properties().Select(p => p.Value).OfType<JArray>().SelectMany(a => a.OfType<JObject>());
            foreach (var topicField in topicFields)
            {
                var fieldId = JiraIssueUtilities.Text(topicField[RemoteDataConstants.Id]);
                if (fieldId == null || issue.Fields.ContainsKey(fieldId))
                {
                    continue;
                }

                // Resources and icons are objects; tags, texts, properties and priorities are values.
                var value = (topicField[RemoteDataConstants.Values] as JArray)?.FirstOrDefault();
                var valueObject = value as JObject;
                switch (fieldId)
                {
                    case JiraApi.Priority:
                        var priorityText = JiraIssueUtilities.Text(value);
                        var priority = 0;
                        if (!string.IsNullOrEmpty(priorityText) && !int.TryParse(priorityText, out priority))
                        {
                            throw new InvalidOperationException(Resources.ErrorJiraInvalidPriorityValue);
                        }
                        issue.Priority = priority;
                        break;
                    case JiraApi.Assignee:
                        issue.Assignee = new JiraAccount
                        {
                            Id = JiraIssueUtilities.Text(valueObject?[RemoteDataConstants.Id]) ?? string.Empty,
                            Name = JiraIssueUtilities.Text(valueObject?[RemoteDataConstants.Name]) ?? JiraIssueUtilities.Text(value) ?? string.Empty
                        };
                        break;
                    case JiraApi.Status:
                        issue.Status = JiraIssueUtilities.Text(valueObject?[RemoteDataConstants.Text] ?? valueObject?[RemoteDataConstants.Name])
                            ?? JiraIssueUtilities.Text(value) ?? string.Empty;
                        break;
                    default:
                        continue;
                }
                issue.Fields[fieldId] = new JiraField(fieldId, JiraIssueUtilities.Text(topicField[RemoteDataConstants.Name]) ?? fieldId) { Value = value };
            }

            return issue;
        }
    }
}
