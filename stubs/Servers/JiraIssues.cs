// Stand-in for Jira (see JiraService.cs): the issues. issues.json keeps each issue's fields in short form (issue type, priority
// and status by name, users by name, the project by key, the parent by key); the answers expand them into Jira's objects, add
// sub-tasks, links, comments and attachments, and the renderedFields, names, editmeta and transitions expansions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public sealed partial class JiraService
    {
        IEnumerable<JObject> Issues => m_issues.Cast<JObject>();

        JObject TryFindIssue(string any) =>
            Issues.FirstOrDefault(i => (string)i["id"] == any || string.Equals((string)i["key"], any, IgnoreCase));

        JObject FindIssue(string any) =>
            TryFindIssue(any) ?? throw Error(HttpStatusCode.NotFound, "Issue does not exist or you do not have permission to see it.");

        static JToken Named(JToken list, JToken any) =>
            (string)any == null ? null : list.FirstOrDefault(x => new[] { "name", "id", "key" }.Any(k => string.Equals((string)x[k], (string)any, IgnoreCase)));

        // A copy whose relative icon and avatar addresses point at the site.
        static JToken OnSite(Call call, JToken token)
        {
            var copy = token.DeepClone();
            foreach (var url in copy.SelectTokens("$..iconUrl").Concat(copy.SelectTokens("$..avatarUrl")).OfType<JValue>().ToList())
                if (!((string)url).StartsWith("http", StringComparison.Ordinal))
                    url.Value = call.Site + "/" + url;
            return copy;
        }

        JObject IssueRef(Call call, JObject issue) => new JObject
        {
            ["id"] = issue["id"],
            ["key"] = issue["key"],
            ["self"] = call.Api + "issue/" + issue["id"],
            ["fields"] = new JObject(new[] { "summary", "status", "priority", "issuetype" }.Select(f => new JProperty(f, FieldValue(call, issue, f))))
        };

        // The value of a field as Jira answers it.
        JToken FieldValue(Call call, JObject issue, string id)
        {
            JToken raw = issue["fields"][id];
            string key = (string)issue["key"];
            switch (id)
            {
                case "issuetype":
                case "priority":
                case "status":
                    return raw == null ? null : OnSite(call, Named(m_site[id], raw));
                case "project":
                    return ProjectJson(call, FindProject((string)raw));
                case "assignee":
                case "reporter":
                    return raw == null ? null : UserJson(call, FindUser((string)raw));
                case "parent":
                    return raw == null ? null : IssueRef(call, FindIssue((string)raw));
                case "subtasks":
                    return new JArray(Issues.Where(i => (string)i["fields"]["parent"] == key).Select(i => IssueRef(call, i)));
                case "issuelinks":
                    return new JArray(m_site["links"].Where(l => (string)l["from"] == key || (string)l["to"] == key).Select(l => new JObject
                    {
                        ["id"] = l["id"],
                        ["self"] = call.Api + "issueLink/" + l["id"],
                        ["type"] = Named(m_site["linkTypes"], l["type"]).DeepClone(),
                        [(string)l["from"] == key ? "outwardIssue" : "inwardIssue"] =
                            IssueRef(call, FindIssue((string)l[(string)l["from"] == key ? "to" : "from"]))
                    }));
                // Each comment's updated time and updateAuthor repeat its created time and author,
                // and all comments come back in one page starting at 0, whereas Jira records the
                // last edit separately and pages the list.
                case "comment":
                    var comments = (raw ?? new JArray()).Select(c => new JObject
                    {
                        ["self"] = call.Api + "issue/" + issue["id"] + "/comment/" + c["id"],
                        ["id"] = c["id"],
                        ["author"] = UserJson(call, FindUser((string)c["author"])),
                        ["body"] = c["body"],
                        ["updateAuthor"] = UserJson(call, FindUser((string)c["author"])),
                        ["created"] = c["created"],
                        ["updated"] = c["created"]
                    }).ToList();
                    return new JObject { ["comments"] = new JArray(comments), ["maxResults"] = comments.Count, ["total"] = comments.Count, ["startAt"] = 0 };
                case "attachment":
                    return new JArray((raw ?? new JArray()).Select(a => new JObject
                    {
                        ["self"] = call.Api + "attachment/" + a["id"],
                        ["id"] = a["id"],
                        ["filename"] = a["filename"],
                        ["author"] = UserJson(call, FindUser((string)a["author"])),
                        ["created"] = a["created"],
                        ["size"] = new FileInfo(DataPath("jira", "attachments", a["id"] + Path.GetExtension((string)a["filename"]))).Length,
                        ["mimeType"] = a["mimeType"],
                        ["content"] = call.Api + "attachment/content/" + a["id"],
                        ["thumbnail"] = call.Api + "attachment/thumbnail/" + a["id"]
                    }));
                default:
                    return raw?.DeepClone();
            }
        }

        // The rendered form: text as HTML, dates as the site shows them; the others have none.
        JToken Rendered(string id, JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
                return null;
            if (id == "comment")
            {
                var copy = value.DeepClone();
                foreach (var comment in copy["comments"])
                    comment["body"] = Html((string)comment["body"]);
                return copy;
            }
            switch ((string)m_fields.First(f => (string)f["id"] == id)["schema"]?["type"])
            {
                case "string" when id == "description":
                    return Html((string)value);
                case "date":
                    return DateTime.ParseExact((string)value, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("dd/MMM/yy", CultureInfo.InvariantCulture);
                case "datetime":
                    return DateTime.ParseExact(((string)value).Substring(0, 19), "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
                        .ToString("dd/MMM/yy h:mm tt", CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The text is only HTML-encoded, with line breaks kept as br tags, whereas Jira renders
        /// the wiki markup of a description or comment into HTML.
        /// </summary>
        static string Html(string text) => "<p>" + HttpUtility.HtmlEncode(text).Replace("\n", "<br/>\n") + "</p>";

        // Which fields are answered: those named, all, or the navigable ones; "-id" leaves one out.
        static bool Wanted(JToken field, ICollection<string> wanted, string otherwise)
        {
            string id = (string)field["id"];
            wanted = wanted == null || wanted.Count == 0 ? new[] { otherwise } : wanted;
            return !wanted.Contains("-" + id)
                   && (wanted.Contains(id) || wanted.Contains("*all") || wanted.Contains("*navigable") && (bool)field["navigable"]);
        }

        JObject IssueJson(Call call, JObject issue, ICollection<string> wanted, string otherwise, ICollection<string> expand, JObject names)
        {
            var fields = new JObject();
            foreach (var field in m_fields.Where(f => (string)f["id"] != "issuekey" && Wanted(f, wanted, otherwise)))
            {
                fields[(string)field["id"]] = FieldValue(call, issue, (string)field["id"]);
                if (names != null)
                    names[(string)field["id"]] = field["name"];
            }
            var json = new JObject
            {
                ["expand"] = "renderedFields,names,schema,operations,editmeta,changelog,versionedRepresentations",
                ["id"] = issue["id"],
                ["self"] = call.Api + "issue/" + issue["id"],
                ["key"] = issue["key"]
            };
            // Only renderedFields, editmeta and transitions are added here, and names only when
            // the caller passes an object for it. Asking for schema, operations, changelog or
            // versionedRepresentations adds nothing, though the expand string names them and Jira
            // fills them in.
            if (expand.Contains("renderedFields"))
                json["renderedFields"] = new JObject(fields.Properties().Select(p => new JProperty(p.Name, Rendered(p.Name, p.Value))));
            if (expand.Contains("editmeta"))
                json["editmeta"] = new JObject { ["fields"] = EditMeta(call, issue) };
            if (expand.Contains("transitions"))
                json["transitions"] = Transitions(call, issue);
            json["fields"] = fields;
            return json;
        }

        JObject EditMeta(Call call, JObject issue)
        {
            var meta = new JObject();
            foreach (string id in m_site["editable"])
            {
                var field = m_fields.First(f => (string)f["id"] == id);
                var entry = new JObject
                {
                    ["required"] = id == "summary",
                    ["schema"] = field["schema"],
                    ["name"] = field["name"],
                    ["key"] = id,
                    ["operations"] = id == "labels" ? new JArray("add", "set", "remove") : new JArray("set")
                };
                if (id == "priority")
                    entry["allowedValues"] = OnSite(call, m_site["priority"]);
                if (id == "assignee")
                    entry["autoCompleteUrl"] = call.Api + "user/assignable/search?issueKey=" + issue["key"] + (call.Cloud ? "&query=" : "&username=");
                meta[id] = entry;
            }
            return meta;
        }

        // The transitions of the workflow that lead away from the issue's status.
        JArray Transitions(Call call, JObject issue) =>
            new JArray(m_site["transitions"].Where(t => (string)t["to"] != (string)issue["fields"]["status"]).Select(t => new JObject
            {
                ["id"] = t["id"],
                ["name"] = t["name"],
                ["to"] = OnSite(call, Named(m_site["status"], t["to"])),
                ["hasScreen"] = false,
                ["isGlobal"] = true,
                ["isInitial"] = false,
                ["isAvailable"] = true,
                ["isConditional"] = false
            }));

        JObject GetIssue(Call call, string id)
        {
            var expand = Names(call.Query, "expand") ?? new List<string>();
            var names = expand.Contains("names") ? new JObject() : null;
            var json = IssueJson(call, FindIssue(id), Names(call.Query, "fields"), "*all", expand, names);
            if (names != null)
                json["names"] = names;
            return json;
        }

        JObject Search(Call call, JToken body) =>
            Search(call, (string)body["jql"], (int?)body["startAt"] ?? 0, (int?)body["maxResults"] ?? 50,
                body["fields"]?.Select(f => (string)f).ToList(), body["expand"]?.Select(e => (string)e).ToList());

        JObject Search(Call call, string jql, int startAt, int maxResults, List<string> fields, List<string> expand)
        {
            var found = new JqlQuery(jql, name => JqlField(call, name), (name, args) => JqlFunction(call, name, args)).Apply(Issues);
            expand = expand ?? new List<string>();
            maxResults = Math.Min(maxResults, 100);
            var names = expand.Contains("names") ? new JObject() : null;
            var result = new JObject
            {
                ["expand"] = "schema,names",
                ["startAt"] = startAt,
                ["maxResults"] = maxResults,
                ["total"] = found.Count,
                ["issues"] = new JArray(found.Skip(startAt).Take(maxResults).Select(i => IssueJson(call, i, fields, "*navigable", expand, names)))
            };
            if (names != null)
                result["names"] = names;
            return result;
        }

        // The values a JQL clause compares for a field: an issue's key and id, or the scalars of the field's value.
        Func<JObject, IEnumerable<string>> JqlField(Call call, string name)
        {
            var field = m_fields.FirstOrDefault(f => string.Equals((string)f["name"], name, IgnoreCase)
                                                     || f["clauseNames"].Any(n => string.Equals((string)n, name, IgnoreCase)))
                        ?? throw Error(HttpStatusCode.BadRequest, $"Field '{name}' does not exist or you do not have permission to view it.");
            string id = (string)field["id"];
            if (id == "issuekey")
                return issue => new[] { (string)issue["key"], (string)issue["id"] };
            return issue => Scalars(FieldValue(call, issue, id));
        }

        static IEnumerable<string> Scalars(JToken value)
        {
            switch (value)
            {
                case JArray array:
                    return array.SelectMany(Scalars);
                case JObject json:
                    return new[] { "id", "key", "name", "value", "accountId", "displayName" }.Select(k => json[k]).OfType<JValue>().SelectMany(Scalars);
                case JValue scalar when scalar.Type != JTokenType.Null:
                    return new[] { Convert.ToString(scalar.Value, CultureInfo.InvariantCulture) };
                default:
                    return Enumerable.Empty<string>();
            }
        }

        IEnumerable<string> JqlFunction(Call call, string name, List<string> args)
        {
            switch (name.ToLowerInvariant())
            {
                case "currentuser":
                    return UserKeys(Me);
                case "membersof":
                    var group = m_site["groups"].FirstOrDefault(g => args.Count == 1 && string.Equals((string)g["name"], args[0], IgnoreCase))
                                ?? throw Error(HttpStatusCode.BadRequest, $"Function 'membersOf' can not generate a list of usernames for group '{args.FirstOrDefault()}'.");
                    return group["members"].SelectMany(m => UserKeys(FindUser((string)m)));
                case "linkedissues":
                    var issue = args.Count > 0 ? TryFindIssue(args[0]) : null;
                    if (issue == null || args.Count > 2)
                        throw Error(HttpStatusCode.BadRequest, $"Issue '{args.FirstOrDefault()}' could not be found in function 'linkedIssues'.");
                    string key = (string)issue["key"];
                    return m_site["links"]
                        .Where(l => (string)l["from"] == key || (string)l["to"] == key)
                        .Where(l => args.Count == 1 || new[] { "name", "inward", "outward" }
                                        .Any(k => string.Equals((string)Named(m_site["linkTypes"], l["type"])[k], args[1], IgnoreCase)))
                        .Select(l => FindIssue((string)l[(string)l["from"] == key ? "to" : "from"]))
                        .SelectMany(i => new[] { (string)i["key"], (string)i["id"] });
                // Only currentUser, membersOf and linkedIssues are known here, so any other Jira
                // function, such as now(), gets this error.
                default:
                    throw Error(HttpStatusCode.BadRequest, $"Unable to find JQL function '{name}({string.Join(", ", args)})'.");
            }
        }

        void Save() => File.WriteAllText(DataPath("jira", "issues.json"), m_issues.ToString());

        // PUT issue: "fields" sets, "update" sets, adds or removes; all is checked before anything changes.
        JToken EditIssue(Call call, string id)
        {
            var issue = FindIssue(id);
            var body = Body(call);
            var edits = new List<(string Field, string Operation, JToken Value)>();
            foreach (var p in (body["fields"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                edits.Add((p.Name, "set", p.Value));
            foreach (var p in (body["update"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                foreach (var operation in p.Value.Children<JObject>().SelectMany(o => o.Properties()))
                    edits.Add((p.Name, operation.Name, operation.Value));

            var errors = new JObject();
            var values = edits.Select(e => (e.Field, e.Operation, Value: Stored(call, e.Field, e.Value, errors))).ToList();
            if (errors.HasValues)
                throw new JiraException(HttpStatusCode.BadRequest, new JObject { ["errorMessages"] = new JArray(), ["errors"] = errors });

            var fields = (JObject)issue["fields"];
            foreach (var (field, operation, value) in values)
            {
                if (operation == "set" && value.Type == JTokenType.Null)
                    fields.Remove(field);
                else if (operation == "set")
                    fields[field] = value;
                else
                {
                    // Any operation other than set and add removes equal entries, and no check is
                    // made against the operations the field's editmeta allows, as Jira makes.
                    var list = fields[field] as JArray ?? new JArray();
                    fields[field] = list;
                    if (operation == "add")
                        list.Add(value);
                    else
                        list.Where(x => JToken.DeepEquals(x, value)).ToList().ForEach(x => x.Remove());
                }
            }
            fields["updated"] = Now();
            Save();
            return null;
        }

        // The short form kept of an edited value; a value that can't be set adds an error under its field.
        JToken Stored(Call call, string field, JToken value, JObject errors)
        {
            if (!m_site["editable"].Any(e => (string)e == field))
                errors[field] = $"Field '{field}' cannot be set. It is not on the appropriate screen, or unknown.";
            else if (field == "priority")
            {
                var priority = value.Type == JTokenType.Object ? Named(m_site["priority"], value["id"] ?? value["name"]) : null;
                if (priority != null)
                    return priority["name"];
                errors[field] = "Specify a valid 'id' or 'name' for Priority";
            }
            else if (field == "assignee" && value.Type != JTokenType.Null)
            {
                string who = (string)(value["accountId"] ?? value["name"] ?? value["key"]);
                var user = who == null ? null : FindUser(who);
                if (user != null && (bool)user["active"])
                    return user["name"];
                errors[field] = user == null ? $"User '{who}' does not exist." : $"User '{who}' cannot be assigned issues.";
            }
            else
                return value.DeepClone();
            return null;
        }

        JToken TransitionIssue(Call call, string id)
        {
            var issue = FindIssue(id);
            string transition = (string)Body(call)["transition"]?["id"];
            // The offered list holds every workflow transition whose target differs from the
            // issue's status, each flagged global and available. Jira offers only the transitions
            // its workflow allows from the current status, subject to their conditions.
            var to = Transitions(call, issue).FirstOrDefault(t => (string)t["id"] == transition)
                     ?? throw Error(HttpStatusCode.BadRequest, $"Transition id '{transition}' is not valid for this issue.");
            issue["fields"]["status"] = to["to"]["name"];
            issue["fields"]["updated"] = Now();
            Save();
            return null;
        }
    }
}
