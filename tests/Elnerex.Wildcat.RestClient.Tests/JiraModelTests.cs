using System;
using System.Collections.Generic;
using System.Linq;
using Elnerex.Wildcat.RestClient.RemoteData;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elnerex.Wildcat.RestClient.Tests
{
    public class JiraModelTests
    {
        // A query travels to the host as JObject.FromObject(query) and back as ToObject<JiraQuery>().
        [Fact]
        public void QueryJsonRoundTripKeepsFilterOptionsMappingsAndEnumStrings()
        {
            var query = new JiraQuery { Name = "Sprint" };
            query.Filter.FilterType = JiraQueryFilterType.OwnedByOthers;
            query.Filter.OwnerId = "owner-1";
            query.Filter.FilterId = "10010";
            query.Options.ListStyle = JiraQueryListStyle.Flat;
            query.Options.LinkedIssueStyle = JiraQueryLinkStyle.None;
            query.Options.IssuesCount = JiraQueryIssuesCount.Property;
            query.Options.Resources = JiraQueryResources.Group;
            query.Options.ResourceGroupId = "g-1";
            query.Options.GroupByFieldId = "status";
            query.Mappings.Add(new JiraQueryFieldMapping { FieldId = "duedate", TopicField = TopicField.PropertyDate });
            query.Mappings.Add(new JiraQueryFieldMapping { FieldId = "issuekey", TopicField = TopicField.Hyperlink });

            var json = JObject.FromObject(query);

            Assert.Equal(query.Id, (string)json["id"]);
            Assert.Equal("Sprint", (string)json["name"]);
            Assert.Equal("ownedByOthers", (string)json["filter"]["filterType"]);
            Assert.Equal("10010", (string)json["filter"]["filterId"]);
            Assert.Equal("flat", (string)json["options"]["listStyle"]);
            Assert.Equal("", (string)json["options"]["linkedIssueStyle"]);
            Assert.Equal("property", (string)json["options"]["issuesCount"]);
            Assert.Equal("group", (string)json["options"]["resources"]);
            Assert.Equal("propertyDate", (string)json["mappings"][0]["topicField"]);
            Assert.Equal("link", (string)json["mappings"][1]["topicField"]);

            var back = json.ToObject<JiraQuery>();

            Assert.Equal(query.Id, back.Id);
            Assert.Equal(JiraQueryFilterType.OwnedByOthers, back.Filter.FilterType);
            Assert.Equal("owner-1", back.Filter.OwnerId);
            Assert.Equal(JiraQueryListStyle.Flat, back.Options.ListStyle);
            Assert.Equal(JiraQueryLinkStyle.None, back.Options.LinkedIssueStyle);
            Assert.Equal(JiraQueryResources.Group, back.Options.Resources);
            Assert.Equal("g-1", back.Options.ResourceGroupId);
            Assert.Equal(new[] { "duedate", "issuekey" }, back.Mappings.Select(m => m.FieldId));
            Assert.Equal(TopicField.Hyperlink, back.Mappings[1].TopicField);
            Assert.True(back.EqualsAsJsonObject(query));
        }

        // Queries the host stored with only some parts, or with empty parts, still read back whole.
        [Fact]
        public void QueryReadFromPartialJsonHasDefaultsAndNoNullParts()
        {
            var query = JObject.Parse(@"{ ""id"": ""q1"", ""filter"": null, ""options"": { ""listStyle"": ""hierarchical"", ""resources"": """" } }")
                .ToObject<JiraQuery>();

            Assert.Equal("q1", query.Id);
            Assert.NotNull(query.Filter);
            Assert.Equal(string.Empty, query.Filter.FilterId);
            Assert.Equal(JiraQueryListStyle.Hierarchical, query.Options.ListStyle);
            Assert.Equal(JiraQueryResources.None, query.Options.Resources);
            Assert.Equal(string.Empty, query.Options.GroupByFieldId);
            Assert.Empty(query.Mappings);
        }

        // The import dialog edits a clone, reverts it from the saved copy and renews the id of a
        // changed query.
        [Fact]
        public void CloneRevertAndRenewIdWorkOnTheSerialisedMembers()
        {
            var saved = new JiraQuery { Name = "A" };
            saved.Filter.FilterId = "1";
            saved.Mappings.Add(new JiraQueryFieldMapping { FieldId = "summary", TopicField = TopicField.Text });
            var edited = saved.CloneAsJsonObject();
            var changes = new List<string>();
            edited.Filter.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            edited.Filter.FilterId = "2";
            edited.Mappings.Add(new JiraQueryFieldMapping { FieldId = "status", TopicField = TopicField.Tag });

            Assert.Equal(new[] { nameof(JiraQueryFilter.FilterId) }, changes);
            Assert.Equal("1", saved.Filter.FilterId);
            Assert.False(saved.EqualsAsJsonObject(edited));

            edited.SetFromAsJsonObject(saved);

            Assert.Equal("1", edited.Filter.FilterId);
            Assert.Single(edited.Mappings);
            Assert.True(saved.EqualsAsJsonObject(edited));

            edited.RenewId();
            Assert.NotEqual(saved.Id, edited.Id);
        }

        [Fact]
        public void UniqueNameTakesTheFirstFreeNumber()
        {
            var first = JiraQuery.BuildUniqueName(Enumerable.Empty<JiraQuery>());
            var third = string.Format(Properties.Resources.JiraQueryNameFormat, 3);
            var queries = new[] { new JiraQuery { Name = first.ToUpperInvariant() }, new JiraQuery { Name = third } };

            Assert.Equal(string.Format(Properties.Resources.JiraQueryNameFormat, 1), first);
            Assert.Equal(string.Format(Properties.Resources.JiraQueryNameFormat, 2), JiraQuery.BuildUniqueName(queries));
        }

        // The client's settings as the host stores them: tokens with an absolute expiry, site and queries.
        [Fact]
        public void ClientSettingsRoundTripKeepsTokensSiteAndQueries()
        {
            var tokens = JiraTokens.CreateTokensFromAuthResponce(JObject.Parse(@"{ ""access_token"": ""at"", ""refresh_token"": ""rt"", ""expires_in"": 3600 }"));
            var query = new JiraQuery { Name = "Q" };
            var stored = new JiraClientSerializationSettings
            {
                Tokens = tokens,
                Resource = new JiraResource { Id = "site-1", Url = "https://jira.example", ConnectionType = EmjRemoteConnectionType.OnPremises },
                Queries = new List<JiraQuery> { query },
            }.Serialize();

            var read = JiraClientSerializationSettings.Deserialize(JObject.Parse(stored.ToString()));

            Assert.Equal("at", read.Tokens.AccessToken);
            Assert.Equal("rt", read.Tokens.RefreshToken);
            Assert.True(read.Tokens.IsAccessTokenValid);
            Assert.InRange(read.Tokens.ExpiresAt, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            Assert.Equal(EmjRemoteConnectionType.OnPremises, read.Resource.ConnectionType);
            Assert.Equal(query.Id, read.Queries.Single().Id);

            var expired = JiraTokens.CreateTokensFromAuthResponce(JObject.Parse(@"{ ""access_token"": ""at"", ""refresh_token"": ""rt"", ""expires_in"": 0 }"));
            Assert.False(expired.IsAccessTokenValid);
            Assert.True(expired.HasRefreshToken);
            Assert.False(JiraTokens.Empty.HasRefreshToken);

            foreach (var empty in new[] { null, new JObject(), JObject.Parse(@"{ ""tokens"": null, ""resource"": null, ""queries"": null }") })
            {
                var settings = JiraClientSerializationSettings.Deserialize(empty);
                Assert.False(settings.Tokens.IsAccessTokenValid);
                Assert.Equal(string.Empty, settings.Resource.Id);
                Assert.Empty(settings.Queries);
            }
        }

        private const string c_fieldList = @"[
            { ""id"": ""summary"", ""key"": ""summary"", ""name"": ""Summary"", ""schema"": { ""type"": ""string"", ""system"": ""summary"" } },
            { ""id"": ""issuekey"", ""key"": ""issuekey"", ""name"": ""Key"" },
            { ""id"": ""description"", ""key"": ""description"", ""name"": ""Description"", ""schema"": { ""type"": ""string"", ""system"": ""description"" } },
            { ""id"": ""priority"", ""key"": ""priority"", ""name"": ""Priority"", ""schema"": { ""type"": ""priority"", ""system"": ""priority"" } },
            { ""id"": ""assignee"", ""key"": ""assignee"", ""name"": ""Assignee"", ""schema"": { ""type"": ""user"", ""system"": ""assignee"" } },
            { ""id"": ""status"", ""key"": ""status"", ""name"": ""Status"", ""schema"": { ""type"": ""status"", ""system"": ""status"" } },
            { ""id"": ""comment"", ""key"": ""comment"", ""name"": ""Comment"", ""schema"": { ""type"": ""comments-page"", ""system"": ""comment"" } },
            { ""id"": ""labels"", ""key"": ""labels"", ""name"": ""Labels"", ""schema"": { ""type"": ""array"", ""items"": ""string"", ""system"": ""labels"" } },
            { ""id"": ""fixVersions"", ""key"": ""fixVersions"", ""name"": ""Fix versions"", ""schema"": { ""type"": ""array"", ""items"": ""version"" } },
            { ""id"": ""issuetype"", ""key"": ""issuetype"", ""name"": ""Issue Type"", ""schema"": { ""type"": ""issuetype"" } },
            { ""id"": ""duedate"", ""key"": ""duedate"", ""name"": ""Due date"", ""schema"": { ""type"": ""date"" } },
            { ""id"": ""customfield_10016"", ""key"": ""customfield_10016"", ""name"": ""Story points"", ""custom"": true, ""schema"": { ""type"": ""number"", ""customId"": 10016 } },
            { ""id"": ""customfield_10020"", ""key"": ""customfield_10020"", ""name"": ""Team"", ""custom"": true, ""schema"": { ""type"": ""string"" } },
            { ""id"": ""attachment"", ""key"": ""attachment"", ""name"": ""Attachment"", ""schema"": { ""type"": ""array"", ""items"": ""attachment"" } },
            { ""id"": ""timetracking"", ""key"": ""timetracking"", ""name"": ""Time tracking"", ""schema"": { ""type"": ""timetracking"" } },
            { ""id"": ""thumbnail"", ""key"": ""thumbnail"", ""name"": ""Images"" }
        ]";

        // The field list is read as the client reads GET field: ToObject<List<JiraFieldDescription>>().
        private static Dictionary<string, JiraFieldDescription> ReadFieldList()
        {
            return JArray.Parse(c_fieldList).ToObject<List<JiraFieldDescription>>().ToDictionary(f => f.Id);
        }

        [Fact]
        public void FieldListGivesTopicFieldOptionsFromIdAndSchemaType()
        {
            var fields = ReadFieldList();

            Assert.Equal(new[] { "attachment", "thumbnail", "timetracking" },
                fields.Values.Where(f => !f.CanBeMapped).Select(f => f.Id).OrderBy(id => id));

            Assert.Equal(TopicField.Text, fields["summary"].TopicFieldDefault);
            Assert.Equal(TopicField.Hyperlink, fields["issuekey"].TopicFieldDefault);
            Assert.Equal(TopicField.Notes, fields["description"].TopicFieldDefault);
            Assert.Equal(new[] { TopicField.Priority }, fields["priority"].TopicFieldOptionsDefault.ToArray());
            Assert.Equal(TopicField.Resource, fields["assignee"].TopicFieldDefault);
            Assert.Equal(TopicField.Tag, fields["status"].TopicFieldDefault);
            Assert.Contains(TopicField.Icon, fields["status"].TopicFieldOptionsDefault);
            Assert.Equal(TopicField.Comments, fields["comment"].TopicFieldDefault);
            Assert.Equal(new[] { TopicField.Tag, TopicField.PropertyText }, fields["labels"].TopicFieldOptionsDefault.ToArray());
            Assert.Equal(TopicField.Tag, fields["fixVersions"].TopicFieldDefault);
            Assert.Equal(TopicField.Icon, fields["issuetype"].TopicFieldDefault);
            Assert.Equal(new[] { TopicField.PropertyDate, TopicField.StartDate, TopicField.DueDate }, fields["duedate"].TopicFieldOptionsDefault.ToArray());
            Assert.Equal(new[] { TopicField.PropertyNumber }, fields["customfield_10016"].TopicFieldOptionsDefault.ToArray());
            Assert.Equal(TopicField.PropertyText, fields["customfield_10020"].TopicFieldDefault);

            Assert.True(fields["labels"].Schema.IsArrayType);
            Assert.False(fields["summary"].Schema.IsArrayType);
            Assert.Null(fields["issuekey"].Schema);

            Assert.Equal(TopicField.Tag, JiraFieldDescription.GetBuildInTopicFieldDefault("status"));
            Assert.Null(JiraFieldDescription.GetBuildInTopicFieldDefault("customfield_10020"));
        }

        [Fact]
        public void FieldListGivesDefaultMappingGroupingAndEditRules()
        {
            var fields = ReadFieldList();

            Assert.Equal(new[] { "summary", "issuekey", "description", "priority", "assignee", "status" },
                fields.Values.Where(f => f.IsMappedByDefault).OrderBy(f => f.MappedByDefaultOrder).Select(f => f.Id));

            Assert.Equal(new[] { "assignee", "fixVersions", "issuetype", "labels", "priority", "status" },
                fields.Values.Where(f => f.CanGroupBy).Select(f => f.Id).OrderBy(id => id));
            Assert.Equal(new[] { "status", "priority", "assignee" },
                fields.Values.Where(f => f.IsGroupSuggested).OrderBy(f => f.GroupSuggestedOrder).Select(f => f.Id));

            Assert.Equal(new[] { "assignee", "priority" }, fields.Values.Where(f => f.IsEditable).Select(f => f.Id).OrderBy(id => id));
            Assert.Equal(new[] { "status" }, fields.Values.Where(f => f.IsTransition).Select(f => f.Id));
            Assert.Equal(new[] { "assignee", "priority", "status" },
                fields.Values.Where(f => f.IsAllowedValuesEnabled).Select(f => f.Id).OrderBy(id => id));
        }
    }
}
