/*
 * Turns a Jira issue into a topic JSON object. TranslateIssue passes each field mapping to
 * MapIssueFieldToTopicField, which gets the source value in one of two ways: from a typed issue
 * member (assignee, summary, description, priority, issuekey, comment) or from the issue's Fields
 * dictionary. It then builds a field object with id, name, readOnly, multipleValues, type, values
 * and allowedValues, and TranslateIssue files it into one array per topic section. AddIssueCount
 * and AddIssueLink are called separately on an already built topic and create their target array
 * if it is not there yet. The MapFieldTo* helpers share one reduction scheme: arrays are flattened
 * or cut to their first element, objects are reduced to "name"/"displayName" (plus a few extra
 * keys), and plain values are read natively or parsed from strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Elnerex.IO.Utilities;
using Elnerex.Wildcat.RestClient.Properties;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Maps Jira fields to Elnerex topic fields
    /// </summary>
    internal static class JiraTopicFieldMapping
    {
        /// <summary>
        /// Translate an issues to a topic object
        /// </summary>
        /// <param name="issue">Jira issue</param>
        /// <param name="fieldMappings">Field maps for the topic</param>
        /// <param name="fieldDescriptions">Known field descriptions</param>
        /// <param name="baseUrl">Jira URL</param>
        /// <returns>Elnerex compatible topic object</returns>
        internal static JObject TranslateIssue(
            JiraIssue issue, 
            IEnumerable<JiraQueryFieldMapping> fieldMappings, 
            IEnumerable<JiraFieldDescription> fieldDescriptions, 
            string baseUrl)
        {
            // Each section array stays null until a mapping yields a value for it, and null later
            // means "leave this key out of the topic".
            var topicResourcesArray = (JArray)null;
            var topicPropertiesArray = (JArray)null;
            var topicTagsArray = (JArray)null;
            var topicIconsArray = (JArray)null;
            var topicHyperlinksArray = (JArray)null;
            // No case in the loop below assigns this array, so "relationships" never comes from a
            // field mapping here; AddIssueLink can add it afterwards.
            var topicRelationshipsArray = (JArray)null;
            var topicCommentsArray = (JArray)null;
            var topicStartDateArray = (JArray)null;
            var topicDueDateArray = (JArray)null;
            var topicTextArray = (JArray)null;
            var topicNotesArray = (JArray)null;
            var topicPriorityArray = (JArray)null;

            // Mappings are applied in order, so several mappings that target the same topic field
            // add entries to the same array in mapping order.
            foreach (var mapping in fieldMappings)
            {
                // Is this a source property mapping?
                var topicField = MapIssueFieldToTopicField(mapping, issue, fieldDescriptions, baseUrl);
                // Null means the issue lacks the field, or the field produced no values for the
                // requested topic field.
                if (topicField == null)
                {
                    continue;
                }

                // What do we do with this source field?
                switch (mapping.TopicField)
                {
                    // A TopicField value not listed in this switch matches no case, so its mapped
                    // field object is built and then discarded.
                    case TopicField.Text:
                        topicTextArray = topicTextArray ?? new JArray();
                        topicTextArray.Add(topicField);
                        break;
                    case TopicField.Tag:
                        topicTagsArray = topicTagsArray ?? new JArray();
                        topicTagsArray.Add(topicField);
                        break;
                    case TopicField.Icon:
                        topicIconsArray = topicIconsArray ?? new JArray();
                        topicIconsArray.Add(topicField);
                        break;
                    case TopicField.Hyperlink:
                        topicHyperlinksArray = topicHyperlinksArray ?? new JArray();
                        topicHyperlinksArray.Add(topicField);
                        break;
                    case TopicField.Comments:
                        topicCommentsArray = topicCommentsArray ?? new JArray();
                        topicCommentsArray.Add(topicField);
                        break;
                    // All four property kinds share the "properties" array. They differ only by
                    // the "type" that MapIssueFieldToTopicField wrote into each object.
                    case TopicField.PropertyText:
                    case TopicField.PropertyDate:
                    case TopicField.PropertyDateTime:
                    case TopicField.PropertyNumber:
                        topicPropertiesArray = topicPropertiesArray ?? new JArray();
                        topicPropertiesArray.Add(topicField);
                        break;
                    case TopicField.Priority:
                        topicPriorityArray = topicPriorityArray ?? new JArray();
                        topicPriorityArray.Add(topicField);
                        break;
                    case TopicField.StartDate:
                        topicStartDateArray = topicStartDateArray ?? new JArray();
                        topicStartDateArray.Add(topicField);
                        break;
                    case TopicField.DueDate:
                        topicDueDateArray = topicDueDateArray ?? new JArray();
                        topicDueDateArray.Add(topicField);
                        break;
                    case TopicField.Resource:
                        topicResourcesArray = topicResourcesArray ?? new JArray();
                        topicResourcesArray.Add(topicField);
                        break;
                    case TopicField.Notes:
                        topicNotesArray = topicNotesArray ?? new JArray();
                        topicNotesArray.Add(topicField);
                        break;
                }
            }

            // Build standard topic properties
            var topicObject = new JObject()
            {
                { "id", issue.Id },
            };

            // Each section array is paired with its output key. Dropping null arrays means the
            // topic holds "id" plus only the sections that received at least one entry.
            new Dictionary<string, JArray>()
                {
                    { "text", topicTextArray },
                    { "tags", topicTagsArray },
                    { "icons", topicIconsArray },
                    { "links", topicHyperlinksArray },
                    { "relationships", topicRelationshipsArray },
                    { "properties", topicPropertiesArray },
                    { "priority", topicPriorityArray },
                    { "startDate", topicStartDateArray },
                    { "dueDate", topicDueDateArray },
                    { "resources", topicResourcesArray },
                    { "notesHtml", topicNotesArray },
                    { "comments", topicCommentsArray },
                }
                .Where(kvp => kvp.Value != null)
                .ForEach(kvp => topicObject.Add(kvp.Key, kvp.Value));

            // Example: a summary→Text mapping and a priority→Priority mapping give an object with
            // "id", a one-item "text" array and a one-item "priority" array, and no other keys.
            return topicObject;
        }

        /// <summary>
        /// Add an issue count to a topic object
        /// </summary>
        /// <param name="topicObject">Topic</param>
        /// <param name="issueCountType">Type of count to be added</param>
        /// <param name="issueCount">Number of issues</param>
        internal static void AddIssueCount(JObject topicObject, JiraQueryIssuesCount issueCountType, int issueCount)
        {
            // Only the Property style writes anything. Any other JiraQueryIssuesCount value
            // matches no case and leaves the topic unchanged.
            switch (issueCountType)
            {
                // The count becomes a read-only number property with the fixed id "resultCount"
                // and exactly one value, the count passed in.
                case JiraQueryIssuesCount.Property:
                    // Add actual count value to the root issues
                    var issueCountProperty = new JObject()
                    {
                        { "id", "resultCount" },
                        { "name", Resources.JiraCountPropertyName },
                        { "readOnly", true },
                        { "type", "number" },
                        { "values", new JArray() { issueCount } },
                    };
                    // TranslateIssue leaves out "properties" when no property mapping produced a
                    // value, so the array is created here on demand. If the key holds something
                    // other than an array, the "as" cast yields null and nothing is added.
                    if (!topicObject.ContainsKey("properties"))
                    {
                        topicObject["properties"] = new JArray();
                    }
                    (topicObject["properties"] as JArray)?.Add(issueCountProperty);
                    break;
            }
        }

        /// <summary>
        /// Adds one linked issue to a topic built by TranslateIssue, using one of three styles.
        /// Browse URLs are built as baseUrl + "/browse/" + the linked issue's key.
        /// </summary>
        internal static void AddIssueLink(JObject topicObject, JiraQueryLinkStyle linkedStyle, JiraIssueLink linkedIssue, string baseUrl)
        {
            // A style without a case below leaves the topic unchanged.
            switch (linkedStyle)
            {
                // Hyperlink style: the link title is used as both the field name and the link
                // text, and the URL points at the linked issue's browse page. For example, key
                // ABC-1 gives baseUrl + "/browse/ABC-1".
                case JiraQueryLinkStyle.Hyperlink:
                    var issueLinkHyperlink = new JObject()
                    {
                        { "id", linkedIssue.Id },
                        { "name", linkedIssue.Title },
                        { "readOnly", true },
                        { "type", "string" },
                        { "values", new JArray()
                            {
                                new JObject
                                {
                                    { "text", linkedIssue.Title },
                                    { "url", $"{baseUrl}/browse/{linkedIssue.LinkedIssue.Key}" },
                                },
                            }
                        },
                    };
                    // The links array is created on demand, as in AddIssueCount, because
                    // TranslateIssue omits "links" when no hyperlink mapping matched.
                    if (!topicObject.ContainsKey("links"))
                    {
                        topicObject["links"] = new JArray();
                    }
                    (topicObject["links"] as JArray)?.Add(issueLinkHyperlink);
                    break;
                // Relationship style carries the linked issue's Id, the same value TranslateIssue
                // uses as a topic "id", so the relationship points at that issue's topic.
                case JiraQueryLinkStyle.Relationship:
                    // Only outward links are written. Inward links, or any other direction, leave
                    // the topic unchanged.
                    if (linkedIssue.Direction != JiraIssueLink.DirectionType.Outward)
                    {
                        break;
                    }
                    // The single value pairs the target issue id with the direction name, which
                    // serves as the relationship label.
                    var issueLinkRelationship = new JObject()
                    {
                        { "id", linkedIssue.Id },
                        { "name", linkedIssue.Title },
                        { "readOnly", true },
                        { "type", "string" },
                        { "values", new JArray()
                            {
                                new JObject
                                {
                                    { "id", linkedIssue.LinkedIssue.Id },
                                    { "text", linkedIssue.DirectionName },
                                },
                            }
                        },
                    };
                    // The relationships array is created here, since TranslateIssue never fills
                    // "relationships" from mappings.
                    if (!topicObject.ContainsKey("relationships"))
                    {
                        topicObject["relationships"] = new JArray();
                    }
                    (topicObject["relationships"] as JArray)?.Add(issueLinkRelationship);
                    break;
                // PropertyUrl style: a read-only string property whose only value is the linked
                // issue's browse URL. It lands in the same "properties" array as the mapped
                // properties and the issue count.
                case JiraQueryLinkStyle.PropertyUrl:
                    var issueLinkProperty = new JObject()
                    {
                        { "id", linkedIssue.Id },
                        { "name", linkedIssue.Title },
                        { "readOnly", true },
                        { "type", "string" },
                        { "values", new JArray()
                            {
                                $"{baseUrl}/browse/{linkedIssue.LinkedIssue.Key}",
                            }
                        },
                    };
                    if (!topicObject.ContainsKey("properties"))
                    {
                        topicObject["properties"] = new JArray();
                    }
                    (topicObject["properties"] as JArray)?.Add(issueLinkProperty);
                    break;
            }
        }

        /// <summary>
        /// Map an issue field to a topic field
        /// </summary>
        /// <param name="mapping">Field mapping mappings to topic fields</param>
        /// <param name="issue">Issue field to be mapped</param>
        /// <param name="fieldDescriptions">Field descriptions available</param>
        /// <param name="baseUrl">URL of the Jira instance</param>
        /// <returns>Topic field</returns>
        private static JObject MapIssueFieldToTopicField(JiraQueryFieldMapping mapping, JiraIssue issue, IEnumerable<JiraFieldDescription> fieldDescriptions, string baseUrl)
        {
            // Stays null, and so tells TranslateIssue to skip this mapping, unless a field is
            // found and produces at least one value.
            var topicFieldObject = (JObject)null;

            var field = (JiraField)null;
            // The issue's own browse page. The issuekey value uses it as its url, and notes
            // resolve their relative links against it.
            var issueWebUrl = $"{baseUrl}/browse/{issue.Key}";
            // Marks fields built here from typed issue members instead of taken from issue.Fields.
            // For these, the display name is taken from the matching field description when one
            // exists.
            var isCommonField = false;

            // Some fields are known, so we do not have to include logic for how to map them
            // It's possible that comments will not be included in the fields returned, so
            // we need to check the comments as a potential source property to map
            switch (mapping.FieldId)
            {
                // The assignee is stored as an object with id and name. MapFieldToText then picks
                // the name, and MapFieldToResources picks both id and name.
                case "assignee":
                    field = new JiraField(mapping.FieldId, mapping.FieldId) { Value = new JObject { { "id", issue.Assignee.Id }, { "name", issue.Assignee.Name } } };
                    isCommonField = true;
                    break;
                case "summary":
                    field = new JiraField(mapping.FieldId, mapping.FieldId) { Value = new JValue(issue.Summary) };
                    isCommonField = true;
                    break;
                case "description":
                    field = new JiraField(mapping.FieldId, mapping.FieldId) { Value = new JValue(issue.Description) };
                    isCommonField = true;
                    break;
                case "priority":
                    // The priority is stored as an integer JValue, which MapFieldToPriority reads
                    // back through MapFieldToInt.
                    field = new JiraField(mapping.FieldId, mapping.FieldId) { Value = new JValue((long)issue.Priority) };
                    isCommonField = true;
                    break;
                case "issuekey":
                    // The object carries "url" as well as "name", so a Hyperlink mapping gets its
                    // URL and its text from the same value. For example, key ABC-1 gives text
                    // "ABC-1" and url baseUrl + "/browse/ABC-1".
                    field = new JiraField(mapping.FieldId, mapping.FieldId) { Value = new JObject { { "id", issue.Key }, { "url", issueWebUrl }, { "name", issue.Key } } };
                    isCommonField = true;
                    break;
                case "comment":
                    // Each comment is stored with its author under both "id" and "author", its
                    // body as "name" and its creation time as "date". MapFieldToComments,
                    // MapFieldToNotes and MapFieldToText each read the keys they need from this
                    // one shape.
                    field = new JiraField(mapping.FieldId, mapping.FieldId) { Value = new JArray(issue.Comments.Select(c => new JObject { { "id", c.Author },  { "author", c.Author }, { "name", c.Body }, { "date", c.Created } }).ToArray()) };
                    isCommonField = true;
                    break;
                default:
                    // Try to get the editable field from the issue result
                    issue.Fields.TryGetValue(mapping.FieldId, out field);
                    break;
            }

            if (field != null)
            {
                // A description matches on either its Id or its Key. With no match, every flag
                // below falls back to false.
                var fieldDescription = fieldDescriptions.FirstOrDefault(fd => fd.Id == field.Id || fd.Key == field.Id);
                JiraFieldEditMetadata fieldEditMetadata = null;
                // EditMetadata may be null. The null-conditional call then skips the lookup, and
                // fieldEditMetadata stays null.
                issue.EditMetadata?.TryGetValue(field.Id, out fieldEditMetadata);
                // When edit metadata exists, the field must also appear in it. Example: a
                // description with IsEditable true, but metadata with no entry for this field,
                // gives not editable.
                var isFieldEditable = fieldDescription?.IsEditable == true && (issue.EditMetadata == null || fieldEditMetadata != null);
                // A transition field counts as writable for the readOnly flag and for allowed
                // values, even when it is not editable.
                var isFieldTransition = fieldDescription?.IsTransition ?? false;
                // A field is multivalued only when its description's schema reports an array type.
                // Without a description it is single-valued.
                var isFieldMultivalent = fieldDescription?.Schema?.IsArrayType ?? false;
                // Allowed values are listed only when the description enables them and the user
                // can change the field, by editing or by transition.
                var includeAvailableValues = fieldDescription?.IsAllowedValuesEnabled == true && (isFieldEditable || isFieldTransition);

                // We can sometimes get richer field name information from the field descriptor, so use that if something useful is there, otherwise fall back to the name provided
                var fieldName = isCommonField && fieldDescription != null ? fieldDescription.Name : field.Name;             
                // Common fields take the matched description's name; all others keep field.Name.
                // In both cases the name is then passed with the field id to
                // PrepareFieldNameForUi.
                fieldName = JiraUIUtilities.PrepareFieldNameForUi(fieldName, field.Id);

                // Start building the topic field object for this source field
                topicFieldObject = new JObject()
                {
                    { "id", field.Id },
                    { "name", fieldName },
                    { "readOnly", isFieldEditable == false && isFieldTransition == false },
                    { "multipleValues", isFieldMultivalent },
                    { "type", "string" },
                };
                // "type" starts as "string". The number, date and datetime branches overwrite it
                // only after a value has been extracted.
                var topicValuesArray = new JArray();
                // Stays an empty array unless allowed values are included. It is still written to
                // the output whenever values exist.
                var topicAllowedValuesArray = new JArray();

                // Now map the issue field to the topic object requested
                switch (mapping.TopicField)
                {
                    // Text mapping joins every native text of the field into one newline-separated
                    // value. For example, [{name:"A"},{name:"B"}] becomes "A\nB".
                    case TopicField.Text:
                        var fieldText = MapFieldToText(field, "\n", false);
                        if (!string.IsNullOrEmpty(fieldText))
                        {
                            topicValuesArray.Add(fieldText);
                            if (includeAvailableValues)
                            {
                                // Each allowed value is mapped the same way as the field itself,
                                // and blank results are dropped.
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToText(af, "\n", false)).Where(t => !String.IsNullOrEmpty(t)).ToJArray();
                            }
                        }
                        break;
                    // Tags prefer the rendered value when the field has one. Otherwise each text
                    // from the raw value becomes its own tag, so an array of three names gives
                    // three tags.
                    case TopicField.Tag:
                        var tags = MapFieldToTag(field, true);
                        if (tags.Any())
                        {
                            topicValuesArray.AddRange(tags);
                            if (includeAvailableValues)
                            {
                                // Allowed tag values always use native values, not rendered ones.
                                topicAllowedValuesArray = field.AllowedValues.SelectMany(af => MapFieldToTag(af, false)).Where(t => !String.IsNullOrEmpty(t)).ToJArray();
                            }
                        }
                        break;
                    case TopicField.Icon:
                        // MapFieldToIcon always returns a new object, so this check passes and an
                        // icon is added even when its text or url is empty.
                        var icon = MapFieldToIcon(field);
                        if (icon != null)
                        {
                            topicValuesArray.Add(icon);
                            if (includeAvailableValues)
                            {
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToIcon(af)).Where(i => i != null).ToJArray();
                            }
                        }
                        break;
                    case TopicField.Hyperlink:
                        // A hyperlink is produced only when a URL can be found in the value, so a
                        // field without one is dropped.
                        var hyperlink = MapFieldToHyperlink(field);
                        if (hyperlink != null)
                        {
                            topicValuesArray.Add(hyperlink);
                            if (includeAvailableValues)
                            {
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToHyperlink(af)).Where(l => l != null).ToJArray();
                            }
                        }
                        break;
                    case TopicField.PropertyText:
                        // Property text keeps each text as a separate value instead of joining
                        // them, and prefers the rendered value when present.
                        var propertyText = MapFieldToText(field, true);
                        if (propertyText.Any())
                        {
                            topicFieldObject["type"] = "string";
                            topicValuesArray.AddRange(propertyText);
                            if (includeAvailableValues)
                            {
                                topicAllowedValuesArray = field.AllowedValues.SelectMany(af => MapFieldToText(af, false)).Where(p => !String.IsNullOrEmpty(p)).ToJArray();
                            }
                        }
                        break;
                    case TopicField.PropertyDate:
                    case TopicField.PropertyDateTime:
                        // Date and datetime properties read the same DateTime. Only the "type"
                        // written below tells them apart.
                        var propertyDate = MapFieldToDate(field);
                        // A value that cannot be read as a date leaves topicValuesArray empty, so
                        // the whole field object is discarded further down.
                        if (propertyDate.HasValue)
                        {
                            switch (mapping.TopicField)
                            {
                                case TopicField.PropertyDate:
                                    topicFieldObject["type"] = "date";
                                    break;
                                case TopicField.PropertyDateTime:
                                    topicFieldObject["type"] = "datetime";
                                    break;
                            }
                            topicValuesArray.Add(propertyDate.Value);
                            if (includeAvailableValues)
                            {
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToDate(af)).Where(p => p.HasValue).ToJArray();
                            }
                        }
                        break;
                    case TopicField.PropertyNumber:
                        var propertyNumber = MapFieldToNumber(field);
                        if (propertyNumber.HasValue)
                        {
                            // The number is stored as a double, so an integer field such as 5
                            // comes out as 5.0.
                            topicFieldObject["type"] = "number";
                            topicValuesArray.Add(propertyNumber.Value);
                            if (includeAvailableValues)
                            {
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToNumber(af)).Where(n => n.HasValue).ToJArray();
                            }
                        }
                        break;
                    case TopicField.Priority:
                        // Priority looks at a "priority" member before "name" and "displayName",
                        // then reads that value as an int.
                        var priority = MapFieldToPriority(field);
                        if (priority.HasValue)
                        {
                            topicValuesArray.Add(priority);
                            if (includeAvailableValues)
                            {
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToPriority(af)).Where(p => p.HasValue).ToJArray();
                            }
                        }
                        break;
                    case TopicField.StartDate:
                    // Start and due dates share one date extraction and are always typed "date",
                    // without a datetime variant.
                    case TopicField.DueDate:
                        var date = MapFieldToDate(field);
                        if (date.HasValue)
                        {
                            topicFieldObject["type"] = "date";
                            topicValuesArray.Add(date);
                            if (includeAvailableValues)
                            {
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToDate(af)).Where(d => d.HasValue).ToJArray();
                            }
                        }
                        break;
                    case TopicField.Resource:
                        // For a single non-array value, MapFieldToResources returns an array,
                        // never null. A value with no readable text gives an array with one empty
                        // object, so even an empty field yields one resource entry here.
                        var resources = MapFieldToResources(field);
                        if (resources != null)
                        {
                            foreach (var r in resources)
                            {
                                topicValuesArray.Add(r);
                            }
                            if (includeAvailableValues)
                            {
                                // Each allowed value maps to its own resource array, and all those
                                // arrays are joined into one flat allowed-values list.
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToResources(af)).Where(ra => ra != null).SelectMany(ra => ra.Children()).ToJArray();
                            }
                        }
                        break;
                    case TopicField.Notes:
                        // Notes resolve relative links against the issue's browse URL, not the
                        // bare Jira base URL.
                        var notes = MapFieldToNotes(field, issueWebUrl);
                        if (!string.IsNullOrEmpty(notes))
                        {
                            topicValuesArray.Add(notes);
                            if (includeAvailableValues)
                            {
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToNotes(af, issueWebUrl)).Where(n => !String.IsNullOrEmpty(n)).ToJArray();
                            }
                        }
                        break;
                    case TopicField.Comments:
                        // The comment objects are copied one by one into the values, so the
                        // field's "values" is a flat list of comment objects.
                        var comments = MapFieldToComments(field);
                        if (comments != null)
                        {
                            foreach (var c in comments)
                            {
                                topicValuesArray.Add(c);
                            }
                            if (includeAvailableValues)
                            {
                                // As with resources, each allowed value's comment array is
                                // flattened into one list.
                                topicAllowedValuesArray = field.AllowedValues.Select(af => MapFieldToComments(af)).Where(ca => ca != null).SelectMany(ca => ca.Children()).ToJArray();
                            }
                        }
                        break;
                }

                // A field with no values becomes null, so TranslateIssue leaves it out of the
                // topic. allowedValues is written only together with values.
                if (topicValuesArray.Any())
                {
                    // Merge the values array in
                    topicFieldObject["values"] = topicValuesArray;
                    topicFieldObject["allowedValues"] = topicAllowedValuesArray;
                }
                else
                {
                    topicFieldObject = null;
                }
            }

            return topicFieldObject;
        }

        /// <summary>
        /// Map a field to a text string value
        /// </summary>
        /// <param name="field">Field to map</param>
        /// <param name="delimeter">String for separating multiple values</param>
        /// <param name="useRenderedValues">Use the rendered types instead of native types</param>
        /// <returns>String representation of the field</returns>
        private static string MapFieldToText(JiraFieldValue field, string delimeter, bool useRenderedValues)
        {
            // Joins the field's texts with the given delimiter, or with Environment.NewLine when
            // the delimiter is null.
            return string.Join(delimeter ?? Environment.NewLine, MapFieldToText(field, useRenderedValues));
        }

        /// <summary>
        /// Map a field value to a text string value
        /// </summary>
        /// <param name="value">Field value to map</param>
        /// <param name="delimeter">String for separating multiple values</param>
        /// <returns>String representation of the field</returns>
        private static string MapFieldToText(JToken value, string delimeter)
        {
            // Same join as above, but for a raw JSON token, with the same newline fallback.
            return string.Join(delimeter ?? Environment.NewLine, MapFieldToText(value));
        }

        /// <summary>
        /// Enumerate texts representations of a field
        /// </summary>
        /// <param name="field">Field to map</param>
        /// <param name="useRenderedValues">Use the rendered types instead of native types</param>
        /// <returns>Enumerable of text values</returns>
        private static IEnumerable<string> MapFieldToText(JiraFieldValue field, bool useRenderedValues)
        {
            // Versions and most system field values can be rendered, so use that whereever possible
            IEnumerable<string> result;
            // A rendered value is used as one whole string and is never split. Without one, the
            // raw JSON value is walked instead.
            if (useRenderedValues && field.HasRenderedValue)
            {
                result = new List<string> { field.RenderedValue };
            }
            else
            {
                result = MapFieldToText(field.Value);
            }
            return result;
        }

        /// <summary>
        /// Enumerate text representations of a field value
        /// </summary>
        /// <param name="value">Field value to map</param>
        /// <returns>Enumerable of text values</returns>
        private static IEnumerable<string> MapFieldToText(JToken value)
        {
            // A null token, or one that is neither an array, object nor value, yields an empty
            // sequence.
            var result = Enumerable.Empty<string>();
            if (value is JArray)
            {
                // Arrays are flattened recursively. For example, [{name:"A"},["B","C"]] gives "A",
                // "B", "C".
                result = ((JArray)value).SelectMany(j => MapFieldToText(j)).ToList();
            }
            else
            {
                if (value is JObject)
                {
                    // An object reduces to its "name", then to "displayName". If it has neither,
                    // value becomes null and no text is produced.
                    value = ((JObject)value)["name"] ?? ((JObject)value)["displayName"];
                }
                if (value is JValue)
                {
                    ((JValue)value).TryValue<string>(out var valueString);
                    // A JValue always contributes exactly one entry, holding whatever TryValue put
                    // into valueString.
                    result = new List<string> { valueString };
                }
            }
            return result;
        }

        /// <summary>
        /// Enumerate tag representations of a field
        /// </summary>
        /// <param name="field">Field to map</param>
        /// <param name="useRenderedValues">Whether rendered or native values should be used while mapping</param>
        /// <returns>Enumerable of tag values</returns>
        private static IEnumerable<string> MapFieldToTag(JiraFieldValue field, bool useRenderedValues)
        {
            // Tags are the same texts the text mapping gives, one per element.
            return MapFieldToText(field, useRenderedValues);
        }

        /// <summary>
        /// Map a field to an icon topic object
        /// </summary>
        /// <param name="field">Field to map</param>
        /// <returns>Icon topic object</returns>
        private static JObject MapFieldToIcon(JiraFieldValue field)
        {
            // The text joins every text of the field with ", ", and the image comes from the
            // field's IconUrl.
            return new JObject { { "text", MapFieldToText(field, ", ", false) }, { "url", field.IconUrl } };
        }

        /// <summary>
        /// Map a field to a hyperlink topic object
        /// </summary>
        /// <param name="field">Field to map</param>
        /// <returns>Iconhyperlink topic object</returns>
        private static JObject MapFieldToHyperlink(JiraFieldValue field)
        {
            // Only the first element of an array value is searched for a URL.
            var fieldValue = field.Value;
            var url = string.Empty;
            var retValue = (JObject)null;
            if (fieldValue is JArray)
            {
                fieldValue = ((JArray)fieldValue).FirstOrDefault();
            }
            if (fieldValue is JObject)
            {
                // An object supplies its "url" member, as the synthesized issuekey object does.
                url = ((JObject)fieldValue)["url"]?.ToString() ?? string.Empty;
            }
            else if (fieldValue is JValue)
            {
                ((JValue)fieldValue).TryValue<string>(out url);
            }
            // A plain string value serves as the URL and also shows as the text. A value with no
            // URL gives null.
            if (!string.IsNullOrEmpty(url))
            {
                retValue = new JObject { { "text", MapFieldToText(field, ", ", false) }, { "url", url } };
            }
            return retValue;
        }

        /// <summary>
        /// Map a field to a numeric priority
        /// </summary>
        /// <param name="field">Value to map</param>
        /// <returns>Number as a priority</returns>
        private static int? MapFieldToPriority(JiraFieldValue field)
        {
            var fieldValue = field.Value;
            var priority = (int?)null;
            if (fieldValue is JArray)
            {
                fieldValue = ((JArray)fieldValue).FirstOrDefault();
            }
            if (fieldValue is JObject)
            {
                var fieldObjectValue = (JObject)fieldValue;
                // "priority" wins over "name" and "displayName", so an object such as
                // {priority:2,name:"High"} maps to 2.
                fieldValue = fieldObjectValue["priority"] ?? fieldObjectValue["name"] ?? fieldObjectValue["displayName"];
            }
            if (fieldValue is JValue)
            {
                // By this point the value is already a plain JValue, so MapFieldToInt goes
                // straight to conversion.
                priority = MapFieldToInt(fieldValue);
            }

            return priority;
        }

        /// <summary>
        /// Map a field to an integer
        /// </summary>
        /// <param name="field">Value to map</param>
        /// <returns>Integer of the field</returns>
        private static int? MapFieldToInt(JiraFieldValue field)
        {
            return MapFieldToInt(field.Value);
        }

        /// <summary>
        /// Map a field to an integer
        /// </summary>
        /// <param name="value">Field value to map</param>
        /// <returns>Integer of the field</returns>
        private static int? MapFieldToInt(JToken value)
        {
            // Same reduction order as the other scalar mappers: first array element, then object
            // name or displayName, then the value itself.
            var num = (int?)null;
            if (value is JArray)
            {
                value = ((JArray)value).FirstOrDefault();
            }
            if (value is JObject)
            {
                var obj = (JObject)value;
                value = obj["name"] ?? obj["displayName"];
            }
            if (value is JValue)
            {
                var jValue = (JValue)value;
                // The native int read comes first. Only if it fails is the value read as a string
                // and parsed, so a string "3" gives 3.
                if (!jValue.TryValue<int>(out var valueRetrieved) && jValue.TryValue<string>(out string valueString) && int.TryParse(valueString, out int converted))
                {
                    valueRetrieved = converted;
                }
                num = valueRetrieved;
            }

            return num;
        }

        /// <summary>
        /// Map a field to an date
        /// </summary>
        /// <param name="field">Value to map</param>
        /// <returns>Date of the field</returns>
        private static DateTime? MapFieldToDate(JiraFieldValue field)
        {
            return MapFieldToDate(field.Value);
        }

        /// <summary>
        /// Map a field to an date
        /// </summary>
        /// <param name="value">Field value to map</param>
        /// <returns>Date of the field</returns>
        private static DateTime? MapFieldToDate(JToken value)
        {
            // A null token, or an object with none of the keys below, gives null.
            var date = (DateTime?)null;
            if (value is JArray)
            {
                value = ((JArray)value).FirstOrDefault();
            }
            if (value is JObject)
            {
                var obj = (JObject)value;
                // Dates look at "date" first, which matches the synthesized comment objects, then
                // at "name" and "displayName".
                value = obj["date"] ?? obj["name"] ?? obj["displayName"];
            }
            if (value is JValue)
            {
                var jValue = (JValue)value;
                // String dates are parsed with DateTime.TryParse using the current culture, only
                // when the native DateTime read fails.
                if (!jValue.TryValue<DateTime>(out var valueRetrieved) && jValue.TryValue<string>(out string valueString) && DateTime.TryParse(valueString, out var converted))
                {
                    valueRetrieved = converted;
                }
                date = valueRetrieved;
            }

            return date;
        }

        /// <summary>
        /// Map a field to an number
        /// </summary>
        /// <param name="field">Value to map</param>
        /// <returns>Number of the field</returns>
        private static double? MapFieldToNumber(JiraFieldValue field)
        {
            return MapFieldToNumber(field.Value);
        }

        /// <summary>
        /// Map a field to an number
        /// </summary>
        /// <param name="value">Field value to map</param>
        /// <returns>Number of the field</returns>
        private static double? MapFieldToNumber(JToken value)
        {
            var num = (double?)null;
            if (value is JArray)
            {
                value = ((JArray)value).FirstOrDefault();
            }
            if (value is JObject)
            {
                var obj = (JObject)value;
                // Numbers come from an object's "name" or "displayName". An object holding only a
                // numeric "value" key gives null.
                value = obj["name"] ?? obj["displayName"];
            }
            if (value is JValue)
            {
                var jValue = (JValue)value;
                // A native double read comes first. A string such as "2.5" is parsed with
                // double.TryParse in the current culture.
                if (!jValue.TryValue<double>(out var valueRetrieved) && jValue.TryValue<string>(out string valueString) && double.TryParse(valueString, out var converted))
                {
                    valueRetrieved = converted;
                }
                num = valueRetrieved;
            }

            return num;
        }

        /// <summary>
        /// Flatten a field value into an array of resource objects
        /// </summary>
        /// <param name="field">Field value to be flattened</param>
        /// <returns>Array of resource objects</returns>
        private static JArray MapFieldToResources(JiraFieldValue field)
        {
            return MapFieldToResources(field.Value);
        }

        /// <summary>
        /// Flatten a field value into an array of resource objects
        /// </summary>
        /// <param name="value">Field value to be flattened</param>
        /// <returns>Array of resource objects</returns>
        private static JArray MapFieldToResources(JToken value)
        {
            var resourceArray = (JArray)null;
            if (value is JArray)
            {
                // Nested arrays are flattened into one list of resource objects. An array that
                // yields nothing gives null, not an empty array.
                var resources = ((JArray)value).SelectMany(v => MapFieldToResources(v)?.ToList()).Where(j => j != null).ToArray();
                if (resources.Length > 0)
                {
                    resourceArray = new JArray(resources);
                }
            }
            else
            {
                var id = string.Empty;
                // The text is joined with ";" and then split on ";". Each name becomes its own
                // resource, and all of them share the object's id. A single name containing ";"
                // therefore becomes several resources.
                var text = MapFieldToText(value, ";");
                if (!string.IsNullOrEmpty(text))
                {
                    if (value is JObject)
                    {
                        // Only objects supply an id. Plain string values give resources with an
                        // empty id, for example "Ann" gives {id:"", name:"Ann"}.
                        id = ((JObject)value)["id"]?.ToString() ?? string.Empty;
                    }
                    var resources = text.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select(r =>
                        new JObject
                        {
                            { "id", id },
                            { "name", r },
                        }
                    ).ToArray();
                    resourceArray = new JArray(resources);
                }
                else
                {
                    // A value with no text still gives an array holding one empty object, not
                    // null.
                    resourceArray = new JArray(new JObject());
                }
            }
            return resourceArray;
        }

        /// <summary>
        /// Flatten a field value into the notes format
        /// </summary>
        /// <param name="field">Field value to be flattened</param>
        /// <param name="baseUrl">Url where the field originated</param>
        /// <returns>Notes as flattened text</returns>
        private static string MapFieldToNotes(JiraFieldValue field, string baseUrl)
        {
            return MapFieldToNotes(field.Value, baseUrl);
        }

        /// <summary>
        /// Flatten a field value into the notes format
        /// </summary>
        /// <param name="value">Field value to be flattened</param>
        /// <param name="baseUrl">Url where the field originated</param>
        /// <returns>Notes as flattened text</returns>
        private static string MapFieldToNotes(JToken value, string baseUrl)
        {
            var noteText = string.Empty;
            var author = (JToken)null;
            var date = (JToken)null;

            if (value is JArray)
            {
                // Array items are mapped one by one and joined with two HTML line breaks, and
                // empty items still add their separator.
                noteText = string.Join("<br/><br/>", ((JArray)value).Select(j => MapFieldToNotes(j, baseUrl)));
            }
            else
            {
                if (value is JObject)
                {
                    var jO = (JObject)value;
                    // Author and date are read from the same object before value is narrowed to
                    // its name. The date falls back to "created".
                    value = jO["name"] ?? jO["displayName"];
                    author = jO["author"];
                    date = jO["date"] ?? jO["created"];
                }
                if (value is JValue)
                {
                    ((JValue)value).TryValue<string>(out noteText);
                }
                if (!string.IsNullOrEmpty(noteText))
                {
                    var parts = new List<string>();
                    // The header lists whatever author and date could be read. For example, author
                    // "Ann" with no date turns "text" into "Ann:<br/>text".
                    if (author.TryToObject<string>(out var authorValue))
                    {
                        parts.Add(authorValue);
                    }
                    if (date.TryToObject<string>(out var dateValue))
                    {
                        parts.Add(dateValue);
                    }
                    if (parts.Any())
                    {
                        noteText = string.Join(" ", parts) + ":<br/>" + noteText;
                    }
                    // Relative links in the note HTML are resolved against baseUrl, which callers
                    // here pass as the issue's browse URL.
                    noteText = HtmlUtils.ResolveRelativeLinks(noteText, baseUrl);
                }
            }

            return noteText;
        }

        /// <summary>
        /// Flatten a field value into an array of comment topic objects
        /// </summary>
        /// <param name="field">Field value to flatten</param>
        /// <returns>Array of comment topic objects</returns>
        private static JArray MapFieldToComments(JiraFieldValue field)
        {
            return MapFieldToComments(field.Value);
        }

        /// <summary>
        /// Flatten a field value into an array of comment topic objects
        /// </summary>
        /// <param name="value">Field value to flatten</param>
        /// <returns>Array of comment topic objects</returns>
        private static JArray MapFieldToComments(JToken value)
        {
            var commentArray = (JArray)null;
            if (value is JArray)
            {
                // Nested arrays are flattened into one list of comments. An array yielding none
                // gives null.
                var comments = ((JArray)value).SelectMany(v => MapFieldToComments(v)?.ToList()).Where(j => j != null).ToArray();
                if (comments.Length > 0)
                {
                    commentArray = new JArray(comments);
                }
            }
            else if (value is JObject)
            {
                // The object's "id" becomes the author, which matches the synthesized comment
                // layout where the author is stored under "id". The text comes from "name" or
                // "displayName".
                var jO = (JObject)value;
                var comment = new JObject()
                {
                    {"author", jO["id"]?.ToString() ?? string.Empty},
                    {"text", MapFieldToText(jO, ", ")},
                    {"created", jO["date"]},
                };
                commentArray = new JArray() { comment };
            }
            else if (value is JValue)
            {
                // A plain value gives a comment with text only, without author or created keys.
                var comment = new JObject()
                {
                    { "text", MapFieldToText(value, ", ") },
                };
                commentArray = new JArray() { comment };
            }
            return commentArray;
        }
    }
}
