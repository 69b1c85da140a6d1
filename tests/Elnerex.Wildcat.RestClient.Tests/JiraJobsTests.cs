/*
 * Runs JiraRemoteDataClient's jobs end to end against a local StandInServer that serves the data
 * folder. The fixture points the Cloud OAuth and API base settings at that server, signs in over
 * its authorize and token endpoints, and gives each test a client built from serialized settings.
 * Every test runs through OnUiThread, which installs a single-threaded SynchronizationContext so
 * that awaits resume on the test's own thread. Steps behind the job entry points are reached as
 * internal members, or through the Private and ApiClient reflection helpers. The tests cover token
 * refresh and logout, icon downloads, loading and translating filter issues, edits, the import
 * dialog's loaders and user lookups, on Cloud and Data Center sites.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Elnerex.IO.Utilities;
using Elnerex.Wildcat.RestClient.Properties;
using Elnerex.Wildcat.RestClient.RemoteData;
using Newtonsoft.Json.Linq;
using StandInServers;
using Xunit;

namespace Elnerex.Wildcat.RestClient.Tests
{
    // The Jira stand-in for the Jira tests, and the sign-in its windows would do: authorize gives a code, token trades it.
    public sealed class JiraStandInFixture : IDisposable
    {
        public const string CloudId = "1324a887-45db-1bf4-1e99-ef0ff456d421";

        /// <summary>
        /// Writes the shared Settings.Default entries for the Cloud OAuth and API bases under the
        /// local server's address; being process-wide, they stay set for every client made after
        /// this.
        /// </summary>
        public JiraStandInFixture()
        {
            Settings.Default["JiraCloudOAuthBaseUri"] = Server.BaseAddress + "jira-cloud/oauth/";
            Settings.Default["JiraCloudApiBaseUri"] = Server.BaseAddress + "jira-cloud/ex/jira/";
        }

        /// <summary>
        /// The server starts with port 0 passed in and answers from the data folder beside the test
        /// binaries; every address is therefore built from its BaseAddress or Port, never fixed.
        /// </summary>
        public StandInServer Server { get; } = StandInServer.Start(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

        /// <summary>
        /// Both sites are paths on the one server, e.g. BaseAddress + "jira" for Data Center; there
        /// is no trailing slash, so callers add one or append a path that starts with one.
        /// </summary>
        public string Site(bool cloud) => Server.BaseAddress + (cloud ? "jira-cloud" : "jira");

        /// <summary>
        /// Plays the browser's part in an authorization-code sign-in. The authorize reply is not
        /// followed; the code is taken from its Location query and posted with the same client id
        /// and redirect URI to the token endpoint, and that endpoint's JSON reply is returned.
        /// </summary>
        public JObject SignIn(bool cloud, string clientId = "client")
        {
            // Cloud authorizes at the site root and fetches tokens under an extra oauth/ segment,
            // e.g. .../jira-cloud/authorize then .../jira-cloud/oauth/token; Data Center uses
            // JiraRestAuthPath for both.
            string auth = cloud ? Site(true) + "/" : Site(false) + JiraRemoteDataClient.JiraRestAuthPath;
            // Auto-redirect is off so the redirect reply itself comes back and its Location header
            // can be read, rather than a request being sent on to RedirectUri.
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                // The redirect URI is escaped by hand because it sits inside a query string; the
                // form below gets it unescaped, since FormUrlEncodedContent encodes its values
                // itself.
                var redirect = http.GetAsync($"{auth}authorize?client_id={clientId}&response_type=code&state=7&redirect_uri="
                                             + Uri.EscapeDataString(JiraRemoteDataClient.RedirectUri)).Result.Headers.Location;
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "client_id", clientId },
                    { "grant_type", "authorization_code" },
                    { "code", HttpUtility.ParseQueryString(redirect.Query)["code"] },
                    { "redirect_uri", JiraRemoteDataClient.RedirectUri }
                });
                return JObject.Parse(http.PostAsync((cloud ? auth + "oauth/" : auth) + "token", form).Result.Content.ReadAsStringAsync().Result);
            }
        }

        // Settings as the host stores them after a sign-in; change may alter them before the client reads them.
        public JObject ClientSettings(bool cloud, Action<JObject> change = null)
        {
            // Serialize turns the fresh tokens and the resource into a JObject with tokens and
            // resource keys, which is what lets change edit paths such as tokens.expiresAt.
            var settings = new JiraClientSerializationSettings
            {
                Tokens = JiraTokens.CreateTokensFromAuthResponce(SignIn(cloud)),
                Resource = cloud
                    ? new JiraResource { ConnectionType = EmjRemoteConnectionType.Cloud, Id = CloudId, Name = "demo", Url = Site(true) }
                    : new JiraResource
                    {
                        ConnectionType = EmjRemoteConnectionType.OnPremises, Id = JiraResourceUtilities.BuildOnPremisesId(Site(false)),
                        Name = "Data Center", Url = Site(false), ClientId = "client", ClientSecret = "secret"
                    }
            }.Serialize();
            // Runs after serialization, so edits land in the JSON the client will read rather than
            // in the objects.
            change?.Invoke(settings);
            return settings;
        }

        /// <summary>
        /// Each call goes through SignIn, so every client gets its own freshly issued tokens and
        /// tests share no session.
        /// </summary>
        public JiraRemoteDataClient Client(bool cloud, Action<JObject> change = null) => new JiraRemoteDataClient(ClientSettings(cloud, change));

        /// <summary>
        /// xUnit disposes the class fixture after the last test of the class, which stops the
        /// server.
        /// </summary>
        public void Dispose() => Server.Dispose();
    }

    // The client keeps the context of the thread it was last called on for all its posts: its tests run alone.
    [CollectionDefinition(nameof(JiraJobsTests), DisableParallelization = true)]
    public class JiraJobsCollection
    {
    }

    // The Jira jobs through JiraRemoteDataClient against the stand-in, from behind the licence check: the jobs that pass it
    // name WPF types and can't run under Mono, so their steps are called as internal members, the private ones by reflection.
    [Collection(nameof(JiraJobsTests))]
    public class JiraJobsTests : IClassFixture<JiraStandInFixture>
    {
        private readonly JiraStandInFixture m_jira;

        public JiraJobsTests(JiraStandInFixture jira)
        {
            m_jira = jira;
        }

        // Runs a test as the host runs the client: on one thread that also runs every continuation posted back to it.
        private static void OnUiThread(Func<Task> test)
        {
            // Kept so the finally block can restore the runner's own context whether or not the
            // test throws.
            var previous = SynchronizationContext.Current;
            var thread = new UiThreadContext();
            SynchronizationContext.SetSynchronizationContext(thread);
            try
            {
                // test() runs synchronously up to its first await that doesn't complete at once;
                // everything after that is posted to the queue.
                var task = test();
                // Completion is signalled on the thread pool, not through the context, because
                // this thread stays inside Run until Complete ends its loop; a continuation queued
                // behind Run would never execute.
                task.ContinueWith(t => thread.Complete(), TaskScheduler.Default);
                // Drains posted continuations on this thread and returns only once Complete has
                // been called and the queue is empty.
                thread.Run();
                // The task has finished by now; GetResult rethrows its exception unwrapped, so a
                // failed assertion surfaces as itself rather than as an AggregateException.
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Queues posted callbacks for the one thread that runs Run; Send is not overridden and
        /// keeps the base behaviour of calling the callback directly.
        /// </summary>
        private sealed class UiThreadContext : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback, object)> m_queue = new BlockingCollection<(SendOrPostCallback, object)>();

            // Once the test is over, what is still posted runs on the thread pool.
            public override void Post(SendOrPostCallback callback, object state)
            {
                // The lock makes checking IsAddingCompleted and calling Add one step with respect
                // to Complete; a post racing Complete would otherwise make BlockingCollection.Add
                // throw InvalidOperationException.
                lock (m_queue)
                {
                    if (!m_queue.IsAddingCompleted)
                    {
                        m_queue.Add((callback, state));
                        return;
                    }
                }
                base.Post(callback, state);
            }

            public void Complete()
            {
                lock (m_queue)
                    m_queue.CompleteAdding();
            }

            public void Run()
            {
                // GetConsumingEnumerable blocks while the queue is empty and ends only after
                // adding is completed and the queue is drained, so callbacks queued before
                // Complete still run.
                foreach (var (callback, state) in m_queue.GetConsumingEnumerable())
                    callback(state);
            }
        }

        /// <summary>
        /// Looks up a non-public instance method by name on the runtime type and invokes it.
        /// Overloads would make GetMethod throw AmbiguousMatchException, and an exception from the
        /// callee arrives wrapped in TargetInvocationException. Async members hand back their task
        /// unawaited, so callers cast and await it.
        /// </summary>
        private static object Private(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>
        /// Reads the private HttpClient the client uses for API calls; tests send it relative paths
        /// such as issue/{id}, which resolve against its base address.
        /// </summary>
        private static HttpClient ApiClient(JiraRemoteDataClient client) =>
            (HttpClient)typeof(JiraRemoteDataClient).GetField("m_httpApiResourceClient", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client);

        private static JiraQueryFieldMapping Map(string fieldId, TopicField topicField) =>
            new JiraQueryFieldMapping { FieldId = fieldId, TopicField = topicField };

        /// <summary>
        /// Maps a Jira field to each of the thirteen topic targets the translation test checks,
        /// from Text to Hyperlink; the custom field ids must match the fields defined in the
        /// server's data for their values to show up.
        /// </summary>
        private static readonly JiraQueryFieldMapping[] c_mappings =
        {
            Map("summary", TopicField.Text), Map("labels", TopicField.Tag), Map("status", TopicField.Icon),
            Map("priority", TopicField.Priority), Map("customfield_10015", TopicField.StartDate), Map("duedate", TopicField.DueDate),
            Map("assignee", TopicField.Resource), Map("description", TopicField.Notes), Map("comment", TopicField.Comments),
            Map("customfield_10016", TopicField.PropertyNumber), Map("created", TopicField.PropertyDateTime),
            Map("customfield_10014", TopicField.PropertyText), Map("customfield_10020", TopicField.Hyperlink)
        };

        // RefreshQueryAsync's loading: the field list and the filter's issues with the mapped fields.
        private static async Task<(List<JiraIssue> Issues, List<JiraFieldDescription> Fields)> LoadQueryAsync(
            JiraRemoteDataClient client, string filterId, IEnumerable<JiraQueryFieldMapping> mappings, params string[] extraFields)
        {
            var fields = (await client.LoadAllFieldDescriptionsAsync()).ToList();
            // Only the mapped field ids plus extraFields are requested, so a test that needs
            // parents or links must pass parent or issuelinks as extras.
            var issues = await client.LoadIssuesAsync(filterId, mappings.Select(m => m.FieldId).Concat(extraFields).ToList(), 500);
            return (issues, fields);
        }

        /// <summary>
        /// Calls the private TranslateIssuesAsync by reflection and returns its task unawaited.
        /// </summary>
        private static Task<JArray> TranslateIssuesAsync(JiraRemoteDataClient client, List<JiraIssue> issues, IEnumerable<JiraQueryFieldMapping> mappings,
            IEnumerable<JiraFieldDescription> fields, JiraQueryListStyle listStyle, JiraQueryLinkStyle linkStyle) =>
            (Task<JArray>)Private(client, "TranslateIssuesAsync", issues, mappings, fields, listStyle, linkStyle);

        /// <summary>
        /// Returns the entry with the given id from one of a topic's section arrays, or null when
        /// the section is missing, isn't an array or has no such entry, e.g. Section(topic, "text",
        /// "summary").
        /// </summary>
        private static JObject Section(JObject topic, string section, string fieldId) =>
            (topic[section] as JArray)?.OfType<JObject>().FirstOrDefault(f => (string)f["id"] == fieldId);

        #region Restore and refresh

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExpiredAccessTokenInSettingsIsRefreshedOnFirstUseAndTheSettingsRoundTrip(bool cloud) => OnUiThread(async () =>
        {
            // Backdating expiresAt by a minute makes the saved access token stale on load; the
            // first job must refresh it exactly once (one SessionChanged), stay signed in and
            // write new tokens into Settings.
            var client = m_jira.Client(cloud, s => s["tokens"]["expiresAt"] = DateTime.UtcNow.AddMinutes(-1));
            string oldToken = (string)client.Settings["tokens"]["accessToken"];
            var sessions = 0;
            client.SessionChanged += (s, e) => sessions++;

            var projects = await client.LoadProjectsAsync();

            Assert.Equal(new[] { "Demo Project", "Operations" }, projects.Select(p => p.Name));
            Assert.Equal(1, sessions);
            Assert.True(client.IsLoggedIn);
            Assert.Equal("alice@example.com", client.AccountName);
            var settings = client.Settings;
            Assert.NotEqual(oldToken, (string)settings["tokens"]["accessToken"]);
            Assert.True(settings["tokens"].ToObject<JiraTokens>().IsAccessTokenValid);

            // A client rebuilt from the refreshed settings must reproduce them exactly and keep
            // using the new access token, with no further refresh.
            var restored = new JiraRemoteDataClient(settings);

            Assert.True(JToken.DeepEquals(settings, restored.Settings));
            Assert.Equal(client.Id, restored.Id);
            Assert.Equal(client.SiteInformation.SiteUri, restored.SiteInformation.SiteUri);
            Assert.Equal(cloud ? EmjRemoteConnectionType.Cloud : EmjRemoteConnectionType.OnPremises, restored.SiteInformation.ConnectionType);
            Assert.Equal(2, (await restored.LoadProjectsAsync()).Count());
            Assert.Equal((string)settings["tokens"]["accessToken"], (string)restored.Settings["tokens"]["accessToken"]);
        });

        [Fact]
        public void RefusedRefreshClearsTheTokensAndLogoutDropsTheSession() => OnUiThread(async () =>
        {
            // A refresh token the server never issued gets the refresh refused, after which both
            // tokens must be blank in Settings.
            var refused = m_jira.Client(false, s =>
            {
                s["tokens"]["expiresAt"] = DateTime.UtcNow.AddMinutes(-1);
                s["tokens"]["refreshToken"] = "not-issued";
            });

            await (Task<bool>)Private(refused, "InitAsync", false);

            Assert.False(refused.IsLoggedIn);
            Assert.Equal("", (string)refused.Settings["tokens"]["refreshToken"]);
            Assert.Equal("", (string)refused.Settings["tokens"]["accessToken"]);

            // A working client is signed in by a first load and then logged out: SessionChanged
            // must fire before UiLoggedOut, the refresh token is wiped, and the resource URL is
            // kept.
            var client = m_jira.Client(false);
            await client.LoadProjectsAsync();
            var events = new List<string>();
            client.SessionChanged += (s, e) => events.Add("session");
            client.UiLoggedOut += (s, e) => events.Add("loggedOut");

            client.Logout();

            Assert.Equal(new[] { "session", "loggedOut" }, events);
            Assert.False(client.IsLoggedIn);
            Assert.Equal("", (string)client.Settings["tokens"]["refreshToken"]);
            Assert.Equal(m_jira.Site(false), (string)client.Settings["resource"]["url"]);
        });

        #endregion

        #region DownloadIconAsync

        /// <summary>
        /// The first 24 bytes hold the 8-byte PNG signature, the IHDR chunk's length and type, and
        /// then its width at offsets 16 to 19.
        /// </summary>
        private static byte[] Header(string path) => File.ReadAllBytes(path).Take(24).ToArray();

        /// <summary>
        /// The width is a big-endian 32-bit integer; e.g. bytes 00 00 00 C8 give 200.
        /// </summary>
        private static int PngWidth(byte[] header) => (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];

        [Fact]
        public void DownloadIconTurnsAnSvgAvatarIntoPngAndFetchesAttachmentsThroughTheThumbnail() => OnUiThread(async () =>
        {
            var client = m_jira.Client(false);
            string avatar = Path.GetTempFileName(), attachment = Path.GetTempFileName();
            try
            {
                var avatarResult = await client.DownloadIconAsync(m_jira.Site(false) + "/secure/useravatar?ownerId=bob&size=large", avatar);
                // Another host name for this machine: the attachment link is still read through the API and its token.
                var attachmentResult = await client.DownloadIconAsync(
                    $"http://localhost:{m_jira.Server.Port}/jira/rest/api/2/attachment/content/10023", attachment);

                // The results are cast to bool here: true is the success answer. The avatar file
                // must start with the PNG signature although the source was SVG.
                Assert.True((bool)avatarResult);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Header(avatar).Take(4));
                Assert.True((bool)attachmentResult);
                // The width of 200 is this test's check that the thumbnail, not the attachment
                // body, was written to the file.
                Assert.Equal(200, PngWidth(Header(attachment)));
            }
            finally
            {
                // GetTempFileName creates the files on disk, so they are removed even when an
                // assertion fails.
                File.Delete(avatar);
                File.Delete(attachment);
            }
        });

        [Fact]
        public void DownloadIconAnswersAFailureWithItsMessage() => OnUiThread(async () =>
        {
            var client = m_jira.Client(false);
            string path = Path.GetTempFileName();
            try
            {
                // The server answers this attachment with 404; the failure must come back as a
                // string result holding the status, not as an exception.
                var result = await client.DownloadIconAsync(m_jira.Site(false) + "/rest/api/2/attachment/content/99999", path);

                Assert.Equal(JTokenType.String, result.Type);
                Assert.Contains("404", (string)result);
            }
            finally
            {
                File.Delete(path);
            }
        });

        #endregion

        #region RefreshQueryAsync

        [Fact]
        public void FilterIssuesLoadOverSeveralPagesAndTranslateByTheQueryMappings() => OnUiThread(async () =>
        {
            var client = m_jira.Client(false);
            var (issues, fields) = await LoadQueryAsync(client, "10000", c_mappings);

            var topics = await TranslateIssuesAsync(client, issues, c_mappings, fields, JiraQueryListStyle.Flat, JiraQueryLinkStyle.None);

            // The twelve keys arriving in order are how the test checks that the pages were joined
            // with no gap or repeat.
            Assert.Equal(Enumerable.Range(1, 12).Select(n => "DEMO-" + n), issues.Select(i => i.Key));
            // Flat style gives one topic per issue, in issue order, each carrying its issue's id.
            Assert.Equal(issues.Select(i => i.Id), topics.Select(t => (string)t["id"]));
            // By the key order checked above, topics[1] is DEMO-2 and topics[8] is DEMO-9.
            var story = (JObject)topics[1];
            Assert.Equal("Sign-in page", (string)Section(story, "text", "summary")["values"][0]);
            Assert.Equal(new[] { "portal" }, Section(story, "tags", "labels")["values"].Values<string>());
            Assert.Equal("In Progress", (string)Section(story, "icons", "status")["values"][0]["text"]);
            Assert.EndsWith("/images/icons/statuses/inprogress.svg", (string)Section(story, "icons", "status")["values"][0]["url"]);
            Assert.Equal(3, (int)Section(story, "priority", "priority")["values"][0]);
            Assert.Equal("Bob Baker", (string)Section(story, "resources", "assignee")["values"][0]["name"]);
            Assert.Contains("Users sign in with their e-mail address.", (string)Section(story, "notesHtml", "description")["values"][0]);
            Assert.Equal(new[] { "Bob Baker", "Carol Chen" }, Section(story, "comments", "comment")["values"].Select(c => (string)c["author"]));
            // The angle brackets in the comment must arrive HTML-escaped in the comment text.
            Assert.Contains("&lt;remember me&gt;", (string)Section(story, "comments", "comment")["values"][1]["text"]);
            Assert.Equal(5.0, (double)Section(story, "properties", "customfield_10016")["values"][0]);
            Assert.Equal("datetime", (string)Section(story, "properties", "created")["type"]);
            Assert.Equal("DEMO-1", (string)Section(story, "properties", "customfield_10014")["values"][0]);
            Assert.Equal("https://design.example.com/sign-in", (string)Section(story, "links", "customfield_10020")["values"][0]["url"]);
            var report = (JObject)topics[8];
            Assert.Equal(new DateTime(2026, 12, 1), (DateTime)Section(report, "startDate", "customfield_10015")["values"][0]);
            Assert.Equal(new DateTime(2026, 12, 31), (DateTime)Section(report, "dueDate", "duedate")["values"][0]);
            // For DEMO-12 the notesHtml key must be absent altogether, not present and empty.
            Assert.Null(topics[11]["notesHtml"]);
        });

        [Fact]
        public void HierarchicalListPutsEpicChildrenAndSubTasksUnderTheirParents() => OnUiThread(async () =>
        {
            var client = m_jira.Client(false);
            var mappings = new[] { Map("summary", TopicField.Text) };
            // parent is requested as an extra field because the hierarchy needs it while no
            // mapping names it.
            var (issues, fields) = await LoadQueryAsync(client, "10000", mappings, "parent");

            var topics = await TranslateIssuesAsync(client, issues, mappings, fields, JiraQueryListStyle.Hierarchical, JiraQueryLinkStyle.None);

            string Key(JToken topic) => issues.First(i => i.Id == (string)topic["id"]).Key;
            IEnumerable<string> Keys(JToken list) => list?.Select(Key) ?? Enumerable.Empty<string>();
            // The tree traced: DEMO-1 holds DEMO-2 and DEMO-3, DEMO-2 holds DEMO-4 and DEMO-5,
            // DEMO-8 holds DEMO-9 to DEMO-11, and DEMO-6, DEMO-7 and DEMO-12 stand alone at the
            // top.
            Assert.Equal(new[] { "DEMO-1", "DEMO-6", "DEMO-7", "DEMO-8", "DEMO-12" }, Keys(topics));
            Assert.Equal(new[] { "DEMO-2", "DEMO-3" }, Keys(topics[0]["subtopics"]));
            Assert.Equal(new[] { "DEMO-4", "DEMO-5" }, Keys(topics[0]["subtopics"][0]["subtopics"]));
            Assert.Equal(new[] { "DEMO-9", "DEMO-10", "DEMO-11" }, Keys(topics[3]["subtopics"]));
            // Issues without children get no subtopics key rather than an empty array.
            Assert.Null(topics[1]["subtopics"]);
            Assert.Null(topics[0]["subtopics"][1]["subtopics"]);
        });

        [Fact]
        public void GroupingPutsTheNoneGroupFirstAndAnIssueInEachOfItsGroups() => OnUiThread(async () =>
        {
            var client = m_jira.Client(true);
            var (issues, _) = await LoadQueryAsync(client, "10000", new[] { Map("labels", TopicField.Tag) });

            // Groups by the labels field: an issue with several labels lands in each of their
            // groups (DEMO-3 in portal and in ui), and issues with none go to the None group. That
            // group comes first, followed here by the labels in alphabetical order.
            var groups = ((IEnumerable<Tuple<string, List<JiraIssue>>>)Private(client, "GroupIssues", "labels", issues)).ToList();

            Assert.Equal(new[] { Resources.JiraNoneGroupName, "backend", "docs", "infra", "portal", "ui" }, groups.Select(g => g.Item1));
            Assert.Equal(new[] { "DEMO-4", "DEMO-5", "DEMO-8", "DEMO-9", "DEMO-10", "DEMO-11" }, groups[0].Item2.Select(i => i.Key));
            Assert.Equal(new[] { "DEMO-1", "DEMO-2", "DEMO-3" }, groups[4].Item2.Select(i => i.Key));
            Assert.Equal(new[] { "DEMO-3" }, groups[5].Item2.Select(i => i.Key));

            var count = new JObject();
            // Property style writes the count as a resultCount property; the portal group's three
            // issues give 3.
            JiraTopicFieldMapping.AddIssueCount(count, JiraQueryIssuesCount.Property, groups[4].Item2.Count);
            Assert.Equal(3, (int)Section(count, "properties", "resultCount")["values"][0]);
        });

        [Fact]
        public void LinkedIssuesBecomeHyperlinksRelationshipsForOutwardLinksOrUrlProperties() => OnUiThread(async () =>
        {
            var client = m_jira.Client(false);
            var mappings = new[] { Map("summary", TopicField.Text) };
            var (issues, fields) = await LoadQueryAsync(client, "10000", mappings, "issuelinks");
            // In the server data DEMO-6 blocks DEMO-2 and DEMO-11, so DEMO-2 is the inward side
            // and DEMO-6 the outward one.
            var blocked = issues.Where(i => i.Key == "DEMO-2").ToList();
            var blocker = issues.Where(i => i.Key == "DEMO-6").ToList();

            var hyperlinks = (JObject)(await TranslateIssuesAsync(client, blocked, mappings, fields, JiraQueryListStyle.Flat, JiraQueryLinkStyle.Hyperlink))[0];
            var inward = (JObject)(await TranslateIssuesAsync(client, blocked, mappings, fields, JiraQueryListStyle.Flat, JiraQueryLinkStyle.Relationship))[0];
            var outward = (JObject)(await TranslateIssuesAsync(client, blocker, mappings, fields, JiraQueryListStyle.Flat, JiraQueryLinkStyle.Relationship))[0];
            var urls = (JObject)(await TranslateIssuesAsync(client, blocker, mappings, fields, JiraQueryListStyle.Flat, JiraQueryLinkStyle.PropertyUrl))[0];

            // Hyperlink style links DEMO-2 to its blocker's browse page. Relationship style puts
            // relationships only on the outward issue, so the blocked one has none. PropertyUrl
            // style gives one URL property per linked issue, compared here with the site prefix
            // cut off.
            Assert.Equal(m_jira.Site(false) + "/browse/DEMO-6", (string)hyperlinks["links"].Single()["values"][0]["url"]);
            Assert.Null(inward["relationships"]);
            Assert.Equal(new[] { "10002", "10011" }, outward["relationships"].Select(r => (string)r["values"][0]["id"]));
            Assert.Equal("blocks", (string)outward["relationships"][0]["values"][0]["text"]);
            Assert.Equal(new[] { "/browse/DEMO-2", "/browse/DEMO-11" },
                urls["properties"].Select(p => ((string)p["values"][0]).Substring(m_jira.Site(false).Length)));
        });

        #endregion

        #region EditItemAsync

        [Fact]
        public void ChangedPriorityGivesThePutChangedStatusTheTransitionAndAnUnchangedTopicNothing() => OnUiThread(async () =>
        {
            var client = m_jira.Client(false);
            var mappings = new[] { Map("priority", TopicField.Priority), Map("status", TopicField.Icon), Map("assignee", TopicField.Resource) };
            var fields = await client.LoadAllFieldDescriptionsAsync();
            var original = await client.GetIssueAsync("DEMO-4", new[] { "priority", "assignee", "status" }, true);
            // Turns the issue into a topic through the private TranslateIssue; TranslateTopic then
            // reads it back.
            var topic = (JObject)Private(client, "TranslateIssue", original, mappings, fields, JiraQueryLinkStyle.None);

            // An untouched round trip must give neither field updates nor a transition, so nothing
            // would be sent.
            var unchanged = JiraIssueFieldMapping.TranslateTopic(topic);
            Assert.False(JiraIssue.BuildUpdateIssueJson(original, unchanged, EmjRemoteConnectionType.OnPremises).HasValues);
            Assert.False(JiraIssue.BuildTransitionIssueJson(original, unchanged, EmjRemoteConnectionType.OnPremises).HasValues);

            // Priority is expected in the PUT body and the new status in the transition body, each
            // built against the original issue.
            topic["priority"][0]["values"][0] = 1;
            topic["icons"][0]["values"][0]["text"] = "Done";
            var changed = JiraIssueFieldMapping.TranslateTopic(topic);
            var update = JiraIssue.BuildUpdateIssueJson(original, changed, EmjRemoteConnectionType.OnPremises);
            var transition = JiraIssue.BuildTransitionIssueJson(original, changed, EmjRemoteConnectionType.OnPremises);
            (await ApiClient(client).PutAsync($"issue/{changed.Id}", update.ToHttpContent())).EnsureSuccessStatusCode();
            (await ApiClient(client).PostAsync($"issue/{changed.Id}/transitions", transition.ToHttpContent())).EnsureSuccessStatusCode();

            // Reading the issue back shows the server applied both the PUT and the transition.
            var edited = await client.GetIssueAsync("DEMO-4", new[] { "priority", "status" });
            Assert.Equal(1, edited.Priority);
            Assert.Equal("Done", edited.Status);
        });

        [Fact]
        public void EditsThatCantBeMadeFailWithTheReason() => OnUiThread(async () =>
        {
            var client = m_jira.Client(false);
            var original = await client.GetIssueAsync("DEMO-12", new[] { "priority", "assignee", "status" }, true);
            // The changed topic names dave as assignee and asks for status Closed under its tags
            // section.
            var changed = JiraIssueFieldMapping.TranslateTopic(new JObject
            {
                { "id", original.Id },
                { "resources", new JArray(new JObject { { "id", "assignee" }, { "values", new JArray(new JObject { { "id", "dave" }, { "name", "Dave Dorn" } }) } }) },
                { "tags", new JArray(new JObject { { "id", "status" }, { "values", new JArray("Closed") } }) }
            });

            // No transition of the workflow leads to the status asked for.
            Assert.Throws<InvalidOperationException>(() => JiraIssue.BuildTransitionIssueJson(original, changed, EmjRemoteConnectionType.OnPremises));

            // Jira refuses an inactive assignee; its message comes with the failure.
            var update = JiraIssue.BuildUpdateIssueJson(original, changed, EmjRemoteConnectionType.OnPremises);
            // The PUT is sent without a status check; EnsureJiraSuccessStatusCodeAsync must then
            // raise HttpRequestException carrying Jira's own error message.
            var response = await ApiClient(client).PutAsync("issue/" + original.Id, update.ToHttpContent());
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => response.EnsureJiraSuccessStatusCodeAsync());
            Assert.Contains("User 'dave' cannot be assigned issues.", error.Message);
        });

        #endregion

        #region Loaders of the import dialog and GetUsersAsync

        [Fact]
        public void CloudLoadsFiltersProjectsGroupsAndFilterColumns() => OnUiThread(async () =>
        {
            var client = m_jira.Client(true);

            Assert.Equal(new[] { "All demo issues", "Customer portal" }, (await client.LoadStarredFiltersAsync()).Select(f => f.Name));
            // Project and owner filter searches work on Cloud; the next test shows Data Center
            // throwing NotImplementedException for them.
            Assert.Equal(new[] { "10000", "10001", "10003" }, (await client.LoadProjectFiltersAsync("10000")).Select(f => f.Id));
            Assert.Equal(new[] { "Customer portal" }, (await client.LoadOwnedFiltersAsync("5b10a2844c20165700ede21b")).Select(f => f.Name));
            Assert.Equal(new[] { "All demo issues", "Assigned to me" }, (await client.LoadOwnedByMeFiltersAsync()).Select(f => f.Name));
            Assert.Equal(new[] { "10000", "10001" }, (await client.LoadProjectsAsync()).Select(p => p.Id));
            var groups = (await client.LoadGroupsAsync()).ToList();
            Assert.Equal(new[] { "jira-software-users", "developers", "managers" }, groups.Select(g => g.Name));
            // On Cloud a group's Id differs from its name; the user lookup by group below uses
            // this Id.
            Assert.Equal("0f9f4ef5-6f63-45b6-8e1c-1c64a1b7f3a2", groups[1].Id);
            // Filter columns come back in the filter's order; filter 10000 has six.
            Assert.Equal(new[] { "issuekey", "summary", "status" }, (await client.LoadFilterColumnsAsync("10001")).Select(c => c.Id));
            Assert.Equal(6, (await client.LoadFilterColumnsAsync("10000")).Count());
        });

        [Fact]
        public void DataCenterLoadsStarredFiltersProjectsAndGroupsButNotTheFilterSearches() => OnUiThread(async () =>
        {
            var client = m_jira.Client(false);

            Assert.Equal(new[] { "10000", "10001" }, (await client.LoadStarredFiltersAsync()).Select(f => f.Id));
            await Assert.ThrowsAsync<NotImplementedException>(() => client.LoadProjectFiltersAsync("10000"));
            await Assert.ThrowsAsync<NotImplementedException>(() => client.LoadOwnedFiltersAsync("bob"));
            await Assert.ThrowsAsync<NotImplementedException>(() => client.LoadOwnedByMeFiltersAsync());
            Assert.Equal(new[] { "Demo Project", "Operations" }, (await client.LoadProjectsAsync()).Select(p => p.Name));
            // On Data Center each group's Id is its name, matching the names Cloud lists.
            Assert.Equal(new[] { "jira-software-users", "developers", "managers" }, (await client.LoadGroupsAsync()).Select(g => g.Id));
        });

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UsersByIssueProjectFilterGroupAndAll(bool cloud) => OnUiThread(async () =>
        {
            var client = m_jira.Client(cloud);
            // Gives only the first word of each user's Name and leaves every unset criterion as an
            // empty string.
            async Task<IEnumerable<string>> Names(string issue = "", string project = "", string filter = "", string group = "", bool activeOnly = true) =>
                (await client.LoadUsersAsync(issue, project, filter, group, activeOnly)).Select(u => u.Name.Split(' ')[0]);
            // Groups are addressed by Id on Cloud and by name on Data Center, as the loaders above
            // show.
            string developers = cloud ? "0f9f4ef5-6f63-45b6-8e1c-1c64a1b7f3a2" : "developers";

            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, await Names(issue: "DEMO-1"));
            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, await Names(project: "DEMO"));
            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, await Names(filter: "10000"));
            // Turning activeOnly off adds Dave, the filter's one inactive user here.
            Assert.Equal(new[] { "Alice", "Bob", "Carol", "Dave" }, await Names(filter: "10000", activeOnly: false));
            Assert.Equal(new[] { "Alice", "Bob" }, await Names(group: developers));
            // With no criteria and inactive users included, Cloud lists Dave but Data Center does
            // not.
            Assert.Equal(cloud ? new[] { "Alice", "Bob", "Carol", "Dave" } : new[] { "Alice", "Bob", "Carol" }, await Names(activeOnly: false));
            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, await Names());
        });

        #endregion
    }
}
