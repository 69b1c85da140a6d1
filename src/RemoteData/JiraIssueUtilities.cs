/*
 * Turns Jira's issue JSON into JiraIssue objects, preferring rendered HTML over stored text
 * wherever Jira supplied a non-empty rendered value. Deserialize reads the fields, renderedFields,
 * editmeta and transitions blocks once. It fills the scalar properties, then the comments and
 * links, recursing once per linked issue. Last it builds one JiraField per non-null field. Text
 * and Rendered read single tokens and return null instead of throwing, so each value can fall back
 * through a `??` chain to an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    internal static class JiraIssueUtilities
    {
        /// <summary>
        /// Reads an issue of a search or issue answer, with the expansions renderedFields, names,
        /// editmeta and transitions where present. Fields without a value are left out of Fields.
        /// </summary>
        /// <param name="issue">Issue object</param>
        /// <param name="names">Display names of the fields by id; may be null</param>
        internal static JiraIssue Deserialize(JToken issue, JObject names)
        {
            // A missing or non-object fields block becomes an empty object, so the indexers below
            // give null rather than throwing.
            var fields = issue[JiraApi.Fields] as JObject ?? new JObject();
            var renderedFields = issue[JiraApi.RenderedFields] as JObject;
            var editFields = (issue[JiraApi.EditMetadata] as JObject)?[JiraApi.Fields] as JObject;
            // Kept as a list because it is used twice: stored on the issue and reused as the
            // allowed values of the status field.
            var transitions = (issue[JiraApi.Transitions] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

            var result = new JiraIssue
            {
                Id = Text(issue[JiraApi.Id]) ?? string.Empty,
                Key = Text(issue[JiraApi.Key]) ?? string.Empty,
                Summary = Text(fields[JiraApi.Summary]) ?? string.Empty,
                Description = Rendered(renderedFields?[JiraApi.Description]) ?? Text(fields[JiraApi.Description]) ?? string.Empty,
                Priority = int.TryParse(Text((fields[JiraApi.Priority] as JObject)?[JiraApi.Id]), out var priority) ? priority : 0,
                Status = Text((fields[JiraApi.Status] as JObject)?[JiraApi.Name]) ?? string.Empty,
                Assignee = fields[JiraApi.Assignee] is JObject assignee ? JiraAccountUtilities.Deserialize(assignee) : new JiraAccount(),
                EditMetadata = editFields?.Properties().ToDictionary(p => p.Name, p => p.Value.ToObject<JiraFieldEditMetadata>()),
                Transitions = transitions,
            };

            // Rendered comments are matched to stored ones by id, not by position. A comment with
            // no match, or with an empty rendered body, keeps its stored body.
            var renderedComments = (renderedFields?[JiraApi.Comment] as JObject)?[JiraApi.Comments] as JArray;
            result.Comments = ((fields[JiraApi.Comment] as JObject)?[JiraApi.Comments] as JArray)?.OfType<JObject>()
                .Select(c => new JiraComment
                {
                    Author = Text((c[JiraApi.Author] as JObject)?[JiraApi.DisplayName]) ?? string.Empty,
                    Body = Rendered(renderedComments?.OfType<JObject>().FirstOrDefault(r => Text(r[JiraApi.Id]) == Text(c[JiraApi.Id]))?[JiraApi.Body])
                        ?? Text(c[JiraApi.Body]) ?? string.Empty,
                    Created = c[JiraApi.Created]?.ToObject<DateTime?>()
                })
                .ToList() ?? new List<JiraComment>();

            // Without an issuelinks array LinkedIssues is an empty list, never null.
            result.LinkedIssues = (fields[JiraApi.Issuelinks] as JArray)?.OfType<JObject>()
                .Select(l =>
                {
                    // The presence of outwardIssue alone decides the direction. Otherwise the link
                    // counts as inward and the other issue is read from inwardIssue, or from an
                    // empty object, giving an issue with empty strings.
                    var outwardIssue = l[JiraApi.OutwardIssue] as JObject;
                    var linkType = l[JiraApi.Type] as JObject;
                    return new JiraIssueLink
                    {
                        Id = Text(l[JiraApi.Id]) ?? string.Empty,
                        Title = Text(linkType?[JiraApi.Name]) ?? string.Empty,
                        Direction = outwardIssue != null ? JiraIssueLink.DirectionType.Outward : JiraIssueLink.DirectionType.Inward,
                        DirectionName = Text(linkType?[outwardIssue != null ? JiraApi.Outward : JiraApi.Inward]) ?? string.Empty,
                        LinkedIssue = Deserialize(outwardIssue ?? l[JiraApi.InwardIssue] as JObject ?? new JObject(), null)
                    };
                })
                .ToList() ?? new List<JiraIssueLink>();

            // Null-valued fields are skipped, so a key in Fields means the issue had a value for
            // it.
            foreach (var property in fields.Properties().Where(p => p.Value.Type != JTokenType.Null))
            {
                // Status takes its choices from the transitions, the other fields from editmeta.
                IEnumerable<JToken> allowedValues = property.Name == JiraApi.Status
                    ? transitions.Select(t => t[JiraApi.To])
                    : (editFields?[property.Name] as JObject)?[JiraApi.AllowedValues] as JArray ?? new JArray();
                // With no names map, or no entry for the field, the display name is the field id,
                // as it is for every linked issue.
                result.Fields[property.Name] = new JiraField(property.Name, Text(names?[property.Name]) ?? property.Name)
                {
                    Value = property.Value,
                    RenderedValue = Rendered(renderedFields?[property.Name]),
                    AllowedValues = allowedValues.Where(v => v != null).Select(v => new JiraFieldValue { Value = v }).ToList()
                };
            }

            return result;
        }

        /// <summary>
        /// The text of a simple value; null for a missing, null or structured token.
        /// </summary>
        internal static string Text(JToken token)
        {
            // The string conversion gives the text of numbers and booleans too, and null for a
            // JSON null value.
            return token is JValue value ? (string)value : null;
        }

        /// <summary>
        /// A rendered value when Jira gave a non-empty one.
        /// </summary>
        private static string Rendered(JToken token)
        {
            // An empty rendered string counts as absent, so callers fall back to the stored text.
            var text = Text(token);
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}
