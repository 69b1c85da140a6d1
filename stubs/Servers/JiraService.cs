// Stand-in for Jira, which can't be had here. Data Center under /jira/: the REST API 2 under rest/api/2/ and the OAuth 2.0
// authorize and token endpoints under rest/oauth2/latest/. Cloud under /jira-cloud/: the OAuth authorize, oauth/token and
// oauth/token/accessible-resources endpoints, and the site's REST API 2 under ex/jira/{cloudId}/rest/api/2/. It serves the calls
// JiraRemoteDataClient makes on the sample site in data/jira (site.json: users, groups, projects, workflow, links, filters;
// fields.json; issues.json, written back on edits; attachments/), answers failures in Jira's error body shape, and draws
// avatars and icons as SVG. The sign-in is a plain stand-in: authorize redirects at once with a code for the site's own user.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public sealed partial class JiraService : StandInService
    {
        const string ApiPath = "rest/api/2/";
        const string AuthPath = "rest/oauth2/latest/";
        const int TokenLifetime = 3600;
        const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

        // Returned by a route that has written its answer itself.
        static readonly JToken Written = new JValue("written");

        readonly JObject m_site;
        readonly JArray m_fields;
        readonly JArray m_issues;
        readonly (string Method, string Pattern, Func<Call, string, JToken> Answer)[] m_routes;
        readonly Dictionary<string, (string RedirectUri, string Scope)> m_codes = new Dictionary<string, (string, string)>();
        readonly Dictionary<string, DateTime> m_accessTokens = new Dictionary<string, DateTime>();
        readonly Dictionary<string, string> m_refreshTokens = new Dictionary<string, string>();

        public JiraService(StandInServer server) : base(server)
        {
            m_site = (JObject)Parse(File.ReadAllText(DataPath("jira", "site.json")));
            m_fields = (JArray)Parse(File.ReadAllText(DataPath("jira", "fields.json")));
            m_issues = (JArray)Parse(File.ReadAllText(DataPath("jira", "issues.json")));
            m_routes = new (string, string, Func<Call, string, JToken>)[]
            {
                ("GET", "myself", (c, _) => UserJson(c, Me)),
                ("GET", "serverInfo", (c, _) => ServerInfo(c)),
                ("GET", "field", (c, _) => m_fields),
                ("GET", "filter/favourite", (c, _) => new JArray(Filters(c, f => (bool)f["favourite"]))),
                ("GET", "filter/my", (c, _) => new JArray(Filters(c, f => (string)f["owner"] == (string)Me["name"]))),
                ("GET", "filter/search", (c, _) => Page(c, Filters(c, f => FilterMatches(c, f)))),
                ("GET", "filter/*", (c, id) => FilterJson(c, FindFilter(id))),
                ("GET", "filter/*/columns", (c, id) => FindFilter(id)["columns"]
                                                      ?? throw Error(HttpStatusCode.NotFound, "The filter has no columns of its own.")),
                ("GET", "user/columns", (c, _) => m_site["columns"]),
                ("GET", "project", (c, _) => new JArray(m_site["projects"].Select(p => ProjectJson(c, p)))),
                ("GET", "project/search", (c, _) => Page(c, m_site["projects"].Select(p => ProjectJson(c, p)))),
                ("GET", "search", (c, _) => Search(c, c.Query["jql"], Number(c.Query["startAt"], 0), Number(c.Query["maxResults"], 50),
                                                   Names(c.Query, "fields"), Names(c.Query, "expand"))),
                ("POST", "search", (c, _) => Search(c, Body(c))),
                ("GET", "issue/*", (c, id) => GetIssue(c, id)),
                ("PUT", "issue/*", (c, id) => EditIssue(c, id)),
                ("GET", "issue/*/transitions", (c, id) => new JObject { ["expand"] = "transitions", ["transitions"] = Transitions(c, FindIssue(id)) }),
                ("POST", "issue/*/transitions", (c, id) => TransitionIssue(c, id)),
                ("GET", "group/bulk", (c, _) => Page(c, m_site["groups"].Select(g => new JObject { ["groupId"] = g["groupId"], ["name"] = g["name"] }))),
                ("GET", "groups/picker", (c, _) => GroupPicker(c)),
                ("GET", "group/member", (c, _) => Page(c, GroupMembers(c))),
                ("GET", "users/search", (c, _) => new JArray(Slice(c, Users.Select(u => UserJson(c, u))))),
                ("GET", "user/search", (c, _) => new JArray(Slice(c, UserSearch(c)))),
                ("GET", "user/assignable/search", (c, _) => new JArray(Slice(c, Assignable(c)))),
                ("GET", "attachment/content/*", (c, id) => Attachment(c, id, false)),
                ("GET", "attachment/thumbnail/*", (c, id) => Attachment(c, id, true)),
            };
        }

        // JSON with its dates kept as the text they are.
        static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.ReadFrom(reader);
        }

        static JToken Body(Call call) => Parse(ReadText(call.Context.Request));

        public override string[] Prefixes => new[] { "/jira/", "/jira-cloud/" };

        // One request: Cloud or Data Center, the site and API addresses its links use, and its query.
        sealed class Call
        {
            public HttpListenerContext Context;
            public bool Cloud;
            public string Site;
            public string Api;
            public NameValueCollection Query;
        }

        // A failure, answered with its status and body.
        sealed class JiraException : Exception
        {
            public JiraException(HttpStatusCode status, JObject body) : base(body.ToString())
            {
                Status = status;
                Body = body;
            }

            public HttpStatusCode Status { get; }
            public JObject Body { get; }
        }

        // Jira's error body: a message, or an error of the field named.
        static JiraException Error(HttpStatusCode status, string message, string field = null) =>
            new JiraException(status, new JObject
            {
                ["errorMessages"] = field == null ? new JArray(message) : new JArray(),
                ["errors"] = field == null ? new JObject() : new JObject { [field] = message }
            });

        static JiraException OAuthError(HttpStatusCode status, string error, string description) =>
            new JiraException(status, new JObject { ["error"] = error, ["error_description"] = description });

        public override void Handle(HttpListenerContext context, string prefix, string path)
        {
            string root = Server.BaseAddress + prefix.Trim('/');
            var call = new Call
            {
                Context = context,
                Cloud = prefix == "/jira-cloud/",
                Site = root,
                Api = root + "/" + ApiPath,
                Query = new NameValueCollection(StringComparer.Ordinal)
            };
            // Jira tells parameter names apart by case.
            var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            foreach (string name in query)
                foreach (string value in query.GetValues(name))
                    call.Query.Add(name, value);
            try
            {
                Route(call, path);
            }
            catch (JiraException e)
            {
                WriteJson(context, e.Status, e.Body);
            }
        }

        void Route(Call call, string path)
        {
            if (call.Cloud && path.StartsWith("ex/jira/", StringComparison.Ordinal))
            {
                string site = "ex/jira/" + m_site["cloud"]["id"] + "/";
                if (!path.StartsWith(site + ApiPath, StringComparison.Ordinal))
                    throw Error(HttpStatusCode.NotFound, "No site is known under " + path);
                call.Api = call.Site + "/" + site + ApiPath;
                Rest(call, path.Substring(site.Length + ApiPath.Length));
            }
            else if (call.Cloud ? path == "authorize" || path == "oauth/authorize" : path == AuthPath + "authorize")
                Authorize(call);
            else if (call.Cloud ? path == "oauth/token" : path == AuthPath + "token")
                Token(call);
            else if (call.Cloud && path == "oauth/token/accessible-resources")
            {
                RequireToken(call);
                WriteJson(call.Context, HttpStatusCode.OK, new JArray(new JObject
                {
                    ["id"] = m_site["cloud"]["id"],
                    ["url"] = call.Site,
                    ["name"] = m_site["cloud"]["name"],
                    ["scopes"] = m_site["scopes"],
                    ["avatarUrl"] = call.Site + "/" + m_site["cloud"]["avatarUrl"]
                }));
            }
            else if (!call.Cloud && path.StartsWith(ApiPath, StringComparison.Ordinal))
                Rest(call, path.Substring(ApiPath.Length));
            else if (path.IndexOf("avatar", IgnoreCase) >= 0 || path.EndsWith(".svg", IgnoreCase))
                Avatar(call, path);
            else
                throw Error(HttpStatusCode.NotFound, "Not found: " + path);
        }

        void Rest(Call call, string path)
        {
            // A valid token is the only check, and the scope granted is never compared with what
            // the call does, whereas Jira enforces scopes.
            RequireToken(call);
            string[] segments = path.TrimEnd('/').Split('/');
            string method = call.Context.Request.HttpMethod;
            foreach (var (routeMethod, pattern, answer) in m_routes)
            {
                string[] parts = pattern.Split('/');
                if (routeMethod != method || parts.Length != segments.Length || parts.Where((p, i) => p != "*" && p != segments[i]).Any())
                    continue;
                string id = segments.Where((s, i) => parts[i] == "*").FirstOrDefault();
                JToken result = answer(call, id);
                if (result == null)
                    Write(call.Context, HttpStatusCode.NoContent, null, new byte[0]);
                else if (result != Written)
                    WriteJson(call.Context, HttpStatusCode.OK, result);
                return;
            }
            throw Error(HttpStatusCode.NotFound, $"null for uri: {call.Context.Request.Url}");
        }

        #region Sign-in

        static string NewToken() => Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

        void RequireToken(Call call)
        {
            string token = BearerToken(call.Context.Request);
            if (token == null || !m_accessTokens.TryGetValue(token, out var expiry) || expiry < DateTime.UtcNow)
                throw Error(HttpStatusCode.Unauthorized, "You are not authenticated. Authentication required to perform this operation.");
        }

        // The user is taken as signed in and agreeing: the answer is the redirect with a code at once.
        void Authorize(Call call)
        {
            var q = call.Query;
            if (string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"]) || q["response_type"] != "code")
                throw OAuthError(HttpStatusCode.BadRequest, "invalid_request", "client_id, redirect_uri and response_type=code are required.");
            string code = NewToken();
            // Codes are stored without an expiry and without the client_id that asked for them, so
            // any client that names the same redirect address can redeem one.
            m_codes[code] = (q["redirect_uri"], q["scope"]);
            string redirect = q["redirect_uri"] + (q["redirect_uri"].Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code);
            if (q["state"] != null)
                redirect += "&state=" + Uri.EscapeDataString(q["state"]);
            Redirect(call.Context, redirect);
        }

        // Tokens for any client: a code from authorize for its redirect address, or a refresh token handed out before (used once).
        void Token(Call call)
        {
            var request = call.Context.Request;
            var form = new NameValueCollection();
            if ((request.ContentType ?? "").IndexOf("json", IgnoreCase) >= 0)
                foreach (var p in ((JObject)Body(call)).Properties())
                    form[p.Name] = (string)p.Value;
            else
                form = ReadForm(request);

            // Only the presence of client_id is checked here and client_secret is never read,
            // whereas Jira rejects an unregistered client or a wrong secret.
            if (string.IsNullOrEmpty(form["client_id"]))
                throw OAuthError(HttpStatusCode.Unauthorized, "invalid_client", "The client is not known.");
            string scope;
            switch (form["grant_type"])
            {
                case "authorization_code":
                    if (form["code"] == null || !m_codes.TryGetValue(form["code"], out var grant) || grant.RedirectUri != form["redirect_uri"])
                        throw OAuthError(HttpStatusCode.BadRequest, "invalid_grant", "The authorization code is not valid.");
                    m_codes.Remove(form["code"]);
                    scope = grant.Scope ?? string.Join(" ", m_site["scopes"]);
                    break;
                case "refresh_token":
                    if (form["refresh_token"] == null || !m_refreshTokens.TryGetValue(form["refresh_token"], out scope))
                        throw OAuthError(HttpStatusCode.BadRequest, "invalid_grant", "Unknown or invalid refresh token.");
                    m_refreshTokens.Remove(form["refresh_token"]);
                    break;
                default:
                    throw OAuthError(HttpStatusCode.BadRequest, "unsupported_grant_type", "The grant type is not supported.");
            }

            string access = NewToken(), refresh = NewToken();
            m_accessTokens[access] = DateTime.UtcNow.AddSeconds(TokenLifetime);
            m_refreshTokens[refresh] = scope;
            WriteJson(call.Context, HttpStatusCode.OK, new JObject
            {
                ["access_token"] = access,
                ["refresh_token"] = refresh,
                ["expires_in"] = TokenLifetime,
                ["token_type"] = "Bearer",
                ["scope"] = scope
            });
        }

        #endregion

        #region Site, users, groups, projects and filters

        /// <summary>
        /// The version, build number and deployment type are fixed for each kind of site, whereas
        /// Jira reports its own.
        /// </summary>
        JObject ServerInfo(Call call) => new JObject
        {
            ["baseUrl"] = call.Site,
            ["version"] = call.Cloud ? "1001.0.0-SNAPSHOT" : "9.12.2",
            ["versionNumbers"] = call.Cloud ? new JArray(1001, 0, 0) : new JArray(9, 12, 2),
            ["deploymentType"] = call.Cloud ? "Cloud" : "Server",
            ["buildNumber"] = call.Cloud ? 100242 : 9120002,
            ["serverTime"] = Now(),
            ["serverTitle"] = "Jira"
        };

        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff+0000");

        static int Number(string text, int otherwise) => int.TryParse(text, out int n) ? n : otherwise;

        // The values of a query parameter, given repeated or as a list.
        static List<string> Names(NameValueCollection query, string name) =>
            query.GetValues(name)?.SelectMany(v => v.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToList();

        IEnumerable<JToken> Slice(Call call, IEnumerable<JToken> all) =>
            all.Skip(Number(call.Query["startAt"], 0)).Take(Number(call.Query["maxResults"], 50));

        // The paged object of the newer endpoints.
        JObject Page(Call call, IEnumerable<JToken> all)
        {
            var list = all.ToList();
            int startAt = Number(call.Query["startAt"], 0), maxResults = Number(call.Query["maxResults"], 50);
            return new JObject
            {
                ["self"] = call.Context.Request.Url.AbsoluteUri,
                ["maxResults"] = maxResults,
                ["startAt"] = startAt,
                ["total"] = list.Count,
                ["isLast"] = startAt + maxResults >= list.Count,
                ["values"] = new JArray(list.Skip(startAt).Take(maxResults))
            };
        }

        IEnumerable<JObject> Users => m_site["users"].Cast<JObject>();

        JObject Me => FindUser((string)m_site["myself"]);

        JObject FindUser(string any) =>
            Users.FirstOrDefault(u => new[] { "name", "key", "accountId" }.Any(k => string.Equals((string)u[k], any, IgnoreCase)));

        static IEnumerable<string> UserKeys(JToken user) =>
            new[] { "name", "key", "accountId", "displayName" }.Select(k => (string)user[k]);

        JObject Avatars(Call call, string path) => new JObject(new[] { ("48x48", "large"), ("24x24", "small"), ("16x16", "xsmall"), ("32x32", "medium") }
            .Select(s => new JProperty(s.Item1, $"{call.Site}/secure/{path}&size={s.Item2}")));

        // Cloud knows a user by accountId, Data Center by name and key.
        JObject UserJson(Call call, JObject user)
        {
            var json = new JObject { ["self"] = call.Api + (call.Cloud ? "user?accountId=" + user["accountId"] : "user?username=" + user["name"]) };
            if (call.Cloud)
            {
                json["accountId"] = user["accountId"];
                json["accountType"] = "atlassian";
            }
            else
            {
                json["key"] = user["key"];
                json["name"] = user["name"];
            }
            json["emailAddress"] = user["emailAddress"];
            json["avatarUrls"] = Avatars(call, "useravatar?ownerId=" + user["name"]);
            json["displayName"] = user["displayName"];
            json["active"] = user["active"];
            // The time zone is always UTC, whereas Jira gives each user's own setting.
            json["timeZone"] = "UTC";
            return json;
        }

        // Data Center's user search: a part of the name, display name or address (".", say, finds everyone); active users unless asked.
        IEnumerable<JToken> UserSearch(Call call)
        {
            string text = call.Query["username"] ?? call.Query["query"] ?? "";
            bool active = call.Query["includeActive"] != "false", inactive = call.Query["includeInactive"] == "true";
            return Users.Where(u => ((bool)u["active"] ? active : inactive)
                                    && new[] { "name", "displayName", "emailAddress" }.Any(k => ((string)u[k]).IndexOf(text, IgnoreCase) >= 0))
                        .Select(u => UserJson(call, u));
        }

        // The active users who may be assigned issues of the issue's or project's project.
        IEnumerable<JToken> Assignable(Call call)
        {
            if (call.Query["issueKey"] != null)
                FindIssue(call.Query["issueKey"]);
            else if (call.Query["project"] != null)
                FindProject(call.Query["project"]);
            else
                throw Error(HttpStatusCode.BadRequest, "The issue key or project key is required.");
            // The issue or project is looked up only so that an unknown one gives 404. Every
            // active user is returned, without Jira's assign-permission check and without
            // filtering by the query or username parameter.
            return Users.Where(u => (bool)u["active"]).Select(u => UserJson(call, u));
        }

        // Cloud names a group by groupId, Data Center by groupname; inactive members only when asked.
        IEnumerable<JToken> GroupMembers(Call call)
        {
            string id = call.Query["groupId"], name = call.Query["groupname"];
            var group = m_site["groups"].FirstOrDefault(g => id != null ? (string)g["groupId"] == id : (string)g["name"] == name)
                        ?? throw Error(HttpStatusCode.NotFound, $"The group '{id ?? name}' does not exist.");
            bool inactive = call.Query["includeInactiveUsers"] == "true";
            return group["members"].Select(m => FindUser((string)m)).Where(u => inactive || (bool)u["active"]).Select(u => UserJson(call, u));
        }

        JObject GroupPicker(Call call)
        {
            string text = call.Query["query"] ?? "";
            // The exclude parameter is not read, and the html below is just the encoded name,
            // without the bold marking of the matched text that Jira adds.
            var groups = m_site["groups"].Where(g => ((string)g["name"]).IndexOf(text, IgnoreCase) >= 0).ToList();
            var shown = groups.Take(Number(call.Query["maxResults"], 20)).ToList();
            return new JObject
            {
                ["header"] = $"Showing {shown.Count} of {groups.Count} matching groups",
                ["total"] = groups.Count,
                ["groups"] = new JArray(shown.Select(g => new JObject
                {
                    ["name"] = g["name"],
                    ["html"] = HttpUtility.HtmlEncode((string)g["name"]),
                    ["labels"] = new JArray(),
                    ["groupId"] = g["groupId"]
                }))
            };
        }

        JToken FindProject(string any) =>
            m_site["projects"].FirstOrDefault(p => (string)p["id"] == any || string.Equals((string)p["key"], any, IgnoreCase))
            ?? throw Error(HttpStatusCode.NotFound, $"No project could be found with key '{any}'.");

        JObject ProjectJson(Call call, JToken project) => new JObject
        {
            ["self"] = call.Api + "project/" + project["id"],
            ["id"] = project["id"],
            ["key"] = project["key"],
            ["name"] = project["name"],
            ["projectTypeKey"] = project["projectTypeKey"],
            ["avatarUrls"] = Avatars(call, "projectavatar?pid=" + project["id"])
        };

        JToken FindFilter(string id) =>
            m_site["filters"].FirstOrDefault(f => (string)f["id"] == id)
            ?? throw Error(HttpStatusCode.BadRequest, "The selected filter is not available to you, perhaps it has been deleted or had its permissions changed.");

        IEnumerable<JToken> Filters(Call call, Func<JToken, bool> where) => m_site["filters"].Where(where).Select(f => FilterJson(call, f));

        // Cloud's filter search: by a part of the name, the owner's accountId and the project it is shared with.
        bool FilterMatches(Call call, JToken filter)
        {
            var q = call.Query;
            return (q["filterName"] == null || ((string)filter["name"]).IndexOf(q["filterName"], IgnoreCase) >= 0)
                   && (q["accountId"] == null || (string)FindUser((string)filter["owner"])["accountId"] == q["accountId"])
                   && (q["projectId"] == null || filter["project"] != null && (string)FindProject((string)filter["project"])["id"] == q["projectId"]);
        }

        JObject FilterJson(Call call, JToken filter) => new JObject
        {
            ["self"] = call.Api + "filter/" + filter["id"],
            ["id"] = filter["id"],
            ["name"] = filter["name"],
            ["owner"] = UserJson(call, FindUser((string)filter["owner"])),
            ["jql"] = filter["jql"],
            ["viewUrl"] = call.Site + "/issues/?filter=" + filter["id"],
            ["searchUrl"] = call.Api + "search?jql=" + Uri.EscapeDataString((string)filter["jql"]),
            ["favourite"] = filter["favourite"],
            ["sharePermissions"] = filter["project"] == null
                ? new JArray()
                : new JArray(new JObject { ["type"] = "project", ["project"] = ProjectJson(call, FindProject((string)filter["project"])) })
        };

        #endregion

        #region Images

        // An SVG avatar or icon, coloured after what it shows.
        void Avatar(Call call, string path)
        {
            string seed = call.Query["ownerId"] ?? call.Query["pid"] ?? call.Query["avatarId"] ?? path;
            uint hash = 2166136261;
            foreach (char c in seed)
                hash = (hash ^ c) * 16777619;
            string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"48\" height=\"48\" viewBox=\"0 0 48 48\">"
                         + $"<circle cx=\"24\" cy=\"24\" r=\"24\" fill=\"#{hash & 0xFFFFFF:x6}\"/>"
                         + "<rect x=\"14\" y=\"14\" width=\"20\" height=\"20\" rx=\"4\" fill=\"#ffffff\"/></svg>";
            Write(call.Context, HttpStatusCode.OK, "image/svg+xml", Encoding.UTF8.GetBytes(svg));
        }

        // An attachment's content, or its thumbnail: the image scaled to fit 200 pixels, as PNG.
        JToken Attachment(Call call, string id, bool thumbnail)
        {
            var attachment = m_issues.SelectMany(i => i["fields"]["attachment"] ?? new JArray()).FirstOrDefault(a => (string)a["id"] == id);
            string file = attachment == null ? null : DataPath("jira", "attachments", id + Path.GetExtension((string)attachment["filename"]));
            if (file == null || !File.Exists(file))
                throw Error(HttpStatusCode.NotFound, $"The attachment with id '{id}' does not exist");
            string type = (string)attachment["mimeType"];
            if (!thumbnail)
            {
                Write(call.Context, HttpStatusCode.OK, type, File.ReadAllBytes(file));
                return Written;
            }
            if (!type.StartsWith("image/", StringComparison.Ordinal))
                throw Error(HttpStatusCode.NotFound, $"The attachment with id '{id}' has no thumbnail");
            using (var image = Image.FromFile(file))
            {
                double scale = Math.Min(1, 200.0 / Math.Max(image.Width, image.Height));
                using (var small = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                using (var png = new MemoryStream())
                {
                    small.Save(png, ImageFormat.Png);
                    Write(call.Context, HttpStatusCode.OK, "image/png", png.ToArray());
                }
            }
            return Written;
        }

        #endregion
    }
}
