// Stand-in for the O365Comm SharePoint client library (no package serves it): the site, its lists, items, files and
// folders over SharePoint's REST API (CAML queries for items), called members only. It works against the SharePoint
// stand-in of stubs/Servers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using O365Comm.Columns;
using O365Comm.REST;
using Authorization = O365Comm.REST.Authorization;

namespace O365Comm.Connectors
{
    public class BaseConnector
    {
        public delegate void O365CommSharePointCallback(object sender);
    }

    public class Member
    {
        internal Member(JToken json)
        {
            ID = (string)json["Id"];
            AccountName = (string)json["LoginName"];
            DisplayName = (string)json["Title"];
        }

        public string ID { get; }
        public string AccountName { get; }
        public string DisplayName { get; }
    }

    // One SharePoint site (web). The constructor's first argument is the owning connector, if any.
    public class Site : BaseConnector
    {
        readonly bool m_tryWindowsCredentialsFirst;

        // The stand-in has no owning connectors: parent is always null.
        public Site(object parent, Uri uri, bool tryWindowsCredentialsFirst)
        {
            Uri = uri;
            m_tryWindowsCredentialsFirst = tryWindowsCredentialsFirst;
        }

        public event O365CommSharePointCallback TestConnectionCompleted;

        public bool UseUtcTime { get; set; }
        public bool IsLoggedIn { get; private set; }
        public bool IsAuthorized { get; private set; }
        public bool Cancelled { get; private set; }
        public string Message { get; private set; }
        public Uri Uri { get; set; }
        public Uri DisplayUri { get; private set; }
        public string ID { get; private set; }
        public string SiteCollectionId { get; private set; }
        public string DisplayName { get; private set; }
        public DateTime CreatedOn { get; private set; }
        public DateTime ModifiedOn { get; private set; }
        public Authorization Authorization { get; private set; }
        public List<Member> Members { get; } = new List<Member>();
        public List<List> Lists { get; } = new List<List>();

        // Signs in to the host of Uri (reusing a kept authorization), finds the site that holds Uri and loads it.
        public void TestConnection(IWin32Window owner)
        {
            IsLoggedIn = IsAuthorized = Cancelled = false;
            Message = null;
            try
            {
                Authorization = AuthorizationsManager.Find(Uri) ?? SignIn();
                Load(FindWeb(Uri) ?? throw new SPException(-2147024894, Message));
                IsLoggedIn = IsAuthorized = true;
            }
            catch (Exception e)
            {
                Message = e.GetBaseException().Message;
            }
            TestConnectionCompleted?.Invoke(this);
        }

