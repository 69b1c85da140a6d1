/*
 * Connects the host application to one Jira site, either Cloud or Data Center, through OAuth
 * bearer tokens, and turns Jira filters and issues into JSON topic trees for the host. Most public
 * operations first check the product license through the host. They then call InitAsync, which
 * runs one caller at a time, refreshes tokens, rebuilds the HTTP clients and reads the account and
 * server details before any REST request. A query refresh reads the filter's JQL, pages through
 * search results, then groups issues by a field or nests them by parent and epic link before
 * translating each one. Settings round-trip tokens, resource and saved queries as JSON. Any change
 * of token or resource needs BuildApiClients again, because the access token is fixed into the API
 * client's default header when that client is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elnerex.IO.Log;
using Elnerex.IO.Utilities;
using Elnerex.UI.Controls;
using Elnerex.Wildcat.RestClient.RemoteFiles;
using Elnerex.Wildcat.RestClient.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Elnerex.Wildcat.RestClient.Properties;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Each instance holds one connection. The resource, tokens, account details and saved queries
    /// are instance state shared by every request method. Three HttpClient instances (generic,
    /// OAuth and API) are created and disposed by this class.
    /// </summary>
    public class JiraRemoteDataClient : IJiraRemoteDataClient
    {
        private IRemoteDataClientHost m_host;
        /// <summary>
        /// Cached cloud license lookup reused across GetLicenseValid calls. It is cleared when the
        /// host changes, when the license raises LicenseChanged, or after the invalid-license
        /// window is accepted, so the next check queries the host again.
        /// </summary>
        private Task<CloudProductLicense> m_licenseTask;
        /// <summary>
        /// True while AccountId, AccountEmail and BaseUrl may be out of date. It is set at
        /// construction, when settings or site details are loaded and before a token refresh, and
        /// cleared only at the end of ReadUserDataAsync. InitAsync reads user data again while it
        /// is still set.
        /// </summary>
        private bool m_readUserDataPostponed;

        /// <summary>
        /// Site address reported by serverInfo. TranslateIssue hands it to the mapping helpers for
        /// issue links, so it stays empty until ReadUserDataAsync has run.
        /// </summary>
        internal string BaseUrl { get; set; } = string.Empty;

        internal string AccountEmail { get; set; } = string.Empty;

        /// <summary>
        /// Filled by ReadUserDataAsync from accountId, or from key when accountId is absent.
        /// </summary>
        internal string AccountId { get; set; } = string.Empty;

        /// <summary>
        /// BuildApiClients copies the current access token into the API client's Authorization
        /// header. Assigning new tokens therefore changes nothing for requests until the clients
        /// are rebuilt.
        /// </summary>
        internal JiraTokens Tokens { get; set; } = JiraTokens.Empty;

        public JiraResource Resource { get; set; } = JiraResource.Empty;

        public IEnumerable<JiraQuery> Queries { get; set; } = Enumerable.Empty<JiraQuery>();
        
        /// <summary>
        /// Count of one, so concurrent InitAsync calls run one after another rather than refreshing
        /// tokens side by side.
        /// </summary>
        private SemaphoreSlim m_initSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Client credentials sent with refresh requests when the resource is Cloud. Data Center
        /// takes both from the resource instead, see GetClientId and GetClientSecret.
        /// </summary>
        private const string c_JiraCloudClientId = "YOUR_JIRA_CLOUD_CLIENT_ID";
        private const string c_JiraCloudClientSecret = "YOUR_JIRA_CLOUD_CLIENT_SECRET";

        /// <summary>
        /// Upper bound on concurrent child-issue searches in the hierarchical list style.
        /// </summary>
        private const int c_maxParallelRequests = 10;
        /// <summary>
        /// Page size for user and group listings. For users, a page shorter than this ends paging.
        /// </summary>
        private const int c_maxPageSize = 50;
        /// <summary>
        /// Page size for the search endpoint, whose pages expand rendered fields, names, edit
        /// metadata and transitions. At the default cap of 500 issues, a full load takes up to 100
        /// requests.
        /// </summary>
        private const int c_maxPageSizeForHeavyRequest = 5;
        /// <summary>
        /// Default number of issues read per search, counted from the start offset.
        /// </summary>
        private const int c_maxIssueCount = 500;

        /// <summary>
        /// AddBuiltInFields appends these to any explicit field list, so each returned issue
        /// carries id and key. Hierarchy building and key lookups depend on them.
        /// </summary>
        private static readonly string[] c_builtInFields = new[]
        {
            "id",
            "key"
        };

        /// <summary>
        /// Fields of the current issue read before an edit. The update and transition builders
        /// compare them with the edited topic.
        /// </summary>
        private static readonly string[] c_originalIssueFields = new[]
        {
            "priority",
            "assignee",
            "status"
        };

        /// <summary>
        /// SubIssues has the value zero, so the SubIssues test in LoadSubIssuesAsync passes for
        /// every value and each request includes the parent clause. ChildIssues adds the epic-link
        /// clause on top of it.
        /// </summary>
        [Flags]
        internal enum SubIssuesType
        {
            SubIssues = 0x0,
            ChildIssues = 0x1
        }

        #region Setup
        /// <summary>
        /// Shared by both public constructors. The generic client exists before any settings are
        /// applied, and user data is marked to be read on the first InitAsync.
        /// </summary>
        private JiraRemoteDataClient()
        {
            BuildGeneralClient();
            m_readUserDataPostponed = true;
        }

        /// <summary>
        /// Restores a saved connection. The API clients are built only when the settings carry a
        /// resource id.
        /// </summary>
        public JiraRemoteDataClient(JObject settings) : this()
        {
            SetClientSettings(settings);
        }

        /// <summary>
        /// Starts from site details alone with no tokens, so the first InitAsync finds no refresh
        /// token to exchange and may open the login UI.
        /// </summary>
        public JiraRemoteDataClient(RemoteDataSiteInformation siteInformation) : this()
        {
            SetClientSiteInformation(siteInformation);
        }

        /// <summary>
        /// ClientId, ClientSecret and Scopes are worked out again on every read, so changing
        /// Resource.ConnectionType changes the credentials and scopes later requests use.
        /// </summary>
        internal string ClientId => GetClientId();

        internal string ClientSecret => GetClientSecret();

        internal string[] Scopes => GetClientScopes();

        /// <summary>
        /// Sent as redirect_uri with every refresh-token request in ExchangeTokenAsync.
        /// </summary>
        internal static string RedirectUri => "http://localhost/oauth/redirect";

        internal static string JiraCloudOAuthBaseUri => Properties.Settings.Default.JiraCloudOAuthBaseUri;

        internal static string JiraCloudApiBaseUri => Properties.Settings.Default.JiraCloudApiBaseUri;

        /// <summary>
        /// Appended to the cloud or site base in BuildApiClients. Relative paths such as
        /// "issue/10001" passed to the API client are sent against that base.
        /// </summary>
        internal static string JiraRestApiPath => "/rest/api/2/";

        /// <summary>
        /// OAuth path under the Data Center site url. Cloud uses JiraCloudOAuthBaseUri instead.
        /// </summary>
        internal static string JiraRestAuthPath => "/rest/oauth2/latest/";

        /// <summary>
        /// Owner window handle for the dialogs opened here, or zero when no host is set.
        /// </summary>
        internal IntPtr HostWND => Host?.HostHWND ?? IntPtr.Zero;
        #endregion
        #region Disposable
        /// <summary>
        /// Disposes the semaphore and all three HTTP clients, then clears Host. Clearing Host goes
        /// through the setter, which also removes the license event handler.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing) return;
            m_initSemaphore?.Dispose();
            m_httpGenericClient?.Dispose();
            m_httpAuthOAuthClient?.Dispose();
            m_httpApiResourceClient?.Dispose();
            Host = null;
        }
        #endregion Disposable

        #region Events

        public event EventHandler SessionChanged;
        public event EventHandler UiLoggedOut;

        #endregion

        #region Host

        public IRemoteDataClientHost Host
        {
            get => m_host;
            // Work happens only when the value differs. Handlers come off the old host's license
            // and go onto the new one, and both steps drop the cached license task so the new host
            // is checked afresh.
            set
            {
                if (m_host != value)
                {
                    UnsubscribeHostEvents();
                    m_host = value;
                    SubscribeHostEvents();
                }
            }
        }

        #endregion Host

        #region Client Attributes

        /// <summary>
        /// Empty when the resource has no id. The URI properties below combine it as it stands.
        /// </summary>
        public string Id => Resource.Id ?? string.Empty;

        public RemoteDataSiteInformation SiteInformation => GetClientSiteInformation();

        public string Name
        {
            // Falls back to "Jira" while the resource has no name. Setting the name writes through
            // to the resource.
            get => Resource.Name ?? "Jira";
            set => Resource.Name = value;
        }

        public string PropertyUri => UriPath.Combine(JiraRemoteDataSourceType.SourceTypeUri, Id, "Property");

        public string ResourceUri => UriPath.Combine(JiraRemoteDataSourceType.SourceTypeUri, Id, "Resources");

        public bool IsResourceSingleAssigneeOnly => true;

        public string TagUri => UriPath.Combine(JiraRemoteDataSourceType.SourceTypeUri, Id, "Tag");

        public string IconUri => UriPath.Combine(JiraRemoteDataSourceType.SourceTypeUri, Id, "Icon");

        public string AccountName => AccountEmail;

        /// <summary>
        /// Counts as logged in when a refresh token is stored or an account email has been read,
        /// even if the access token itself has expired.
        /// </summary>
        public bool IsLoggedIn => Tokens.HasRefreshToken || !string.IsNullOrEmpty(AccountEmail);

        /// <summary>
        /// Built anew on each read and includes the tokens, so persisting this object persists the
        /// session.
        /// </summary>
        public JObject Settings => GetClientSettings();

        public Stream ImageStream => ResoureUtilities.GetEmbeddedResourceStream("JiraSiteBig.png");

        #endregion Client Attributes

        #region Client Operations
        /// <summary>
        /// Returns true only when the dialog for the current connection type closes with OK. Both
        /// dialogs receive CompleteSignInAsync, which stores the new tokens and resource. An
        /// invalid license shows the license window and returns false. Connection types other than
        /// Cloud and OnPremises also return false, without any dialog.
        /// </summary>
        public bool ShowLoginUi()
        {
            var result = false;

            // Installed before the license check, which may post the closing of its progress
            // window through this context.
            RestSyncronizationContext.SetSynchronizationContext();

            if (!GetLicenseValid(true)) return result;

            switch (Resource.ConnectionType)
            {
                case EmjRemoteConnectionType.Cloud:
                    using (var signInDialog = new JiraCloudSignInForm(this, CompleteSignInAsync))
                    {
                        if (signInDialog.ShowDialog(new Win32Window(HostWND)) == DialogResult.OK)
                            result = true;
                    }
                    break;
                case EmjRemoteConnectionType.OnPremises:
                    var window = new JiraDataCenterSignInWindow(this, HostWND, CompleteSignInAsync);
                    if (window.ShowDialog() == true) result = true;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Clears tokens and email, so IsLoggedIn turns false. SessionChanged is raised before
        /// UiLoggedOut.
        /// </summary>
        public void Logout()
        {
            Tokens = JiraTokens.Empty;
            AccountEmail = string.Empty;
            SessionChanged?.Invoke(this, EventArgs.Empty);
            UiLoggedOut?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the new query as JSON when the import window closes with OK. Cancel or an
        /// invalid license gives null. Exceptions are logged and rethrown.
        /// </summary>
        public JObject AddQuery()
        {
            RestSyncronizationContext.SetSynchronizationContext();

            JObject resultQueryObject = null;
            if (!GetLicenseValid(true)) return resultQueryObject;
            
            try 
            { 
                var window = new JiraImportWindow(this, HostWND);
                if (window.ShowDialog() == true)
                    resultQueryObject = JObject.FromObject(window.ViewModel.CurrentQuery);
            } 
            catch (Exception e)
            {
                LogError(e);
                throw; 
            }

            return resultQueryObject;
        }

        public JObject EditQuery(JObject queryObject)
        {
            RestSyncronizationContext.SetSynchronizationContext();

            // A null query comes back unchanged. An invalid license gives null after the license
            // window has been shown.
            if (queryObject == null) return queryObject;
            if (!GetLicenseValid(true)) return null;

            try 
            { 
                var query = queryObject.ToObject<JiraQuery>();
                // Cleared after conversion so that cancelling the window returns null rather than
                // the unchanged input.
                queryObject = null;

                var window = new JiraImportWindow(this, query, HostWND);
                if (window.ShowDialog() == true)
                {
                    query = window.ViewModel.CurrentQuery;
                    queryObject = JObject.FromObject(query);
                }
            } 
            catch (Exception e)
            {
                LogError(e);
                throw; 
            }

            return queryObject;
        }

        /// <summary>
        /// Pushes an edited topic back to Jira in two steps: a PUT of the changed fields, then a
        /// POST to the transitions endpoint. Each step runs only when its builder produced
        /// properties. The result is true if at least one request succeeded and false if neither
        /// was needed. A failing status throws, and the error is logged and rethrown.
        /// </summary>
        public async Task<JToken> EditItemAsync(JObject itemObject)
        {
            RestSyncronizationContext.SetSynchronizationContext();

            var result = false;
            try
            {
                if (itemObject == null) return new JValue(result);
                // Unlike the dialog operations, the license check here opens no window; an invalid
                // license throws instead.
                if (!GetLicenseValid()) throw new InvalidOperationException(Properties.Resources.ErrorJiraInvalidLicense);
                if (!await InitAsync()) return new JValue(result);

                var newIssue = JiraIssueFieldMapping.TranslateTopic(itemObject);
                // Transitions are expanded so that the current priority, assignee and status and
                // the issue's available transitions are all at hand for the two builders.
                var originalIssue = await GetIssueAsync(newIssue.Id, c_originalIssueFields, true);

                JObject updateObject;

                updateObject = JiraIssue.BuildUpdateIssueJson(originalIssue, newIssue, Resource.ConnectionType);
                if (updateObject.HasValues)
                {
                    using (var editResponse = await m_httpApiResourceClient
                               .PutAsync($"issue/{newIssue.Id}", updateObject.ToHttpContent()))
                    {
                        await editResponse.EnsureJiraSuccessStatusCodeAsync();
                        result = true;
                    }
                }

                updateObject = JiraIssue.BuildTransitionIssueJson(originalIssue, newIssue, Resource.ConnectionType);
                if (updateObject.HasValues)
                {
                    using (var transitionResponse = await m_httpApiResourceClient
                               .PostAsync($"issue/{newIssue.Id}/transitions", updateObject.ToHttpContent()))
                    {
                        await transitionResponse.EnsureJiraSuccessStatusCodeAsync();
                        result = true;
                    }
                }
            }
            catch (Exception e) 
            { 
                LogError(e);
                throw; 
            }

            return new JValue(result);
        }

        /// <summary>
        /// Saves an image to tempPath and reports the outcome as a JSON value. It is true on
        /// success, false when initialisation fails, or the exception message when anything throws.
        /// Errors here are returned rather than logged or rethrown.
        /// </summary>
        public async Task<JToken> DownloadIconAsync(string iconUrl, string tempPath)
        {
            try
            {
                if (!await InitAsync()) return new JValue(false);

                // Use api client for attachment link, either agent client for other paths
                // api will follow redirects (which return in 400 code), agent might fail for secured images
                
                var useApiHttpClient = false;
                
                // Hosts are compared case-insensitively. An icon on the same host as the API base
                // goes through the API client and its bearer token.
                var iconUri = new Uri(iconUrl);
                useApiHttpClient = Uri.Compare(m_httpApiResourceClient.BaseAddress, iconUri, 
                    UriComponents.Host, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
                if (!useApiHttpClient)
                {
                    // An attachment link on another host is rewritten for the API client. For
                    // example, /rest/api/2/attachment/content/10200 becomes the relative path
                    // attachment/thumbnail/10200 with redirect=false.
                    var attachmentMatch = c_attachmentPathId.Match(iconUri.AbsolutePath);
                    if (attachmentMatch.Success)
                    {
                        useApiHttpClient = true;
                        iconUrl = UriPath.AddQueryToPath($"attachment/thumbnail/{attachmentMatch.Groups[1].Value}",
                            new NameValueCollection { { "redirect", "false" } });
                    }
                }
                
                var httpClient = useApiHttpClient ? m_httpApiResourceClient : m_httpGenericClient;
                // Conversion to PNG is requested whenever "avatar" or ".svg" appears anywhere in
                // the url, in any letter case.
                var convertSvgToPng = iconUrl.IndexOf("avatar", StringComparison.OrdinalIgnoreCase) != -1
                                      || iconUrl.IndexOf(".svg", StringComparison.OrdinalIgnoreCase) != -1;

                await GenericFileDownloader.DownloadFileAsync(httpClient, iconUrl, tempPath, convertSvgToPng);
            }
            catch (Exception e)
            {
                return new JValue(e.Message);
            }

            return new JValue(true);
        }

        /// <summary>
        /// Rebuilds a saved query's topic tree. It loads up to 500 issues from the query's filter,
        /// asking only for the mapped fields plus those the grouping and list styles need. It
        /// returns an object with id, name, issue count and subtopics. With a group-by field, the
        /// subtopics are one object per group value, each with its own translated issues and count.
        /// Otherwise they are the translated issues themselves.
        /// </summary>
        public async Task<JToken> RefreshQueryAsync(JObject queryObject)
        {
            try
            {

                if (!GetLicenseValid()) throw new InvalidOperationException(Properties.Resources.ErrorJiraInvalidLicense);
                if (!await InitAsync()) return null;

                var query = queryObject.ToObject<JiraQuery>();
                var fieldIds = query.Mappings.Select(m => m.FieldId).ToList();
                var fieldDescriptions = await LoadAllFieldDescriptionsAsync();
                var groupById = query.Options.GroupByFieldId;
                string groupByName = string.Empty;
                var hasGroupBy = !string.IsNullOrEmpty(groupById);

                if (hasGroupBy)
                {
                    // Grouping is dropped when the field id matches no known field description,
                    // because each group object needs the field's display name.
                    groupByName = fieldDescriptions.FirstOrDefault(f => f.Id == groupById)?.Name ?? string.Empty;
                    hasGroupBy = !string.IsNullOrEmpty(groupByName);
                    // The group field is added only once, so its values come back with the issues.
                    if (hasGroupBy) if (!fieldIds.Contains(query.Options.GroupByFieldId)) fieldIds.Add(query.Options.GroupByFieldId);
                }

                // parent and issuelinks are requested only for the styles that use them, and may
                // duplicate a mapped field id.
                if (query.Options.ListStyle != JiraQueryListStyle.Flat) fieldIds.Add("parent");
                if (query.Options.LinkedIssueStyle != JiraQueryLinkStyle.None) fieldIds.Add("issuelinks");

                var issueList = await LoadIssuesAsync(query.Filter.FilterId, fieldIds, c_maxIssueCount);
                var result = new JObject
                {
                    { "id", query.Id },
                    { "name", query.Name }
                };

                JiraTopicFieldMapping.AddIssueCount(result, query.Options.IssuesCount, issueList.Count);
                
                if (hasGroupBy)
                {
                    var qroupObjects = new JArray();
                    var groups = GroupIssues(groupById, issueList);
                    foreach (var group in groups)
                    {
                        var qroupObject = new JObject
                        {
                            {"id", groupById},
                            {"name", groupByName},
                            {"group", group.Item1}
                        };
                        
                        qroupObject.Add(
                            "subtopics",
                            await TranslateIssuesAsync(group.Item2, query.Mappings, fieldDescriptions, query.Options.ListStyle, query.Options.LinkedIssueStyle)
                        );
                        
                        JiraTopicFieldMapping.AddIssueCount(qroupObject, query.Options.IssuesCount, group.Item2.Count);
                        qroupObjects.Add(qroupObject);
                    }
                    
                    result["subtopics"] = qroupObjects;
                }
                else 
                    result["subtopics"] = await TranslateIssuesAsync(issueList, query.Mappings, fieldDescriptions, query.Options.ListStyle, query.Options.LinkedIssueStyle);

                return result;
            }
            catch (Exception e) 
            { 
                LogError(e);
                throw; 
            }
        }

        /// <summary>
        /// Maps one issue through the field mappings, then appends each linked issue in the chosen
        /// link style. Both steps use BaseUrl to form links.
        /// </summary>
        private JObject TranslateIssue(
            JiraIssue issue,
            IEnumerable<JiraQueryFieldMapping> fieldMappings,
            IEnumerable<JiraFieldDescription> fieldDescriptions,
            JiraQueryLinkStyle linkedIssueStyle)
        {
            var translatedIssue = JiraTopicFieldMapping.TranslateIssue(issue, fieldMappings, fieldDescriptions, BaseUrl);
            foreach (var linkedIssue in issue.LinkedIssues)
                JiraTopicFieldMapping.AddIssueLink(translatedIssue, linkedIssueStyle, linkedIssue, BaseUrl);

            return translatedIssue;
        }

        /// <summary>
        /// Hierarchical style asks Jira for each issue's children, keeps only children that are
        /// themselves in the loaded list, and nests them. Flat style translates the issues in list
        /// order.
        /// </summary>
        private async Task<JArray> TranslateIssuesAsync(
            List<JiraIssue> issues,
            IEnumerable<JiraQueryFieldMapping> fieldMappings,
            IEnumerable<JiraFieldDescription> fieldDescriptions,
            JiraQueryListStyle listStyle,
            JiraQueryLinkStyle linkedIssueStyle)
        {
            var result = new JArray();

            // Styles other than Hierarchical and Flat fall through and yield an empty array.
            switch (listStyle)
            {
                case JiraQueryListStyle.Hierarchical:
                {
                    var hierarchy = new Dictionary<string, List<string>>();
                    
                    // At most ten child searches run at once. Each task waits for a slot and
                    // releases it in finally, even when its search throws.
                    using (var throttler = new SemaphoreSlim(c_maxParallelRequests))
                    {
                        var subIssuesTasks = issues.Select(async i =>
                        {
                            await throttler.WaitAsync();
                            try
                            {
                                // An empty field list, as opposed to null, makes AddBuiltInFields
                                // send just id and key, which is all the hierarchy needs.
                                return await LoadSubIssuesAsync(
                                    i.Key,
                                    Enumerable.Empty<string>(),
                                    SubIssuesType.ChildIssues);
                            }
                            finally
                            {
                                throttler.Release();
                            }
                        }).ToList();

                        await Task.WhenAll(subIssuesTasks);
                        
                        // The task list keeps issue order, so index i pairs each issue with its
                        // own children. All tasks have finished by now, so reading Result does not
                        // block.
                        for (var index = 0; index < issues.Count; index++)
                            hierarchy.Add(issues[index].Key, subIssuesTasks.ElementAt(index).Result.Select(i => i.Key).ToList());
                        
                        // An issue listed under several parents stays only under the first entry
                        // enumerated and is removed from the others, so it appears once in the
                        // tree. Example: if A and B both list C, only A keeps C.
                        issues.Select(i => i.Key).ForEach(k => hierarchy
                            .Where(kvp => kvp.Value.Contains(k))
                            .Skip(1)
                            .ForEach(kvp => kvp.Value.Remove(k)));
                    }
                    
                    // Declared as null first so that each lambda can call itself recursively.
                    Func<JiraIssue, JiraNode<JiraIssue>> buildTreeNode = null;
                    Func<JiraNode<JiraIssue>, JObject> translateTreeNode = null;
                    
                    buildTreeNode = issue =>
                    {
                        // A null issue stands for the root, whose children are the keys that
                        // appear in no child list. Example: A lists C and B lists nothing, so the
                        // roots are A and B, and C is nested under A.
                        var key = issue?.Key ?? string.Empty;
                        var subKeys = !string.IsNullOrEmpty(key)
                            ? hierarchy[key]
                            :  hierarchy.Where(kvp => !hierarchy.Any(s => s.Value.Contains(kvp.Key))).Select(kvp => kvp.Key).ToList();
                        
                        // Child keys missing from the loaded issues are skipped, so issues outside
                        // the filter never enter the tree.
                        var node = new JiraNode<JiraIssue> { 
                            Value = issue,
                            SubNodes = subKeys
                                .Select(subKey => issues.FirstOrDefault(i => i.Key == subKey)) // treat as children
                                .Where(i => i is not null)
                                .Select(i => buildTreeNode(i))
                                .ToList()
                        };
                        
                        // For the root, the empty key has no entry, so this removal does nothing.
                        hierarchy.Remove(key);
                        return node;
                    };

                    // Only nodes with children get a subtopics array; leaves carry just their
                    // translated fields.
                    translateTreeNode = n =>
                    {
                        var treeObject = n.Value == null
                            ? new JObject()
                            : TranslateIssue(n.Value, fieldMappings, fieldDescriptions, linkedIssueStyle);
                        
                        if (n.SubNodes.Any())
                            treeObject["subtopics"] = new JArray(n.SubNodes.Select(sn => translateTreeNode(sn)).ToArray());

                        return treeObject;
                    };
                    
                    // The root itself is not emitted; its children become the top-level array.
                    result = new JArray(buildTreeNode(null).SubNodes.Select(n => translateTreeNode(n)).ToArray());
                    break;
                }

                case JiraQueryListStyle.Flat:
                    result = new JArray(issues.Select(i =>
                            TranslateIssue(i, fieldMappings, fieldDescriptions, linkedIssueStyle)).ToArray());
                    break;
            }

            return result;
        }
        
        /// <summary>
        /// Splits issues into one group per distinct non-blank field value. Issues with no such
        /// value go into a leading none group. Example: A has values x and y, B has y and C has
        /// none; the result is None[C], x[A], y[A, B].
        /// </summary>
        private IEnumerable<Tuple<string, List<JiraIssue>>> GroupIssues(string groupBy, List<JiraIssue> issues)
        {
            var possibleValues = new HashSet<string>();
            foreach (var issue in issues)
                issue.GetFieldGroupValues(groupBy).Where(v => !string.IsNullOrEmpty(v.Trim())).ForEach(v => possibleValues.Add(v));

            // items starts as every issue and loses each one that joins a value group, leaving
            // only those with no usable value.
            var items = new List<JiraIssue>(issues);
            var sortedValues = new List<string>(possibleValues);
            // Value groups follow List<string>.Sort order. The none group is prepended only when
            // it is not empty.
            sortedValues.Sort();
            var result = new List<Tuple<string, List<JiraIssue>>>();

            result.AddRange(sortedValues.Select(v => Tuple.Create(v, new List<JiraIssue>())));

            foreach (var value in sortedValues)
            {
                foreach (var issue in issues)
                {
                    if (issue.GetFieldGroupValues(groupBy).Contains(value))
                    {
                        // An issue with several values joins every matching group, so group counts
                        // can add up to more than the issue count.
                        result.First(r => r.Item1 == value).Item2.Add(issue);
                        items.Remove(issue);
                    }
                }
            }

            if (items.Count > 0) result.Insert(0, Tuple.Create(Resources.JiraNoneGroupName, items));

            return result;
        }
        
        /// <summary>
        /// Re-reads one issue with the same mapped, parent and link fields a refresh would request,
        /// but without the group field. It translates the issue without any grouping or nesting.
        /// </summary>
        public async Task<JToken> RefreshItemAsync(string itemId, JObject queryObject)
        {
            JToken result = null;

            try 
            { 
                if (!GetLicenseValid()) throw new InvalidOperationException(Properties.Resources.ErrorJiraInvalidLicense);
                if (!await InitAsync()) return null;

                var query = queryObject.ToObject<JiraQuery>();
                var fieldIds = query.Mappings.Select(m => m.FieldId).ToList();
                if (query.Options.ListStyle != JiraQueryListStyle.Flat) fieldIds.Add("parent");
                if (query.Options.LinkedIssueStyle != JiraQueryLinkStyle.None)fieldIds.Add("issuelinks");

                var issue = await GetIssueAsync(itemId, fieldIds);
                var fieldDescriptions = await LoadAllFieldDescriptionsAsync();

                result = TranslateIssue(issue, query.Mappings, fieldDescriptions, query.Options.LinkedIssueStyle);
            } 
            catch (Exception e)
            {
                LogError(e);
                throw; 
            }

            return result;
        }
        
        /// <summary>
        /// Prepares the API client before each request, with calls run one at a time through
        /// m_initSemaphore. A missing client or an invalid access token triggers a refresh; if that
        /// yields a valid token, user data is reloaded and SessionChanged is raised, otherwise the
        /// login UI may open. Returns true whenever an API client exists, which by itself does not
        /// show that the token is valid.
        /// </summary>
        private async Task<bool> InitAsync(bool canShowUi = true)
        {
            await m_initSemaphore.WaitAsync();

            try
            {
                RestSyncronizationContext.SetSynchronizationContext();

                var needTokenExchange = m_httpApiResourceClient == null || !Tokens.IsAccessTokenValid;
                if (needTokenExchange)
                {
                    try
                    {
                        await ExchangeTokenAsync();
                        if (Tokens.IsAccessTokenValid)
                        {
                            await ReadUserDataAsync();
                            SessionChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }
                    catch (Exception e) 
                    { 
                        LogError(e);
                        throw; 
                    }

                    // Opened after the refresh attempt while the semaphore is still held. Sign-in
                    // finishes through CompleteSignInAsync.
                    if (!Tokens.IsAccessTokenValid && canShowUi) ShowLoginUi();
                }
                
                // When no refresh was needed but the account data has not been read yet, as after
                // loading settings that carry a valid token, it is read now.
                if (m_readUserDataPostponed && !needTokenExchange)
                    await ReadUserDataAsync();

                return m_httpApiResourceClient != null;
            }
            finally
            {
                m_initSemaphore?.Release();
            }
        }

        /// <summary>
        /// Returns users as id, name and email objects for the query's resource setting. It returns
        /// null when the license is invalid or initialisation fails, and shows no license window. A
        /// null or empty query object counts as no query.
        /// </summary>
        public async Task<JToken> GetUsersAsync(JObject queryObject)
        {
            JArray result = null;

            try
            {
                if (!GetLicenseValid()) return result;
                if (!await InitAsync()) return result;

                var query = queryObject != null && queryObject.Children().Any()
                    ? queryObject.ToObject<JiraQuery>()
                    : null;

                var filterId = string.Empty;
                var groupId = string.Empty;

                // None gives an empty list; IssuesOnly takes the assignees of the query's filter;
                // Group takes its members; All, or no query, takes every user. Inactive users are
                // included here.
                switch (query?.Options.Resources)
                {
                    case JiraQueryResources.None:
                        return new JArray();
                    case JiraQueryResources.IssuesOnly:
                        filterId = query.Filter.FilterId;
                        break;
                    case JiraQueryResources.Group:
                        groupId = query.Options.ResourceGroupId;
                        break;
                    case JiraQueryResources.All:
                        break;
                }

                var users = await LoadUsersAsync("", "", filterId, groupId, false);
                if (users != null)
                {
                    result = new JArray(users.Select(u => new JObject
                    {
                        { "id", u.Id },
                        { "name", u.Name },
                        { "email", u.Email }
                    }).ToArray());
                }
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }

            return result;
        }
        #endregion Client Operations

        #region Shared 
        
        /// <summary>
        /// Cloud pages through group/bulk 50 at a time until the collected count reaches total. For
        /// example, a total of 120 takes requests at 0, 50 and 100. Data Center makes one
        /// groups/picker call for up to 1000 groups and uses each name as both id and name.
        /// </summary>
        internal async Task<IEnumerable<JiraItem>> LoadGroupsAsync()
        {
            IEnumerable<JiraItem> allGroups = null;

            try 
            { 
                if (!await InitAsync()) return null;
                
                var startAt = 0;
                var pageSize = c_maxPageSize;
                var hasMoreGroups = true;
                var groups = new List<JiraItem>();

                switch (Resource.ConnectionType)
                {
                    case EmjRemoteConnectionType.Cloud:
                        while (hasMoreGroups)
                        {
                            if (startAt != 0) GC.Collect();

                            var uriParameters = new NameValueCollection
                            {
                                { "startAt", startAt.ToString() },
                                { "maxResults",  pageSize.ToString() }
                            };

                            using (var response = await m_httpApiResourceClient
                                       .GetAsync(UriPath.AddQueryToPath("group/bulk", uriParameters)))
                            {
                                await response.EnsureJiraSuccessStatusCodeAsync();

                                var responseValue = await response.Content.ReadAsJObjectAsync();

                                if (responseValue["values"] is JArray groupArray)
                                    groups.AddRange(groupArray.Select(j => new JiraItem
                                    {
                                        Id = j["groupId"]?.ToString() ?? string.Empty,
                                        Name = j["name"]?.ToString() ?? string.Empty
                                    }));

                                // A missing total reads as 0, which ends the loop after the first
                                // page.
                                hasMoreGroups = (responseValue["total"]?.Value<int>() ?? 0) > groups.Count;
                                startAt += pageSize;
                            }
                        }
                        break;
                    
                    // https://docs.atlassian.com/software/jira/docs/api/REST/latest/#api/2/groups-find
                    case EmjRemoteConnectionType.OnPremises:
                        var parameters = new NameValueCollection
                        {
                            { "query", string.Empty }, // returns all groups
                            { "maxResults",  1000.ToString() }
                        };

                        using (var response = await m_httpApiResourceClient
                                   .GetAsync(UriPath.AddQueryToPath("groups/picker", parameters)))
                        {
                            await response.EnsureJiraSuccessStatusCodeAsync();

                            if ((await response.Content.ReadAsJObjectAsync())["groups"] is JArray groupArray)
                                groups.AddRange(groupArray.Select(j => new JiraItem
                                {
                                    Id = j["name"]?.ToString() ?? string.Empty,
                                    Name = j["name"]?.ToString() ?? string.Empty
                                }));
                        }
                        break;
                }
                
                allGroups = groups.CleanExtra();
            }
            catch (Exception e) 
            { 
                 LogError(e);
                 throw; 
            }

            return allGroups;
        }
        
        internal async Task<IEnumerable<JiraItem>> LoadTeamsAsync()
        {
            IEnumerable<JiraItem> result = null;
            try 
            { 
                if (!await InitAsync()) return null;
            }
            catch (Exception e)
            {
                 LogError(e);
                 throw; 
            }
            return result;
        }

        /// <summary>
        /// Cloud reads the values array of project/search, while Data Center's project endpoint
        /// returns a bare array. When the Cloud values array is absent the result is null.
        /// </summary>
        internal async Task<IEnumerable<JiraItem>> LoadProjectsAsync()
        {
            IEnumerable<JiraItem> projects = null;
            try 
            { 
                if (!await InitAsync()) return null;

                switch (Resource.ConnectionType)
                {
                    case EmjRemoteConnectionType.Cloud:
                    {
                        using (var response = await m_httpApiResourceClient
                                   .GetAsync("project/search"))
                        {
                            await response.EnsureJiraSuccessStatusCodeAsync();

                            var responseValue = await response.Content.ReadAsJObjectAsync();
                            var projectArray = responseValue["values"] as JArray;

                            projects = projectArray?.ToObject<List<JiraItem>>().CleanExtra();
                        }
                        break;
                    }
                        
                    case EmjRemoteConnectionType.OnPremises:
                    {
                        using (var response = await m_httpApiResourceClient
                                   .GetAsync("project"))
                        {
                            await response.EnsureJiraSuccessStatusCodeAsync();
                            var projectArray = await response.Content.ReadAsJArrayAsync();
                            projects = projectArray?.ToObject<List<JiraItem>>().CleanExtra();
                        }
                        break;
                    }
                }
            }
            catch (Exception e) 
            { 
                LogError(e);
                throw; 
            }

            return projects;
        }
        #region Filters
        /// <summary>
        /// Cloud only: lists filters for one project through filter/search. On Data Center it
        /// throws NotImplementedException, which is logged and rethrown.
        /// </summary>
        internal async Task<IEnumerable<JiraItem>> LoadProjectFiltersAsync(string projectId)
        {
            IEnumerable<JiraItem> filters = null;
            
            try
            {
                if (!await InitAsync()) return null;

                switch (Resource.ConnectionType)
                {
                    case EmjRemoteConnectionType.Cloud:
                    {
                        var parameters = new NameValueCollection
                        {
                            { "projectId", projectId } 
                        };
                        using (var response = await m_httpApiResourceClient
                                       .GetAsync(UriPath.AddQueryToPath("filter/search", parameters)))
                        {
                            await response.EnsureJiraSuccessStatusCodeAsync();

                            var responseValue = await response.Content.ReadAsJObjectAsync();
                            var filterArray = responseValue["values"] as JArray;

                            filters = filterArray?.ToObject<List<JiraItem>>().CleanExtra();
                        }
                        break;
                    }
                        
                    case EmjRemoteConnectionType.OnPremises:
                        throw new NotImplementedException($"Jira DataCenter does not implement Project Shared Filters.");
                }
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }

            return filters;
        }
        
        /// <summary>
        /// Same filter search keyed by the owner's account id. Data Center throws as in
        /// LoadProjectFiltersAsync.
        /// </summary>
        internal async Task<IEnumerable<JiraItem>> LoadOwnedFiltersAsync(string ownerId)
        {
            IEnumerable<JiraItem> filters = null;
            
            try
            {
                if (!await InitAsync()) return null;

                switch (Resource.ConnectionType)
                {
                    case EmjRemoteConnectionType.Cloud:
                    {
                        var parameters = new NameValueCollection
                        {
                            { "accountId", ownerId }
                        };
                        using (var response = await m_httpApiResourceClient
                                       .GetAsync(UriPath.AddQueryToPath("filter/search", parameters)))
                        {
                            await response.EnsureJiraSuccessStatusCodeAsync();

                            var responseValue = await response.Content.ReadAsJObjectAsync();
                            var filterArray = responseValue["values"] as JArray;

                            filters = filterArray?.ToObject<List<JiraItem>>().CleanExtra();
                        }
                        break;
                    }
                        
                    case EmjRemoteConnectionType.OnPremises:
                        throw new NotImplementedException($"Jira DataCenter does not implement User Owned Filters.");
                }
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }

            return filters;
        }
        
        /// <summary>
        /// Reads filter/my, which returns a bare array. Cloud only.
        /// </summary>
        internal async Task<IEnumerable<JiraItem>> LoadOwnedByMeFiltersAsync()
        {
            IEnumerable<JiraItem> result = null;
            try
            {
                 if (!await InitAsync()) return null;
                
                 switch (Resource.ConnectionType)
                 {
                     case EmjRemoteConnectionType.Cloud:
                     {
                         using (var response = await m_httpApiResourceClient
                                    .GetAsync("filter/my"))
                         {
                             await response.EnsureJiraSuccessStatusCodeAsync();
                             var filterArray = await response.Content.ReadAsJArrayAsync();
                             result = (filterArray)
                                 ?.ToObject<List<JiraItem>>().CleanExtra();
                         }
                         break;
                     }
                         
                     case EmjRemoteConnectionType.OnPremises:
                         throw new NotImplementedException($"Jira DataCenter does not implement User Owned Filters.");
                 }
             }
             catch (Exception e)
             {
                 LogError(e);
                 throw;
             }
            
            return result;
        }
        
        /// <summary>
        /// Unlike the other filter lists, filter/favourite is called for both connection types.
        /// </summary>
        internal async Task<IEnumerable<JiraItem>> LoadStarredFiltersAsync()
        {
            IEnumerable<JiraItem> result = null;
            try
            {
                 if (!await InitAsync()) return null;
                
                 using (var response = await m_httpApiResourceClient
                            .GetAsync("filter/favourite"))
                 {
                     await response.EnsureJiraSuccessStatusCodeAsync();
                     var filterArray = await response.Content.ReadAsJArrayAsync();
                     result = filterArray?.ToObject<List<JiraItem>>().CleanExtra();
                 }
             }
             catch (Exception e)
             {
                 LogError(e);
                 throw;
             }
            
            return result;
        }
        #endregion
        /// <summary>
        /// Reads the filter to get its JQL and hands it to the JQL search. A filter without jql
        /// makes that search return null.
        /// </summary>
        private async Task<Tuple<JArray, JObject>> SearchIssuesAsync(
            string filterId,
            IEnumerable<string> fieldIds = null,
            int maxIssueCount = c_maxIssueCount,
            int startFromIssue = 0)
        {
            using (var filterResponse = await m_httpApiResourceClient
                       .GetAsync($"filter/{filterId}"))
            {
                await filterResponse.EnsureJiraSuccessStatusCodeAsync();
                var filterValue = await filterResponse.Content.ReadAsJObjectAsync();
                var jql = filterValue["jql"]?.ToString();
                return await SearchIssuesByJqlAsync(jql, fieldIds, maxIssueCount, startFromIssue);
            }
        }

        /// <summary>
        /// Pages through POST search until Jira's total is reached or maxIssueCount issues have
        /// been requested. Example: with a total of 12 and the defaults, pages start at 0, 5 and
        /// 10; after the third page, 12 is no longer above 12 and the loop ends. Returns the raw
        /// issue array with the field names merged from every page, or null for empty JQL.
        /// </summary>
        private async Task<Tuple<JArray, JObject>> SearchIssuesByJqlAsync(
            string jql,
            IEnumerable<string> fieldIds = null,
            int maxIssueCount = c_maxIssueCount,
            int startFromIssue = 0)
        {
            if (string.IsNullOrEmpty(jql))
                return null;
            
            var hasMoreIssues = true;
            var allIssues = new JArray();
            var allNames = new JObject();
            var startAt = startFromIssue;
            var endAt = startFromIssue + maxIssueCount;

            while (hasMoreIssues && startAt < endAt)
            {
                // The last page is shortened so that no more than maxIssueCount issues are
                // requested. For example, maxIssueCount 7 from offset 0 gives pages of 5 and 2.
                var pageSize = Math.Min(endAt - startAt, c_maxPageSizeForHeavyRequest);
                if (startAt != 0) GC.Collect();

                // Null field ids ask for every navigable field; otherwise id and key are added to
                // the given list.
                var fields = (fieldIds == null)
                    ? new List<string> { "*navigable" }
                    : AddBuiltInFields(fieldIds);
                
                // The names expansion maps field ids to display names. It is merged across pages
                // and passed to deserialization with the issues.
                var parameters = new JObject
                {
                    { "jql", jql },
                    { "startAt", startAt },
                    { "maxResults", pageSize },
                    { "fields", new JArray(fields) },
                    {
                        "expand", new JArray
                        {
                            "renderedFields",
                            "names",
                            "editmeta",
                            "transitions"
                        }
                    },
                };

                using (var response = await m_httpApiResourceClient
                           .PostAsync("search", parameters.ToHttpContent()))
                {
                    await response.EnsureJiraSuccessStatusCodeAsync();

                    var responseValue = await response.Content.ReadAsJObjectAsync();
                    var responseNames = responseValue["names"] as JObject;

                    foreach (var issueValue in responseValue["issues"] as JArray ?? new JArray())
                    {
                        allIssues.Add(issueValue);
                    }
                    
                    allNames.Merge(responseNames);
                    // A missing total reads as 0 and ends paging after this page.
                    hasMoreIssues = (responseValue["total"]?.Value<int>() ?? 0) > allIssues.Count;
                    startAt += pageSize;
                }
            }
            
            return Tuple.Create(allIssues, allNames);
        }
        
        /// <summary>
        /// Turns the raw search pages into JiraIssue objects, using the names merged from all
        /// pages.
        /// </summary>
        internal async Task<List<JiraIssue>> LoadIssuesAsync(
            string filterId,
            IEnumerable<string> fieldIds = null,
            int maxIssueCount = c_maxIssueCount,
            int startFromIssue = 0)
        {
            List<JiraIssue> result = null;

            try
            {
                var (issues, names) = await SearchIssuesAsync(
                    filterId,
                    fieldIds,
                    maxIssueCount,
                    startFromIssue);
                
                if (issues != null)
                    result = issues.Select(i => JiraIssueUtilities.Deserialize(i, names)).ToList();
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }

            return result;
        }
        
        /// <summary>
        /// Same conversion as LoadIssuesAsync, but starting from JQL rather than a filter id.
        /// </summary>
        internal async Task<List<JiraIssue>> LoadIssuesByJqlAsync(
            string jql,
            IEnumerable<string> fieldIds = null,
            int maxIssueCount = c_maxIssueCount,
            int startFromIssue = 0)
        {
            List<JiraIssue> result = null;

            try
            {
                var (issues, names) = await SearchIssuesByJqlAsync(
                    jql,
                    fieldIds,
                    maxIssueCount,
                    startFromIssue);
                
                if (issues != null)
                    result = issues.Select(i => JiraIssueUtilities.Deserialize(i, names)).ToList();
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns the raw array from the field endpoint; LoadAllFieldDescriptionsAsync converts
        /// it.
        /// </summary>
        internal async Task<JArray> GetAllFieldDescriptionsAsync()
        {
            try 
            { 
                if (!await InitAsync()) return null;

                using (var response = await m_httpApiResourceClient
                           .GetAsync($"field"))
                {
                    await response.EnsureJiraSuccessStatusCodeAsync();
                    return await response.Content.ReadAsJArrayAsync();
                }
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }
        }
        
        /// <summary>
        /// Field descriptions provide the display names used for grouping and field mapping.
        /// </summary>
        internal async Task<IEnumerable<JiraFieldDescription>> LoadAllFieldDescriptionsAsync()
        {
            IEnumerable<JiraFieldDescription> fields = null;
            try 
            { 
                if (!await InitAsync()) return fields;
                var fieldArray = await GetAllFieldDescriptionsAsync();
                if (fieldArray != null)
                {
                    fields = fieldArray.ToObject<List<JiraFieldDescription>>().CleanExtra();
                }
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }

            return fields;
        }
        
        /// <summary>
        /// Reads one issue by id or key with rendered fields, names and edit metadata expanded,
        /// plus transitions when asked. Null field ids mean every navigable field; otherwise id and
        /// key are added. Each expand and fields value is added under its repeated key, and UriPath
        /// combines them in its Spaces style.
        /// </summary>
        internal async Task<JiraIssue> GetIssueAsync(string issueId, ICollection<string> fieldIds = null, bool expandTransitions = false)
        {
            try 
            { 
                if (!await InitAsync()) return null;
                
                var uriParameters = new NameValueCollection
                {
                    { "expand", "renderedFields" },
                    { "expand", "names" },
                    { "expand", "editmeta" }
                };
                
                if (expandTransitions) uriParameters.Add("expand", "transitions");

                var fields = (fieldIds == null)
                    ? new List<string> { "*navigable" }
                    : AddBuiltInFields(fieldIds);
                
                fields.ForEach(f => uriParameters.Add("fields", f));
                
                var path = UriPath.AddQueryToPath($"issue/{issueId}", uriParameters, UriPath.MultipleValuesStyle.Spaces);
                using (var response = await m_httpApiResourceClient
                           .GetAsync(path))
                {
                    await response.EnsureJiraSuccessStatusCodeAsync();

                    var responseValue = await response.Content.ReadAsJObjectAsync();
                    var responseNames = responseValue["names"] as JObject;
                    
                    return JiraIssueUtilities.Deserialize(responseValue, responseNames);
                }
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Builds JQL from the requested flags, with the key inserted unquoted. For key PRJ-1,
        /// ChildIssues gives (parent=PRJ-1) OR ("Epic Link"=PRJ-1), and SubIssues alone gives
        /// parent=PRJ-1. If no clause were built, the result would be an empty list.
        /// </summary>
        internal async Task<List<JiraIssue>> LoadSubIssuesAsync(
            string parentIssueId,
            IEnumerable<string> fieldIds = null,
            SubIssuesType type = SubIssuesType.SubIssues)
        {
            var allSubIssues = new List<JiraIssue>();
            var jqlParts = new List<string>();

            if ((type & SubIssuesType.SubIssues) == SubIssuesType.SubIssues)
                jqlParts.Add($"parent={parentIssueId}");
            
            if ((type & SubIssuesType.ChildIssues) == SubIssuesType.ChildIssues)
                jqlParts.Add($"\"Epic Link\"={parentIssueId}");
            
            if (jqlParts.Any())
            {
                var jql = jqlParts.Count == 1
                    ? jqlParts.First()
                    : string.Join(" OR ", jqlParts.Select(j => $"({j})"));
                
                allSubIssues = await LoadIssuesByJqlAsync(jql, fieldIds);
            }

            return allSubIssues;
        }
        
        /// <summary>
        /// Uses the linkedIssues JQL function, with the key in double quotes.
        /// </summary>
        internal async Task<List<JiraIssue>> LoadLinkedIssuesAsync(
            string parentIssueId,
            IEnumerable<string> fieldIds = null)
        {
            var jql = $"issue in linkedIssues(\"{parentIssueId}\")";
            return await LoadIssuesByJqlAsync(jql, fieldIds);
        }
        
        internal async Task<JArray> GetFilterColumnsAsync(string filterId)
        {
            try
            {
                if (!await InitAsync()) return null;

                // The response variable is replaced on fallback, so the finally block disposes
                // whichever response is current; the first one was already disposed by hand.
                var response = await m_httpApiResourceClient
                           .GetAsync($"filter/{filterId}/columns");
                try
                {
                    // Jira/Confluence: need to specify filter for Projects, fallback to user columns otherwise
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        response.Dispose();
                        response = await m_httpApiResourceClient.GetAsync("user/columns");
                    }
                    
                    await response.EnsureJiraSuccessStatusCodeAsync();
                    return await response.Content.ReadAsJArrayAsync();
                }
                finally
                {
                    response.Dispose();
                }
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Maps each column's value to Id and its label to Name.
        /// </summary>
        internal async Task<IEnumerable<JiraItem>> LoadFilterColumnsAsync(string filterId)
        {
            IEnumerable<JiraItem> filterColumns = null;
            try
            {
                if (!await InitAsync()) return filterColumns;
                var columnArray = await GetFilterColumnsAsync(filterId);
                if (columnArray != null)
                    filterColumns = columnArray.Select(j => new JiraItem() { Id = j["value"]?.ToString() ?? string.Empty, Name = j["label"]?.ToString() ?? string.Empty }).CleanExtra();
            }
            catch (Exception e)
            {
                LogError(e);
                throw;
            }
            
            return filterColumns;
        }
        
        /// <summary>
        /// Gathers raw user objects from one source, picked by the first non-empty argument in the
        /// order issue, project, filter, group, then all users. Endpoint sources are paged 50 at a
        /// time, and a page shorter than 50 ends the loop; 120 users need pages of 50, 50 and 20.
        /// With activeOnly, users whose active flag is false are dropped.
        /// </summary>
        internal async Task<JArray> GetUsersAsync(
            string issueId = "",
            string projectId = "",
            string filterId = "",
            string groupId = "",
            bool activeOnly = true)
        {
            JArray result = null;

            try 
            {
                if (!await InitAsync()) return null;
                
                var startAt = 0;
                var pageSize = c_maxPageSize;
                var hasMoreUsers = true;
                var allUsers = new List<JObject>();

                while (hasMoreUsers)
                {
                    if (startAt != 0) GC.Collect();

                    var endpoint = string.Empty;
                    if (!string.IsNullOrEmpty(issueId))
                    {
                        // The issue is read again on each page only to get its key for the
                        // assignable search. If it has no key, no endpoint is built and the loop
                        // ends.
                        var issue = await GetIssueAsync(issueId, new List<string> { "key" });
                        if (issue != null)
                        {
                            var key = issue.Key;
                            if (!string.IsNullOrEmpty(key))
                            {
                                var uriParameters = new NameValueCollection
                                {
                                    {"issueKey", key},
                                    {"startAt", startAt.ToString()},
                                    {"maxResults", pageSize.ToString()}
                                };
                                
                                endpoint = UriPath.AddQueryToPath("user/assignable/search", uriParameters);
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(projectId))
                    {
                        var uriParameters = new NameValueCollection
                        {
                            {"project", projectId},
                            {"startAt", startAt.ToString()},
                            {"maxResults", pageSize.ToString()}
                        };
                                
                        endpoint = UriPath.AddQueryToPath("user/assignable/search", uriParameters);
                    }
                    else if (!string.IsNullOrEmpty(filterId))
                    {
                        // The filter branch builds no endpoint. It gathers distinct assignees,
                        // grouped by accountId (key on Data Center), from up to 500 issues, and the loop ends
                        // after one pass.
                        var (issueList, names) = await SearchIssuesAsync(
                            filterId,
                            new[] { "assignee" }
                        );
                        
                        var assignees = issueList
                            .Cast<JObject>()
                            .Select(j => j["fields"]["assignee"] as JObject)
                            .Where(j => j != null)
                            .GroupBy(j => j["accountId"] ?? j["key"])
                            .Select(g => g.FirstOrDefault())
                            .ToList();

                        allUsers.AddRange(assignees);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(groupId))
                        {
                            switch (Resource.ConnectionType)
                            {
                                case EmjRemoteConnectionType.Cloud:
                                    var uriParameters = new NameValueCollection
                                    {
                                        {"groupId", groupId},
                                        {"startAt", startAt.ToString()},
                                        {"maxResults", pageSize.ToString()}
                                    };
                                
                                    endpoint = UriPath.AddQueryToPath("group/member", uriParameters);
                                    break;
                                // Data Center identifies groups by name, so the same id value goes
                                // into groupname.
                                case EmjRemoteConnectionType.OnPremises:
                                    var ownUriParameters = new NameValueCollection
                                    {
                                        {"groupname", groupId},
                                        {"startAt", startAt.ToString()},
                                        {"maxResults", pageSize.ToString()}
                                    };
                                
                                    endpoint = UriPath.AddQueryToPath("group/member", ownUriParameters);
                                    break;
                            }
                        }
                        else
                        {
                            switch (Resource.ConnectionType)
                            {
                                case EmjRemoteConnectionType.Cloud:
                                    var uriParameters = new NameValueCollection
                                    {
                                        {"startAt", startAt.ToString()},
                                        {"maxResults", pageSize.ToString()}
                                    };
                                
                                    endpoint = UriPath.AddQueryToPath("users/search", uriParameters);
                                    break;
                                case EmjRemoteConnectionType.OnPremises:
                                    var ownUriParameters = new NameValueCollection
                                    {
                                        { "username", "." },
                                        { "startAt", startAt.ToString() },
                                        {"maxResults", pageSize.ToString()}
                                    };
                                
                                    endpoint = UriPath.AddQueryToPath("user/search", ownUriParameters);
                                    break;
                            }
                        }
                    }

                    // Reset before each request, so a branch without an endpoint, or a response
                    // without an array, stops paging.
                    hasMoreUsers = false;

                    if (!string.IsNullOrEmpty(endpoint))
                    {
                        using (var response = await m_httpApiResourceClient
                                   .GetAsync(endpoint))
                        {
                            await response.EnsureJiraSuccessStatusCodeAsync();

                            JArray responseValue = null;
                            // Group member listings are wrapped in an object with a values array;
                            // the other endpoints return a bare array.
                            if (!string.IsNullOrEmpty(groupId))
                            {
                                var responseObject = await response.Content.ReadAsJObjectAsync();
                                responseValue = responseObject["values"] as JArray;
                            }
                            else
                                responseValue = await response.Content.ReadAsJArrayAsync();

                            if (responseValue != null)
                            {
                                allUsers.AddRange(responseValue.Cast<JObject>().Where(j => j != null));
                                // Exactly 50 means another page may exist, so a total that is a
                                // multiple of 50 costs one extra, empty request.
                                hasMoreUsers = responseValue.Count == pageSize;
                                startAt += pageSize;
                            }
                        }
                    }
                }
                
                var users = allUsers
                    .Where(j =>
                    {
                        if (!activeOnly)
                            return true;
                        
                        // A user whose active value is missing or cannot be converted to bool is
                        // kept.
                        return !j["active"].TryToObject(out bool isActive) || isActive;
                    });
                
                result = new JArray(users.ToArray());
            }
            catch (Exception e)
            {
                LogError(e);
                throw; 
            }

            return result;
        }
        
        /// <summary>
        /// Converts the raw user objects to JiraAccount, or returns null when GetUsersAsync
        /// returned null. Errors were already logged inside GetUsersAsync and pass through
        /// unchanged.
        /// </summary>
        internal async Task<IEnumerable<JiraAccount>> LoadUsersAsync(
            string issueId = "",
            string projectId = "",
            string filterId = "",
            string groupId = "",
            bool activeOnly = true)
        {
            IEnumerable<JiraAccount> jiraUsers = null;

            var users = await GetUsersAsync(issueId, projectId, filterId, groupId, activeOnly);
            if (users != null)
            {
                jiraUsers = users
                    .Cast<JObject>()
                    .Select(j => JiraAccountUtilities.Deserialize(j))
                    .CleanExtra();
            }
            
            return jiraUsers;
        }
        #endregion Ordinary Jira REST requests

        #region Private Methods

        #region Host event handlers
        /// <summary>
        /// Dropping the cached task makes the next GetLicenseValid fetch the cloud license again.
        /// </summary>
        private void OnLicenseChanged(object sender, EventArgs e)
        {
            m_licenseTask = null;
        }

        private void SubscribeHostEvents()
        {
            var license = Host?.License;
            if (license != null) license.LicenseChanged += OnLicenseChanged;
            m_licenseTask = null;
        }

        private void UnsubscribeHostEvents()
        {
            var license = Host?.License;
            if (license != null) license.LicenseChanged -= OnLicenseChanged;
            m_licenseTask = null;
        }

        #endregion Host event handlers

        #region Client settings
        /// <summary>
        /// Offline licenses are valid only as the offline gold edition. Cloud and trial licenses
        /// ask the host once for the Jira product license and then reuse that task. With no host or
        /// no license the result is false.
        /// </summary>
        private bool GetLicenseValid(bool showInvalidLicenseWindow = false)
        {
            var result = false;
            var license = Host?.License;
            if (license != null)
            {
                if (license.IsOffline)
                {
                    result = license.IsOfflineGoldEdition;
                }
                else if (license.IsCloud || license.IsTrial)
                {
                    var licenseTask = m_licenseTask ?? license.GetCloudProductLicenseAsync(JiraRemoteDataSourceType.LicenseProduct);
                    m_licenseTask = licenseTask;
                    // While the lookup is still pending, a modal progress window runs. A
                    // continuation posts its close back through the synchronization context, and
                    // Result is read only after the dialog has returned.
                    if (!licenseTask.IsCompleted)
                    {
                        RestSyncronizationContext.SetSynchronizationContext();
                        using (var progressForm = new ProgressForm(Resources.WaitLabel,
                                   RemoteUIUtils.LoginVisibilityDelay))
                        {
                            licenseTask.ContinueWith(t => RestSyncronizationContext.Post(
                                _ => { progressForm?.Close(); }, null));
                            progressForm.ShowDialog(new Win32Window(HostWND));
                        }
                    }

                    // A faulted lookup throws here through Result.
                    result = licenseTask.Result.IsEligible;
                }

                if (!result && showInvalidLicenseWindow)
                {
                    var window = new JiraInvalidLicenseWindow(license, HostWND);
                    // Accepting the window only clears the cache. This call still returns false,
                    // and the caller has to ask again.
                    if (window.ShowDialog() == true) m_licenseTask = null;
                }
            }

            return result;
        }
        
        /// <summary>
        /// Cloud uses the fixed client credentials, and Data Center uses those stored on the
        /// resource. Other connection types get an empty string; GetClientSecret follows the same
        /// pattern.
        /// </summary>
        private string GetClientId()
        {
            var result = string.Empty;

            switch (Resource.ConnectionType)
            {
                case EmjRemoteConnectionType.Cloud:
                    result = c_JiraCloudClientId;
                    break;
                case EmjRemoteConnectionType.OnPremises:
                    result = Resource?.ClientId ?? string.Empty;
                    break;
            }

            return result;
        }

        private string GetClientSecret()
        {
            var result = string.Empty;

            switch (Resource.ConnectionType)
            {
                case EmjRemoteConnectionType.Cloud:
                    result = c_JiraCloudClientSecret;
                    break;
                case EmjRemoteConnectionType.OnPremises:
                    result = Resource?.ClientSecret ?? string.Empty;
                    break;
            }

            return result;
        }

        private static readonly string[] c_JiraDataCenterScopes = new string[]
        {
            "ADMIN"
        };
        
        /// <summary>
        /// offline_access lets Cloud authorisation return a refresh token, which ExchangeTokenAsync
        /// needs to renew access.
        /// </summary>
        private static readonly string[] c_JiraCloudScopes = new[]
        {
            "read:me",
            "read:jira-user",
            "read:jira-work",
            "write:jira-work",
            "manage:jira-configuration",
            "offline_access"
        };
        private string[] GetClientScopes()
        {
            var result = Array.Empty<string>();

            switch (Resource.ConnectionType)
            {
                case EmjRemoteConnectionType.Cloud:
                    result = c_JiraCloudScopes;
                    break;
                    
                case EmjRemoteConnectionType.OnPremises:
                    result = c_JiraDataCenterScopes;
                    break;
            }

            return result;
        }

        private JObject GetClientSettings()
        {
            return new JiraClientSerializationSettings
            {
                Tokens = Tokens,
                Resource = Resource,
                Queries = Queries.ToList(),
            }.Serialize();
        }

        /// <summary>
        /// Failures are logged and not thrown, which leaves any properties already assigned before
        /// the exception in place.
        /// </summary>
        private void SetClientSettings(JObject jsonSettings)
        {
            try
            {
                var clientSettings = JiraClientSerializationSettings.Deserialize(jsonSettings);
                Tokens = clientSettings.Tokens;
                Resource = clientSettings.Resource;
                Queries = clientSettings.Queries;
                m_readUserDataPostponed = true;
                if (!string.IsNullOrEmpty(Resource.Id)) BuildApiClients();
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }

        /// <summary>
        /// Overwrites the connection type, plus the url only when it is absolute and the id only
        /// when it is non-empty. Errors are logged, not thrown.
        /// </summary>
        private void SetClientSiteInformation(RemoteDataSiteInformation siteInformation)
        {
            try
            {
                Resource.ConnectionType = siteInformation.ConnectionType;
                if (siteInformation.SiteUri?.IsAbsoluteUri ?? false) Resource.Url = siteInformation.SiteUri.AbsoluteUri;
                if (!string.IsNullOrEmpty(siteInformation.SiteId)) Resource.Id = siteInformation.SiteId;
                m_readUserDataPostponed = true;
                if (!string.IsNullOrEmpty(Resource.Id)) BuildApiClients();
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }

        /// <summary>
        /// A missing or non-absolute url comes back as a null SiteUri. A missing resource defaults
        /// to Cloud.
        /// </summary>
        private RemoteDataSiteInformation GetClientSiteInformation()
        {
            return new RemoteDataSiteInformation()
            {
                ConnectionType = Resource?.ConnectionType ?? EmjRemoteConnectionType.Cloud,
                SiteUri = Uri.IsWellFormedUriString(Resource?.Url ?? string.Empty, UriKind.Absolute) ? new Uri(Resource.Url) : null,
                SiteId = Id
            };
        }
        #endregion Client Settings

        #region REST API Operations
        /// <summary>
        /// Appends id and key when absent, keeping the caller's order: ["summary", "key"] becomes
        /// ["summary", "key", "id"].
        /// </summary>
        private List<string> AddBuiltInFields(IEnumerable<string> fields)
        {
            var result = new List<string>(fields);

            result.AddRange(c_builtInFields.Where(f => !result.Contains(f)));

            return result;
        }

        /// <summary>
        /// Callback given to both sign-in dialogs. Tokens must be set before BuildApiClients so the
        /// new access token goes into the API header, and the clients must exist before
        /// ReadUserDataAsync calls myself and serverInfo.
        /// </summary>
        private async Task CompleteSignInAsync(JiraResource resource, JiraTokens tokens)
        {
            Tokens = tokens;
            Resource = resource;
            BuildApiClients();
            await ReadUserDataAsync();
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion REST API Operations

        #region REST API HTTP Requests
        private HttpClient m_httpGenericClient;

        /// <summary>
        /// Client with no base address and no token. DownloadIconAsync uses it for urls on other
        /// hosts that are not attachment links.
        /// </summary>
        private void BuildGeneralClient()
        {
            m_httpGenericClient?.Dispose();
            m_httpGenericClient = HttpClientFactory.Create(null);
        }

        private HttpClient m_httpAuthOAuthClient;
        private HttpClient m_httpApiResourceClient;
        
        /// <summary>
        /// Captures the numeric attachment id from content or thumbnail paths under any REST API
        /// version number.
        /// </summary>
        private static readonly Regex c_attachmentPathId = new Regex(@"/rest/api/\d+/attachment/(?:content|thumbnail)/(\d+)/?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Recreates the API and OAuth clients from the current resource and tokens, disposing the
        /// old ones first. Cloud places the API at JiraCloudApiBaseUri plus the resource id plus
        /// /rest/api/2/, with OAuth at JiraCloudOAuthBaseUri. Data Center puts both under
        /// Resource.Url. Only the API client carries the bearer token.
        /// </summary>
        private void BuildApiClients()
        {
            UriBuilder apiUrlBuilder = null;
            UriBuilder authUrlBuilder = null;

            switch (Resource.ConnectionType)
            {
                case EmjRemoteConnectionType.Cloud:
                    authUrlBuilder = new UriBuilder(JiraCloudOAuthBaseUri);
                    apiUrlBuilder = new UriBuilder(JiraCloudApiBaseUri).AddPath(Resource.Id).AddPath(JiraRestApiPath);
                    break;
                case EmjRemoteConnectionType.OnPremises:
                    authUrlBuilder = new UriBuilder(Resource.Url).AddPath(JiraRestAuthPath);
                    apiUrlBuilder = new UriBuilder(Resource.Url).AddPath(JiraRestApiPath);
                    break;
            }
            
            m_httpApiResourceClient?.Dispose();
            m_httpApiResourceClient = HttpClientFactory.Create(client =>
            {
                client.BaseAddress = apiUrlBuilder.Uri;
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", Tokens.AccessToken);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            });

            m_httpAuthOAuthClient?.Dispose();
            m_httpAuthOAuthClient = HttpClientFactory.Create(client =>
            {
                client.BaseAddress = authUrlBuilder.Uri;
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            });
        }
        
        /// <summary>
        /// Reads myself for AccountId and the email address, then serverInfo for BaseUrl. A failing
        /// status throws before m_readUserDataPostponed is cleared, so a later InitAsync tries the
        /// read again.
        /// </summary>
        private async Task<bool> ReadUserDataAsync()
        {
            using (var response = await m_httpApiResourceClient.GetAsync("myself"))
            {
                await response.EnsureJiraSuccessStatusCodeAsync();
                var responseValues = await response.Content.ReadAsJObjectAsync();
                AccountId = (responseValues["accountId"] ?? responseValues["key"])?.ToString() ?? string.Empty;
                AccountEmail = responseValues["emailAddress"]?.ToString() ?? string.Empty;
            }
            
            using (var response = await m_httpApiResourceClient.GetAsync("serverInfo"))
            {
                await response.EnsureJiraSuccessStatusCodeAsync();
                var responseValues = await response.Content.ReadAsJObjectAsync();
                BaseUrl = responseValues["baseUrl"]?.ToString() ?? string.Empty;
            }

            m_readUserDataPostponed = false;
            
            return true;
        }
        #endregion REST API HTTP Requests

        #region Log Error
        /// <summary>
        /// Cancellations are not logged; everything else is written at error level. Callers rethrow
        /// after logging.
        /// </summary>
        private void LogError(Exception e, [CallerMemberName] string context = null!)
        {
            if (e is OperationCanceledException)
                return;

            ClientLogManager.LogWriter.LogException(e, LogLevel.Error);
        }

        #endregion Log Error
        #region Auth Tokens 

        /// <summary>
        /// Does nothing without a refresh token. Otherwise it posts a refresh_token grant to the
        /// OAuth client's token path, as JSON for Cloud and as form fields for Data Center.
        /// </summary>
        private async Task ExchangeTokenAsync()
        {
             if (Tokens.HasRefreshToken)
             {
                 m_readUserDataPostponed = true;
                 async Task TokenWorker(HttpResponseMessage response)
                 {
                     // 400, 401 and 403 clear the tokens without throwing, so InitAsync sees no
                     // valid token and may open the login UI. Any other failing status throws.
                     if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden 
                                                                            || response.StatusCode == HttpStatusCode.BadRequest)
                     {
                         Tokens = JiraTokens.Empty;
                     }
                     else
                     {
                         await response.EnsureJiraSuccessStatusCodeAsync();
                         var responseValue = await response.Content.ReadAsJObjectAsync();
                         // New tokens need BuildApiClients, because the API client still holds the
                         // old access token in its default header.
                         Tokens = JiraTokens.CreateTokensFromAuthResponce(responseValue);
                         BuildApiClients();
                     }
                 }

                 switch (Resource.ConnectionType)
                 {
                     case EmjRemoteConnectionType.Cloud:
                     {
                         var body = new JObject
                         {
                             { "client_id", ClientId },
                             { "client_secret", ClientSecret },
                             { "refresh_token", Tokens.RefreshToken },
                             { "grant_type", "refresh_token" },
                             { "redirect_uri", RedirectUri },
                         };
                         using (var tokenResponse = await m_httpAuthOAuthClient.PostAsync("token", body.ToHttpContent()))
                         {
                             await TokenWorker(tokenResponse);
                         }
                         break;
                     }
                        
                     case EmjRemoteConnectionType.OnPremises:
                     {
                         var body = new List<KeyValuePair<string, string>>
                         {
                             new KeyValuePair<string, string>("client_id", ClientId),
                             new KeyValuePair<string, string>("client_secret", ClientSecret),
                             new KeyValuePair<string, string>("refresh_token", Tokens.RefreshToken),
                             new KeyValuePair<string, string>("grant_type", "refresh_token"),
                             new KeyValuePair<string, string>("redirect_uri", RedirectUri)
                         };
                         using (var tokenResponse = await m_httpAuthOAuthClient.PostAsync("token", new FormUrlEncodedContent(body)))
                         {
                             await TokenWorker(tokenResponse);
                         }
                         break;
                     }
                 }
            }
         }

         #endregion Auth Tokens
        #endregion Private Methods
    }
}
