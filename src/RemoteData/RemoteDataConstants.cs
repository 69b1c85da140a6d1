/*
 * Defines the shared JSON attribute names and property-type identifiers for remote data objects,
 * and TopicField, which lists where a mapped remote value lands in a topic. JiraApi defines some
 * of its keys from these constants, so editing a value here changes Jira payloads too. TopicField
 * names its serialized forms through EnumMember.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public static class RemoteDataConstants
    {
        // attributes of detail objects
        public const string Id = "id";
        /// <summary>
        /// These attribute names are used as JSON keys in item detail objects.
        /// </summary>
        public const string Name = "name";
        public const string Type = "type";
        public const string Group = "group";
        public const string Values = "values";
        public const string AllowedValues = "allowedValues";
        public const string ReadOnly = "readOnly";
        public const string MultipleValues = "multipleValues";
        public const string Subtopics = "subtopics";
        public const string Icons = "icons";
        public const string Tags = "tags";
        /// <summary>
        /// The C# name differs from the JSON key, which is "links".
        /// </summary>
        public const string Hyperlinks = "links";
        public const string Relationships = "relationships";
        public const string Priority = "priority";
        public const string Properties = "properties";
        /// <summary>
        /// The key is "notesHtml", while TopicField.Notes serializes as "notes", so the two
        /// spellings are not interchangeable.
        /// </summary>
        public const string Notes = "notesHtml";
        public const string Comments = "comments";
        public const string StartDate = "startDate";
        public const string DueDate = "dueDate";
        public const string Resources = "resources";

        // property types
        public const string Text = "text";
        /// <summary>
        /// These type IDs are lowercase names for string, date, date-time and number properties; a
        /// date-time value uses "datetime" with no separator.
        /// </summary>
        public const string TypeStringId = "string";
        public const string TypeDateId = "date";
        public const string TypeDateTimeId = "datetime";
        public const string TypeNumberId = "number";
        /// <summary>
        /// These four sit under the property types but are also plain attribute keys; Url is reused
        /// by JiraApi.Url.
        /// </summary>
        public const string Email = "email";
        public const string Author = "author";
        public const string Created = "created";
        public const string Url = "url";

        // id for property with count of items in remote query
        public const string CountPropertyId = "resultCount";
    }

    /// <summary>
    /// A target inside a topic for a mapped remote field, as used by IRemoteDataMapping.
    /// </summary>
    public enum TopicField
    {
        [EnumMember(Value = "text")]
        Text,
        [EnumMember(Value = "tag")]
        Tag,
        [EnumMember(Value = "icon")]
        Icon,
        [EnumMember(Value = "link")]
        Hyperlink,
        /// <summary>
        /// This serializes as "property", not "propertyText"; the typed variants below add a Date,
        /// DateTime or Number suffix.
        /// </summary>
        [EnumMember(Value = "property")]
        PropertyText,
        [EnumMember(Value = "propertyDate")]
        PropertyDate,
        [EnumMember(Value = "propertyDateTime")]
        PropertyDateTime,
        [EnumMember(Value = "propertyNumber")]
        PropertyNumber,
        [EnumMember(Value = "priority")]
        Priority,
        [EnumMember(Value = "startDate")]
        StartDate,
        [EnumMember(Value = "dueDate")]
        DueDate,
        /// <summary>
        /// The member name is singular, but its serialized value is the plural "resources".
        /// </summary>
        [EnumMember(Value = "resources")]
        Resource,
        [EnumMember(Value = "notes")]
        Notes,
        [EnumMember(Value = "comments")]
        Comments,
        /// <summary>
        /// No target; last, so the other members keep their values.
        /// </summary>
        [EnumMember(Value = "none")]
        None
    }
}