        Authorization SignIn()
        {
            Authorization auth;
            if (m_tryWindowsCredentialsFirst && Probe(null, new Uri(Uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/")).Item1 == HttpStatusCode.OK)
                auth = new Authorization(Uri, EmjAuthorizationMethod.None);
            else
            {
                auth = new Authorization(Uri, EmjAuthorizationMethod.WorkOrSchool);
                Task.Run(() => auth.SignInAsync(CancellationToken.None)).GetAwaiter().GetResult();
            }
            AuthorizationsManager.Add(Uri, auth);
            return auth;
        }

        // Points the connection at the site that holds uri; false when no site holds it.
        public bool EnsureSiteEndpoint(Uri uri, bool reload)
        {
            JObject web = FindWeb(uri);
            if (web == null)
                return false;
            if (!string.Equals(SiteUrl(web).AbsoluteUri, Uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                Load(web);
                Members.Clear();
                Lists.Clear();
                if (reload)
                {
                    GetMembersFromSiteCollection();
                    GetLists();
                }
            }
            return true;
        }

        public void GetMembersFromSiteCollection()
        {
            var users = Api("_api/web/siteusers")["value"].Select(u => new Member(u)).ToList();
            Members.Clear();
            Members.AddRange(users);
        }

        public Member GetCurrentUser() => new Member(Api("_api/web/currentuser"));

        public void GetLists()
        {
            var lists = Api("_api/web/lists")["value"].Select(l => new List(this, l)).ToList();
            Lists.Clear();
            Lists.AddRange(lists);
        }

        internal JObject Api(string call, HttpMethod method = null, HttpContent content = null) =>
            IO.Send(Authorization, method ?? HttpMethod.Get, new Uri(Uri, call), content);

        internal DateTime ParseDate(string value)
        {
            if (string.IsNullOrEmpty(value))
                return DateTime.MinValue;
            var utc = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return UseUtcTime ? utc : utc.ToLocalTime();
        }

        void Load(JObject web)
        {
            Uri = DisplayUri = SiteUrl(web);
            ID = (string)web["Id"];
            DisplayName = (string)web["Title"];
            CreatedOn = ParseDate((string)web["Created"]);
            ModifiedOn = ParseDate((string)web["LastItemModifiedDate"]);
            SiteCollectionId = (string)Api("_api/site")["Id"];
        }

        static Uri SiteUrl(JObject web) => new Uri(((string)web["Url"]).TrimEnd('/') + "/");

        // The web that holds uri: its own address and each parent path are asked for _api/web, nearest first.
        JObject FindWeb(Uri uri)
        {
            string path = uri.GetLeftPart(UriPartial.Path);
            string root = uri.GetLeftPart(UriPartial.Authority);
            Message = null;
            while (path.Length > root.Length)
            {
                path = path.TrimEnd('/');
                var (status, body) = Probe(Authorization, new Uri(path + "/"));
                if (status == HttpStatusCode.OK)
                    return JObject.Parse(body);
                if (status != HttpStatusCode.NotFound)
                    throw IO.ToException(new HttpResponseMessage(status), body);
                Message = Message ?? IO.ToException(new HttpResponseMessage(status), body).Message;
                path = path.Substring(0, path.LastIndexOf('/') + 1);
            }
            return null;
        }

        static (HttpStatusCode, string) Probe(Authorization auth, Uri web) => Task.Run(async () =>
        {
            using (var client = IO.GetHttpClient(auth))
            using (var response = await client.GetAsync(new Uri(web, "_api/web")).ConfigureAwait(false))
                return (response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }).GetAwaiter().GetResult();
    }

    // A list or document library with a cache of the items read so far.
    public class List
    {
        readonly Dictionary<string, Column> m_columns = new Dictionary<string, Column>();

        public enum ListTypes
        {
            Unknown,
            DocumentLibrary,
        }

        internal List(Site site, JToken json)
        {
            Site = site;
            ID = (string)json["Id"];
            DisplayName = (string)json["Title"];
            ListType = (int)json["BaseTemplate"] == 101 ? ListTypes.DocumentLibrary : ListTypes.Unknown;
            Hidden = (bool)json["Hidden"];
            EnableVersioning = (bool)json["EnableVersioning"];
            RequireCheckout = (bool)json["ForceCheckout"];
            CreatedOn = site.ParseDate((string)json["Created"]);
            ModifiedOn = site.ParseDate((string)json["LastItemModifiedDate"]);
            RootPath = ServerRelativeUrl = (string)json["RootFolder"]["ServerRelativeUrl"];
        }

        internal Site Site { get; }
        public ListTypes ListType { get; }
        public string ID { get; }
        public string DisplayName { get; }
        public string RootPath { get; }
        public string ServerRelativeUrl { get; }
        public bool Hidden { get; }
        public bool EnableVersioning { get; }
        public bool RequireCheckout { get; }
        public DateTime CreatedOn { get; }
        public DateTime ModifiedOn { get; }
        // The stand-in always queries the list itself, never one of its views.
        public bool NoView { get; set; }
        // When set, folders that hold none of the items read are left out.
        public bool EnablePruneEmptyFolders { get; set; }
        public List<Item> Items { get; } = new List<Item>();

        // Reads the items the query selects into the cache, replacing the cached copies; the rest are kept when merge is set.
        public void RefreshItems(Query query, object position, bool merge, string viewFields)
        {
            var items = Read(query, viewFields);
            if (!merge)
                Items.Clear();
            foreach (var item in items)
                Put(item);
        }

        // Reads every item the query selects (the whole list without one) in place of the cache.
        public void ReadSerially(object position, bool allPages, string viewFields, Query query, bool clearCache)
        {
            var items = Read(query, viewFields);
            if (clearCache)
                Items.Clear();
            foreach (var item in items)
                Put(item);
        }

        public Item RefreshItem(string id, string viewFields = null)
        {
            Item item = Read(ById(id), viewFields).FirstOrDefault();
            if (item == null)
                Items.RemoveAll(i => i.ID == id);
            else
                Put(item);
            return item;
        }

        public Item FindItem(string id) => Items.FirstOrDefault(i => i.ID == id);

        public Item FindItemByFileReference(string fileRef) =>
            Items.FirstOrDefault(i => string.Equals(i.ServerRelativeUrl, fileRef, StringComparison.OrdinalIgnoreCase));

        public Item FindOrQueryItem(string id, string viewFields, object position) => FindItem(id) ?? RefreshItem(id, viewFields);

        public Column FindSchemaColumn(string internalName, bool byInternalName)
        {
            if (!m_columns.TryGetValue(internalName, out var column))
            {
                try
                {
                    var field = Site.Api($"_api/web/lists(guid'{ID}')/fields/getbyinternalnameortitle('{internalName}')");
                    column = new Column((string)field["InternalName"], (string)field["TypeAsString"]);
                }
                catch (SPException)
                {
                    column = null;
                }
                m_columns[internalName] = column;
            }
            return column;
        }

        internal Uri ItemUri(string id, string call = null) => new Uri(Site.Uri, $"_api/web/lists(guid'{ID}')/items({id}){call}");

        internal void Put(Item item)
        {
            int at = Items.FindIndex(i => i.ID == item.ID);
            if (at >= 0)
                Items[at] = item;
            else
                Items.Add(item);
        }

        static Query ById(string id) => new Query(new List<Predicate> { new Predicate(new Column("ID", "Counter"), Predicate.Comparisons.Equals, id) });

        List<Item> Read(Query query, string viewFields)
        {
            string view = $"<View Scope='RecursiveAll'><Query>{query?.ToWhere()}</Query><ViewFields>{viewFields}</ViewFields></View>";
            var rows = Site.Api($"_api/web/lists(guid'{ID}')/GetItems", HttpMethod.Post,
                new StringContent(new JObject { ["query"] = new JObject { ["ViewXml"] = view } }.ToString(), System.Text.Encoding.UTF8, "application/json"));
            var items = rows["value"].Select(r => Item.Create(this, (JObject)r)).ToList();
            if (EnablePruneEmptyFolders)
                items.RemoveAll(f => f.CanContainSubItems && !items.Any(i => i.ParentFileReference == f.ServerRelativeUrl));
            return items;
        }
    }

    // A list item: its fields as read, and the rights of the current user on it.
    public class Item
    {
        const long OpenItems = 0x20, EditListItems = 0x4, DeleteListItems = 0x8;

        internal Item(List list, JObject row)
        {
            List = list;
            Load(row);
        }

        internal static Item Create(List list, JObject row) => (string)row["FSObjType"] == "1" ? (Item)new Folder(list, row) : new File(list, row);

        internal List List { get; }
        public IDictionary<string, ColumnData> KeyValuePairs { get; } = new Dictionary<string, ColumnData>();
        public string ID => Field("ID");
        public string FileName => Field("FileLeafRef");
        public Uri FileUri => new Uri(List.Site.Uri, ServerRelativeUrl);
        public string ServerRelativeUrl => Field("FileRef");
        public string ParentFileReference => Field("FileDirRef");
        public string CreatedBy => Field("Author");
        public ulong FileSize => ulong.TryParse(Field("File_x0020_Size"), out ulong size) ? size : 0;
        public DateTime CreatedOn => List.Site.ParseDate(Field("Created"));
        public DateTime ModifiedOn => List.Site.ParseDate(Field("Modified"));
        public bool CanContainSubItems => Field("FSObjType") == "1";
        public bool CanOpen => HasRight(OpenItems);
        public bool CanEdit => HasRight(EditListItems);
        public bool CanDelete => HasRight(DeleteListItems);

        public string GetAttributeValue(string name, bool ignoreCase) =>
            ignoreCase ? KeyValuePairs.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.Value : Field(name);

        // Writes the fields given through ValidateUpdateListItem, then reads the item again.
        public async Task<bool> WriteAsync(SortedList<string, object> columns, CancellationToken ct)
        {
            var values = new JArray(columns.Select(c => new JObject { ["FieldName"] = c.Key, ["FieldValue"] = c.Value?.ToString() }));
            var result = await IO.SendAsync(List.Site.Authorization, HttpMethod.Post, List.ItemUri(ID, "/ValidateUpdateListItem"),
                Json(new JObject { ["formValues"] = values, ["bNewDocumentUpdate"] = false }), ct).ConfigureAwait(false);
            var failed = result["value"]?.FirstOrDefault(v => (bool?)v["HasException"] == true);
            if (failed != null)
                throw new SPException((int?)failed["ErrorCode"] ?? 0, (string)failed["ErrorMessage"]);
            Item fresh = await Task.Run(() => List.RefreshItem(ID), ct).ConfigureAwait(false);
            Load(fresh.Row);
            List.Put(this);
            return true;
        }

        public async Task<bool> DeleteAsync(CancellationToken ct)
        {
            await IO.SendAsync(List.Site.Authorization, HttpMethod.Delete, List.ItemUri(ID), null, ct).ConfigureAwait(false);
            List.Items.RemoveAll(i => i.ID == ID);
            return true;
        }

        internal JObject Row { get; private set; }

        // Adds a file or folder to the parent folder, or to the library's root, and caches it.
        internal static async Task<Item> AddAsync(List list, Item parent, string call, HttpContent content, CancellationToken ct)
        {
            string under = parent?.ServerRelativeUrl ?? list.ServerRelativeUrl;
            var row = await IO.SendAsync(list.Site.Authorization, HttpMethod.Post,
                new Uri(list.Site.Uri, $"_api/web/GetFolderByServerRelativeUrl('{Quote(under)}')/{call}"), content, ct).ConfigureAwait(false);
            Item item = Create(list, row);
            list.Put(item);
            return item;
        }

        internal string Field(string name) => KeyValuePairs.TryGetValue(name, out var data) ? data.Value : null;

        internal static HttpContent Json(JObject body) => new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");

        internal static string Quote(string value) => value.Replace("'", "''");

        void Load(JObject row)
        {
            Row = row;
            KeyValuePairs.Clear();
            foreach (var field in row.Properties())
                KeyValuePairs[field.Name] = new ColumnData((string)field.Value, null);
        }

        bool HasRight(long right)
        {
            string mask = Field("PermMask");
            return mask != null && (long.Parse(mask.Substring(2), NumberStyles.HexNumber) & right) == right;
        }
    }

    public class File : Item
    {
        internal File(List list, JObject row) : base(list, row)
        {
        }

        // Adds a new file with the content of localPath to the folder, or to the library's root.
        public static async Task<File> CreateAsync(string localPath, string fileName, List list, Folder folder)
        {
            var file = await AddAsync(list, folder, $"Files/add(url='{Quote(fileName)}',overwrite=false)",
                new ByteArrayContent(System.IO.File.ReadAllBytes(localPath)), CancellationToken.None).ConfigureAwait(false);
            return (File)file;
        }

        // checkinType: 0 minor, 1 major, 2 overwrite.
        public Task<bool> CheckinAsync(string comment, string checkinType) =>
            CallAsync($"CheckIn(comment='{Uri.EscapeDataString(Quote(comment ?? string.Empty))}',checkintype={checkinType})");

        public Task<bool> CheckoutAsync() => CallAsync("CheckOut()");

        public Task<bool> CancelCheckoutAsync() => CallAsync("UndoCheckOut()");

        public async Task<bool> UploadAsync(string localPath, CancellationToken ct)
        {
            await IO.SendAsync(List.Site.Authorization, HttpMethod.Put, FileApi("$value"), new ByteArrayContent(System.IO.File.ReadAllBytes(localPath)), ct).ConfigureAwait(false);
            return true;
        }

        public async Task<Stream> DownloadStreamAsync(CancellationToken ct)
        {
            var client = await IO.GetHttpClientAsync(List.Site.Authorization, ct).ConfigureAwait(false);
            var response = await client.GetAsync(FileApi("$value"), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw IO.ToException(response, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        async Task<bool> CallAsync(string call)
        {
            await IO.SendAsync(List.Site.Authorization, HttpMethod.Post, FileApi(call), new StringContent(string.Empty), CancellationToken.None).ConfigureAwait(false);
            return true;
        }

        Uri FileApi(string call) => new Uri(List.Site.Uri, $"_api/web/GetFileByServerRelativeUrl('{Quote(ServerRelativeUrl)}')/{call}");
    }

    public class Folder : Item
    {
        internal Folder(List list, JObject row) : base(list, row)
        {
        }

        // Adds a folder to the parent folder, or to the library's root.
        public static async Task<Folder> CreateAsync(string name, List list, Item parent, CancellationToken ct)
        {
            return (Folder)await AddAsync(list, parent, $"Folders/add(url='{Quote(name)}')", new StringContent(string.Empty), ct).ConfigureAwait(false);
        }
    }

    // A CAML query: predicates joined left to right.
    public class Query
    {
        readonly List<(Conjunctions, Predicate)> m_parts = new List<(Conjunctions, Predicate)>();

        public enum Conjunctions
        {
            And,
            Or,
        }

        public Query()
        {
        }

        public Query(List<Predicate> predicates)
        {
            foreach (var predicate in predicates)
                AddPredicate(Conjunctions.And, predicate);
        }

        public void AddPredicate(Conjunctions conjunction, Predicate predicate) => m_parts.Add((conjunction, predicate));

        internal string ToWhere()
        {
            if (m_parts.Count == 0)
                return string.Empty;
            XElement where = m_parts[0].Item2.ToCaml();
            foreach (var (conjunction, predicate) in m_parts.Skip(1))
                where = new XElement(conjunction.ToString(), where, predicate.ToCaml());
            return new XElement("Where", where).ToString(SaveOptions.DisableFormatting);
        }
    }

    public class Predicate
    {
        readonly Column m_column;
        readonly string m_value;

        public enum Comparisons
        {
            Equals,
        }

        public Predicate(Column column, Comparisons comparison, string value)
        {
            m_column = column;
            m_value = value;
        }

        internal XElement ToCaml() => new XElement("Eq",
            new XElement("FieldRef", new XAttribute("Name", m_column.InternalName)),
            new XElement("Value", new XAttribute("Type", m_column.Type), m_value));
    }
}
