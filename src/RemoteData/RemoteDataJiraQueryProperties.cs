/*
 * Options stored with a Jira query. Each enum names its serialized form through EnumMember, and
 * several use an empty string for None.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Selects which resources a query brings in. None serializes as an empty string.
    /// </summary>
    public enum JiraQueryResources
    {
        [EnumMember(Value = "")]
        None,
        [EnumMember(Value = "issuesOnly")]
        IssuesOnly,
        [EnumMember(Value = "group")]
        Group,
        [EnumMember(Value = "all")]
        All
    }

    /// <summary>
    /// Decides whether the issue count is added as a property. None serializes as an empty string.
    /// </summary>
    public enum JiraQueryIssuesCount
    {
        [EnumMember(Value = "")]
        None,
        [EnumMember(Value = "property")]
        Property
    }

    /// <summary>
    /// Filter categories. There is no None member, so default(JiraQueryFilterType) is Starred
    /// (value 0).
    /// </summary>
    public enum JiraQueryFilterType
    {
        [EnumMember(Value = "starred")]
        Starred,
        [EnumMember(Value = "projectFilter")]
        ProjectFilter,
        [EnumMember(Value = "ownedByOthers")]
        OwnedByOthers,
        [EnumMember(Value = "ownedByMe")]
        OwnedByMe
    }

    /// <summary>
    /// Decides how issue links are represented in imported data. None serializes as an empty
    /// string.
    /// </summary>
    public enum JiraQueryLinkStyle
    {
        [EnumMember(Value = "")]
        None,
        [EnumMember(Value = "hyperlink")]
        Hyperlink,
        [EnumMember(Value = "relationship")]
        Relationship,
        [EnumMember(Value = "propertyUrl")]
        PropertyUrl
    }

    /// <summary>
    /// Hierarchical is value 0 and is therefore the default.
    /// </summary>
    public enum JiraQueryListStyle
    {
        [EnumMember(Value = "hierarchical")]
        Hierarchical,
        [EnumMember(Value = "flat")]
        Flat
    }
}
