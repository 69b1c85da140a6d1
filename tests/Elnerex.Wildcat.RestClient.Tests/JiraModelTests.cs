/*
 * Tests the Jira data model of the REST client through its JSON forms, with xUnit facts that run
 * apart from one another. Query and client settings are serialised and read back to check their
 * JSON names, enum strings and non-null defaults. A fixed field list is read as
 * JiraFieldDescription values to check which topic fields each field offers, groups by or edits. A
 * fixed issue goes through JiraIssueUtilities.Deserialize and then
 * JiraTopicFieldMapping.TranslateIssue to become a topic JObject. That topic is edited, turned
 * back by JiraIssueFieldMapping.TranslateTopic and compared with the original issue to build the
 * update and transition bodies. The helpers parse the constant JSON again on each call, so a test
 * can change its copy without touching the others.
 */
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
            // A new query already has an Id and non-null Filter, Options and Mappings, so the
            // settings below are written straight onto them with no construction step.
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

            // Serialising through JObject rather than a string lets the checks read single members
            // by their camel-case JSON names.
            var json = JObject.FromObject(query);

            Assert.Equal(query.Id, (string)json["id"]);
            Assert.Equal("Sprint", (string)json["name"]);
            Assert.Equal("ownedByOthers", (string)json["filter"]["filterType"]);
            Assert.Equal("10010", (string)json["filter"]["filterId"]);
            Assert.Equal("flat", (string)json["options"]["listStyle"]);
            // JiraQueryLinkStyle.None is written as an empty string, not as "none". The reading
            // test below relies on the same rule in the other direction: an empty "resources"
            // string reads back as None.
            Assert.Equal("", (string)json["options"]["linkedIssueStyle"]);
            Assert.Equal("property", (string)json["options"]["issuesCount"]);
            Assert.Equal("group", (string)json["options"]["resources"]);
            Assert.Equal("propertyDate", (string)json["mappings"][0]["topicField"]);
            // TopicField.Hyperlink is written as "link", so an enum's JSON string need not match
            // its member name.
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
            // EqualsAsJsonObject compares the serialised forms, so this passes only if every
            // serialised member survived the round trip.
            Assert.True(back.EqualsAsJsonObject(query));
        }

        // Queries the host stored with only some parts, or with empty parts, still read back whole.
        [Fact]
        public void QueryReadFromPartialJsonHasDefaultsAndNoNullParts()
        {
            // "filter" is an explicit null and "mappings" is absent. Reading must still give a
            // Filter object and an empty list, so callers never check for null.
            var query = JObject.Parse(@"{ ""id"": ""q1"", ""filter"": null, ""options"": { ""listStyle"": ""hierarchical"", ""resources"": """" } }")
                .ToObject<JiraQuery>();

            Assert.Equal("q1", query.Id);
            Assert.NotNull(query.Filter);
            // Missing string members default to string.Empty, not null. This holds for FilterId
            // here and for GroupByFieldId below.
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
            // The clone is a deep copy: the later edits to its Filter and Mappings leave the saved
            // query unchanged. It keeps the saved Id, which is why the comparison after the revert
            // can succeed.
            var edited = saved.CloneAsJsonObject();
            var changes = new List<string>();
            // Only the clone's Filter is watched. Adding a mapping raises nothing there, so
            // exactly one change name is expected.
            edited.Filter.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            edited.Filter.FilterId = "2";
            edited.Mappings.Add(new JiraQueryFieldMapping { FieldId = "status", TopicField = TopicField.Tag });

            Assert.Equal(new[] { nameof(JiraQueryFilter.FilterId) }, changes);
            Assert.Equal("1", saved.Filter.FilterId);
            Assert.False(saved.EqualsAsJsonObject(edited));

            // Reverting copies every serialised member back, including the mapping list, which
            // shrinks from two entries to one.
            edited.SetFromAsJsonObject(saved);

            Assert.Equal("1", edited.Filter.FilterId);
            Assert.Single(edited.Mappings);
            Assert.True(saved.EqualsAsJsonObject(edited));

            // RenewId gives the edited query an Id of its own, so the saved and edited queries no
            // longer compare equal by id.
            edited.RenewId();
            Assert.NotEqual(saved.Id, edited.Id);
        }

        [Fact]
        public void UniqueNameTakesTheFirstFreeNumber()
        {
            // With no queries, the first name formats number 1 with the resource format.
            var first = JiraQuery.BuildUniqueName(Enumerable.Empty<JiraQuery>());
            var third = string.Format(Properties.Resources.JiraQueryNameFormat, 3);
            // The first name is upper-cased so that a taken name must also be found without regard
            // to case. Numbers 1 and 3 are taken, so the first free number, 2, is expected.
            var queries = new[] { new JiraQuery { Name = first.ToUpperInvariant() }, new JiraQuery { Name = third } };

            Assert.Equal(string.Format(Properties.Resources.JiraQueryNameFormat, 1), first);
            Assert.Equal(string.Format(Properties.Resources.JiraQueryNameFormat, 2), JiraQuery.BuildUniqueName(queries));
        }

        // The client's settings as the host stores them keep the tokens' expiry as an absolute time.
        [Fact]
        public void ClientSettingsKeepTokenExpiryAndQueriesAndNeverHaveNullParts()
        {
            // expires_in is in seconds. 3600 becomes an absolute ExpiresAt about one hour after
            // now, so the stored settings still hold the right expiry when they are read later.
            var tokens = JiraTokens.CreateTokensFromAuthResponce(JObject.Parse(@"{ ""access_token"": ""at"", ""refresh_token"": ""rt"", ""expires_in"": 3600 }"));
            var query = new JiraQuery { Name = "Q" };
            // Serialize gives a JSON object. It is turned into text and parsed again so the test
            // covers the stored text form as well.
            var stored = new JiraClientSerializationSettings
            {
                Tokens = tokens,
                Queries = new List<JiraQuery> { query },
            }.Serialize();

            var read = JiraClientSerializationSettings.Deserialize(JObject.Parse(stored.ToString()));

            Assert.Equal("rt", read.Tokens.RefreshToken);
            Assert.True(read.Tokens.IsAccessTokenValid);
            // The one-minute margin on each side allows for the time the test takes between
            // creating the tokens and checking them.
            Assert.InRange(read.Tokens.ExpiresAt, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            Assert.Equal(query.Id, read.Queries.Single().Id);

            // expires_in 0 makes the access token invalid at once. The refresh token is still
            // kept, so the client can renew the tokens rather than ask the user to sign in.
            var expired = JiraTokens.CreateTokensFromAuthResponce(JObject.Parse(@"{ ""access_token"": ""at"", ""refresh_token"": ""rt"", ""expires_in"": 0 }"));
            Assert.False(expired.IsAccessTokenValid);
            Assert.True(expired.HasRefreshToken);
            Assert.False(JiraTokens.Empty.HasRefreshToken);

            // A null object, an empty object and explicit nulls must all give settings whose
            // Tokens, Resource and Queries are not null.
            foreach (var empty in new[] { null, new JObject(), JObject.Parse(@"{ ""tokens"": null, ""resource"": null, ""queries"": null }") })
            {
                var settings = JiraClientSerializationSettings.Deserialize(empty);
                Assert.False(settings.Tokens.IsAccessTokenValid);
                Assert.Equal(string.Empty, settings.Resource.Id);
                Assert.Empty(settings.Queries);
            }
        }

        /// <summary>
        /// Built-in fields are listed by id. Two custom fields are identified only by their schema
        /// type, and two entries have no schema at all, which covers each way a field's topic
        /// options can be found.
        /// </summary>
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
            // ToDictionary throws on a repeated id, so every id in the list must be unique.
            return JArray.Parse(c_fieldList).ToObject<List<JiraFieldDescription>>().ToDictionary(f => f.Id);
        }

        /// <summary>
        /// Dictionary order is not relied on: results are sorted by id, or compared by the fields'
        /// own order values.
        /// </summary>
        [Fact]
        public void FieldListGivesTopicFieldOptionsFromIdAndSchemaType()
        {
            var fields = ReadFieldList();

            // Attachment, time tracking and images cannot be mapped. The other thirteen fields
            // can.
            Assert.Equal(new[] { "attachment", "thumbnail", "timetracking" },
                fields.Values.Where(f => !f.CanBeMapped).Select(f => f.Id).OrderBy(id => id));

            Assert.Equal(TopicField.Text, fields["summary"].TopicFieldDefault);
            Assert.Equal(TopicField.Hyperlink, fields["issuekey"].TopicFieldDefault);
            // TopicFieldOptionsDefault is an ordered list of the choices, and TopicFieldDefault is
            // the preferred one. A field with one option, such as description, offers only that
            // option.
            Assert.Equal(new[] { TopicField.Notes }, fields["description"].TopicFieldOptionsDefault.ToArray());
            Assert.Equal(new[] { TopicField.Priority }, fields["priority"].TopicFieldOptionsDefault.ToArray());
            Assert.Equal(TopicField.Resource, fields["assignee"].TopicFieldDefault);
            Assert.Equal(TopicField.Tag, fields["status"].TopicFieldDefault);
            Assert.Contains(TopicField.Icon, fields["status"].TopicFieldOptionsDefault);
            Assert.Equal(TopicField.Comments, fields["comment"].TopicFieldDefault);
            Assert.Equal(new[] { TopicField.Tag, TopicField.PropertyText }, fields["labels"].TopicFieldOptionsDefault.ToArray());
            Assert.Equal(TopicField.Tag, fields["fixVersions"].TopicFieldDefault);
            Assert.Equal(TopicField.Icon, fields["issuetype"].TopicFieldDefault);
            // A date field offers the date property first, then the start date and due date.
            Assert.Equal(new[] { TopicField.PropertyDate, TopicField.StartDate, TopicField.DueDate }, fields["duedate"].TopicFieldOptionsDefault.ToArray());
            // customfield_10016 has no built-in default, so its number schema type gives
            // PropertyNumber. The string type of customfield_10020 gives PropertyText.
            Assert.Equal(new[] { TopicField.PropertyNumber }, fields["customfield_10016"].TopicFieldOptionsDefault.ToArray());
            Assert.Equal(TopicField.PropertyText, fields["customfield_10020"].TopicFieldDefault);

            Assert.True(fields["labels"].Schema.IsArrayType);
            Assert.False(fields["summary"].Schema.IsArrayType);
            // The issuekey entry has no "schema" member, so Schema stays null. Code that reads it
            // must expect null.
            Assert.Null(fields["issuekey"].Schema);

            Assert.Equal(TopicField.Tag, JiraFieldDescription.GetBuildInTopicFieldDefault("status"));
            // Built-in defaults are looked up by field id alone, and a custom field id returns
            // null.
            Assert.Null(JiraFieldDescription.GetBuildInTopicFieldDefault("customfield_10020"));
        }

        [Fact]
        public void FieldListGivesDefaultMappingGroupingAndEditRules()
        {
            var fields = ReadFieldList();

            // Six fields are mapped by default, in the order given by MappedByDefaultOrder, with
            // summary first.
            Assert.Equal(new[] { "summary", "issuekey", "description", "priority", "assignee", "status" },
                fields.Values.Where(f => f.IsMappedByDefault).OrderBy(f => f.MappedByDefaultOrder).Select(f => f.Id));

            Assert.Equal(new[] { "assignee", "fixVersions", "issuetype", "labels", "priority", "status" },
                fields.Values.Where(f => f.CanGroupBy).Select(f => f.Id).OrderBy(id => id));
            // Three of the six groupable fields are suggested for grouping, in the order status,
            // priority, assignee.
            Assert.Equal(new[] { "status", "priority", "assignee" },
                fields.Values.Where(f => f.IsGroupSuggested).OrderBy(f => f.GroupSuggestedOrder).Select(f => f.Id));

            Assert.Equal(new[] { "assignee", "priority" }, fields.Values.Where(f => f.IsEditable).Select(f => f.Id).OrderBy(id => id));
            // Status is changed through a transition, not edited as a field, yet its allowed
            // values are offered like those of the two editable fields.
            Assert.Equal(new[] { "status" }, fields.Values.Where(f => f.IsTransition).Select(f => f.Id));
            Assert.Equal(new[] { "assignee", "priority", "status" },
                fields.Values.Where(f => f.IsAllowedValuesEnabled).Select(f => f.Id).OrderBy(id => id));
        }

        /// <summary>
        /// TranslateIssue builds each issue's browse link from this base address plus the issue
        /// key.
        /// </summary>
        private const string c_baseUrl = "https://jira.example";

        // An issue as the search answers it, with renderedFields, editmeta and transitions expanded.
        private const string c_issue = @"{
            ""id"": ""10001"", ""key"": ""PRJ-1"",
            ""fields"": {
                ""summary"": ""Fix login"",
                ""description"": ""See PRJ-2"",
                ""priority"": { ""id"": ""2"", ""name"": ""High"", ""iconUrl"": ""https://jira.example/high.svg"" },
                ""assignee"": { ""accountId"": ""acc-1"", ""displayName"": ""Alice"", ""emailAddress"": ""alice@example.com"" },
                ""status"": { ""id"": ""3"", ""name"": ""In Progress"", ""iconUrl"": ""https://jira.example/progress.png"" },
                ""labels"": [ ""ui"", ""login"" ],
                ""duedate"": ""2024-03-01"",
                ""customfield_10016"": 5,
                ""customfield_10020"": null,
                ""comment"": { ""comments"": [ { ""id"": ""c1"", ""author"": { ""displayName"": ""Bob"" }, ""body"": ""Looks *good*"", ""created"": ""2024-02-01T09:30:00.000+0000"" } ] },
                ""issuelinks"": [
                    { ""id"": ""l1"", ""type"": { ""name"": ""Blocks"", ""inward"": ""is blocked by"", ""outward"": ""blocks"" }, ""outwardIssue"": { ""id"": ""10002"", ""key"": ""PRJ-2"" } },
                    { ""id"": ""l2"", ""type"": { ""name"": ""Blocks"", ""inward"": ""is blocked by"", ""outward"": ""blocks"" }, ""inwardIssue"": { ""id"": ""10003"", ""key"": ""PRJ-3"" } }
                ]
            },
            ""renderedFields"": {
                ""description"": ""<p>See <a href=\""/browse/PRJ-2\"">PRJ-2</a></p>"",
                ""comment"": { ""comments"": [ { ""id"": ""c1"", ""body"": ""<p>Looks <b>good</b></p>"" } ] },
                ""labels"": null
            },
            ""editmeta"": { ""fields"": {
                ""priority"": { ""allowedValues"": [ { ""id"": ""1"", ""name"": ""Highest"" }, { ""id"": ""2"", ""name"": ""High"" }, { ""id"": ""3"", ""name"": ""Medium"" } ] },
                ""assignee"": { ""required"": false }
            } },
            ""transitions"": [
                { ""id"": ""21"", ""name"": ""Finish"", ""to"": { ""id"": ""5"", ""name"": ""Done"" } },
                { ""id"": ""11"", ""name"": ""Stop progress"", ""to"": { ""id"": ""1"", ""name"": ""To Do"" } }
            ]
        }";

        /// <summary>
        /// Display names by field id, passed to Deserialize next to the issue JSON.
        /// </summary>
        private static readonly JObject c_names = JObject.Parse(@"{ ""labels"": ""Labels"", ""duedate"": ""Due date"", ""customfield_10016"": ""Story points"", ""status"": ""Status"" }");

        /// <summary>
        /// The constant is parsed on each call, so every test gets its own issue.
        /// </summary>
        private static JiraIssue ReadIssue() => JiraIssueUtilities.Deserialize(JObject.Parse(c_issue), c_names);

        /// <summary>
        /// With no arguments this gives an empty mapping list, and TranslateIssue then still builds
        /// a topic with its id.
        /// </summary>
        private static IEnumerable<JiraQueryFieldMapping> Mappings(params (string FieldId, TopicField TopicField)[] mappings)
        {
            return mappings.Select(m => new JiraQueryFieldMapping { FieldId = m.FieldId, TopicField = m.TopicField }).ToList();
        }

        private static JObject FieldOf(JObject topic, string section, string fieldId)
        {
            // Single throws when a section has no entry or several entries with the id, so each
            // lookup also checks that the field appears exactly once.
            return (JObject)topic[section].Single(f => (string)f["id"] == fieldId);
        }

        // The refresh job: an issue read from a search answer, translated with the query's mappings.
        [Fact]
        public void IssueTranslatesToATopicByTheMappings()
        {
            var issue = ReadIssue();
            var mappings = Mappings(("summary", TopicField.Text), ("issuekey", TopicField.Hyperlink), ("description", TopicField.Notes),
                ("priority", TopicField.Priority), ("assignee", TopicField.Resource), ("status", TopicField.Tag), ("labels", TopicField.Tag),
                ("duedate", TopicField.DueDate), ("customfield_10016", TopicField.PropertyNumber), ("customfield_10020", TopicField.PropertyText),
                ("comment", TopicField.Comments));

            // The topic groups its fields into a section per kind of topic field: text, links,
            // notesHtml, priority, resources, tags, dueDate, properties and comments.
            var topic = JiraTopicFieldMapping.TranslateIssue(issue, mappings, ReadFieldList().Values, c_baseUrl);

            Assert.Equal("10001", (string)topic["id"]);
            Assert.Equal(new[] { "Fix login" }, FieldOf(topic, "text", "summary")["values"].Values<string>());
            // Summary has no editmeta entry, so it is read-only. Priority has one, so it stays
            // editable.
            Assert.True((bool)FieldOf(topic, "text", "summary")["readOnly"]);
            Assert.Equal("https://jira.example/browse/PRJ-1", (string)FieldOf(topic, "links", "issuekey")["values"][0]["url"]);
            // The description comes from the rendered HTML, whose relative browse link has been
            // made absolute with the base address.
            Assert.Contains("https://jira.example/browse/PRJ-2", (string)FieldOf(topic, "notesHtml", "description")["values"][0]);

            var priority = FieldOf(topic, "priority", "priority");
            // The issue's priority is id 2 of the three allowed values.
            Assert.Equal(2, (int)priority["values"][0]);
            Assert.False((bool)priority["readOnly"]);

            var assignee = FieldOf(topic, "resources", "assignee");
            Assert.Equal("acc-1", (string)assignee["values"][0]["id"]);
            Assert.Equal("Alice", (string)assignee["values"][0]["name"]);

            var status = FieldOf(topic, "tags", "status");
            Assert.Equal(new[] { "In Progress" }, status["values"].Values<string>());
            // A status's allowed values are the target names of the transitions, in their given
            // order. The current status itself is not one of them.
            Assert.Equal(new[] { "Done", "To Do" }, status["allowedValues"].Values<string>());
            Assert.False((bool)status["readOnly"]);
            var labels = FieldOf(topic, "tags", "labels");
            Assert.Equal(new[] { "ui", "login" }, labels["values"].Values<string>());
            Assert.Equal("Labels", (string)labels["name"]);
            Assert.True((bool)labels["multipleValues"]);
            // Labels is an array field, so it takes several values, but it has no editmeta entry,
            // so it offers no allowed values.
            Assert.Empty(labels["allowedValues"]);

            Assert.Equal(new DateTime(2024, 3, 1), (DateTime)FieldOf(topic, "dueDate", "duedate")["values"][0]);
            Assert.Equal(5.0, (double)FieldOf(topic, "properties", "customfield_10016")["values"][0]);
            // customfield_10020 is null in the issue, so no property entry is made for it.
            Assert.DoesNotContain(topic["properties"], f => (string)f["id"] == "customfield_10020");

            var comment = FieldOf(topic, "comments", "comment")["values"].Single();
            Assert.Equal("Bob", (string)comment["author"]);
            // The comment text is the rendered HTML, not the raw markup body.
            Assert.Equal("<p>Looks <b>good</b></p>", (string)comment["text"]);
            // The time is compared in UTC, so the check holds on a machine in any time zone.
            Assert.Equal(new DateTime(2024, 2, 1, 9, 30, 0, DateTimeKind.Utc), ((DateTime)comment["created"]).ToUniversalTime());
        }

        // Outward links become relationships; inward ones only hyperlinks.
        [Fact]
        public void LinkedIssuesKeepTheirDirection()
        {
            var issue = ReadIssue();
            // Two separate topics are built so that each link style writes into its own topic.
            var relationships = JiraTopicFieldMapping.TranslateIssue(issue, Mappings(), ReadFieldList().Values, c_baseUrl);
            var hyperlinks = JiraTopicFieldMapping.TranslateIssue(issue, Mappings(), ReadFieldList().Values, c_baseUrl);

            foreach (var link in issue.LinkedIssues)
            {
                JiraTopicFieldMapping.AddIssueLink(relationships, JiraQueryLinkStyle.Relationship, link, c_baseUrl);
                JiraTopicFieldMapping.AddIssueLink(hyperlinks, JiraQueryLinkStyle.Hyperlink, link, c_baseUrl);
            }

            // Only the outward link to issue 10002 becomes a relationship, with the type's outward
            // text. The inward link adds only a hyperlink, so the hyperlink topic gets both keys
            // in link order.
            var relationship = relationships["relationships"].Single();
            Assert.Equal("Blocks", (string)relationship["name"]);
            Assert.Equal("10002", (string)relationship["values"][0]["id"]);
            Assert.Equal("blocks", (string)relationship["values"][0]["text"]);
            Assert.Equal(new[] { "https://jira.example/browse/PRJ-2", "https://jira.example/browse/PRJ-3" },
                hyperlinks["links"].Select(l => (string)l["values"][0]["url"]));
        }

        // Grouping a query's result puts an issue under each display text of the group-by field.
        [Fact]
        public void GroupValuesAreTheDisplayTextsOfTheField()
        {
            var issue = ReadIssue();

            // Each element of an array field is its own group value, a user gives its display
            // name, and a null field gives no groups.
            Assert.Equal(new[] { "ui", "login" }, issue.GetFieldGroupValues("labels"));
            Assert.Equal(new[] { "Alice" }, issue.GetFieldGroupValues("assignee"));
            Assert.Equal(new[] { "In Progress" }, issue.GetFieldGroupValues("status"));
            Assert.Empty(issue.GetFieldGroupValues("customfield_10020"));

            // A Data Center user's name is the login; the group is the display name.
            var dataCenterIssue = JObject.Parse(c_issue);
            // The assignee is replaced by the older user shape, in which "name" is a login and
            // "key" is an internal key, so only displayName may be used as the group.
            dataCenterIssue["fields"]["assignee"] = JObject.Parse(@"{ ""name"": ""alice"", ""key"": ""JIRAUSER10000"", ""displayName"": ""Alice Archer"" }");
            Assert.Equal(new[] { "Alice Archer" }, JiraIssueUtilities.Deserialize(dataCenterIssue, c_names).GetFieldGroupValues("assignee"));
        }

        // The edit job: the edited topic against the issue as Jira has it now.
        [Fact]
        public void EditedTopicGivesTheUpdateAndTransitionBodies()
        {
            var original = ReadIssue();
            var mappings = Mappings(("priority", TopicField.Priority), ("assignee", TopicField.Resource), ("status", TopicField.Icon));
            var topic = JiraTopicFieldMapping.TranslateIssue(original, mappings, ReadFieldList().Values, c_baseUrl);

            // Turning the unchanged topic back and comparing it with the original gives an update
            // body and a transition body with no values, so nothing is sent.
            var unchanged = JiraIssueFieldMapping.TranslateTopic(topic);
            Assert.False(JiraIssue.BuildUpdateIssueJson(original, unchanged, EmjRemoteConnectionType.Cloud).HasValues);
            Assert.False(JiraIssue.BuildTransitionIssueJson(original, unchanged, EmjRemoteConnectionType.Cloud).HasValues);

            // Each section has a single field here, so [0] picks it. Status was mapped as an icon,
            // so its text lives in "icons".
            topic["priority"][0]["values"] = new JArray(3);
            topic["resources"][0]["values"] = new JArray(new JObject { { "id", "acc-2" }, { "name", "Carol" } });
            // The lower-case "done" still selects transition 21, whose target is Done.
            topic["icons"][0]["values"][0]["text"] = "done";
            var changed = JiraIssueFieldMapping.TranslateTopic(topic);

            Assert.Equal(JObject.Parse(@"{ ""fields"": { ""priority"": { ""id"": ""3"" }, ""assignee"": { ""accountId"": ""acc-2"" } } }"),
                JiraIssue.BuildUpdateIssueJson(original, changed, EmjRemoteConnectionType.Cloud), JToken.EqualityComparer);
            // On-premises servers name the assignee by "name", while Cloud uses "accountId". The
            // new resource id is used in both cases.
            Assert.Equal("acc-2", (string)JiraIssue.BuildUpdateIssueJson(original, changed, EmjRemoteConnectionType.OnPremises)["fields"]["assignee"]["name"]);
            Assert.Equal(JObject.Parse(@"{ ""transition"": { ""id"": ""21"" } }"),
                JiraIssue.BuildTransitionIssueJson(original, changed, EmjRemoteConnectionType.Cloud), JToken.EqualityComparer);

            // An empty resource list sends assignee as JSON null, which clears it rather than
            // leaving it unchanged.
            topic["resources"][0]["values"] = new JArray();
            Assert.Equal(JTokenType.Null, JiraIssue.BuildUpdateIssueJson(original, JiraIssueFieldMapping.TranslateTopic(topic), EmjRemoteConnectionType.Cloud)["fields"]["assignee"].Type);
        }

        [Fact]
        public void EditsJiraCannotTakeAreRefused()
        {
            var original = ReadIssue();
            var topic = JiraTopicFieldMapping.TranslateIssue(original, Mappings(("priority", TopicField.Priority), ("status", TopicField.Tag)),
                ReadFieldList().Values, c_baseUrl);
            // The changed issue is built from the topic at the moment of each call, so each edit
            // below is checked against the same original issue.
            string Refusal(Func<JiraIssue, JObject> build) => Assert.Throws<InvalidOperationException>(() => build(JiraIssueFieldMapping.TranslateTopic(topic))).Message;

            // Priority 4 is beyond the three allowed values, and an empty priority is refused with
            // its own message.
            topic["priority"][0]["values"] = new JArray(4);
            Assert.Equal(Properties.Resources.ErrorJiraInvalidPriorityValue, Refusal(c => JiraIssue.BuildUpdateIssueJson(original, c, EmjRemoteConnectionType.Cloud)));
            topic["priority"][0]["values"] = new JArray();
            Assert.Equal(Properties.Resources.ErrorJiraInvalidNonPriority, Refusal(c => JiraIssue.BuildUpdateIssueJson(original, c, EmjRemoteConnectionType.Cloud)));
            // No transition leads to Blocked, so the message names the status that was asked for.
            topic["tags"][0]["values"] = new JArray("Blocked");
            Assert.Equal(string.Format(Properties.Resources.ErrorJiraNoTransactionToStatusFormat, "Blocked"),
                Refusal(c => JiraIssue.BuildTransitionIssueJson(original, c, EmjRemoteConnectionType.Cloud)));
            // Without its id, a topic cannot be turned back into an issue at all.
            topic.Remove("id");
            Assert.Throws<InvalidOperationException>(() => JiraIssueFieldMapping.TranslateTopic(topic));
        }
    }
}
