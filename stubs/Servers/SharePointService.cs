// Stand-in of a SharePoint site under /sites/: the REST calls of the O365Comm stand-in (web, users, lists, CAML item
// queries, file content, add, rename, delete, check-out and check-in), SharePointPlace's own _api/web probes, plain
// file downloads by web address, and a plain token endpoint (/sites/oauth2/token) that signs in anyone as the site's
// current user. Data: sites/<name>/site.json with the lists and items, file content in sites/<name>/files/<list>/<id>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public class SharePointService : StandInService
    {
        public const int NameExistsCode = -2130575257;
        const int GeneralCode = -2146233088;
        const string FullMask = "0x7fffffffffffffff";
        static readonly string[] ItemFields =
            { "ID", "FileRef", "FileDirRef", "FileLeafRef", "FSObjType", "File_x0020_Size", "Created", "Modified", "Author", "Editor", "CheckoutUserId", "_UIVersionString", "PermMask" };

        readonly Dictionary<string, SiteData> m_sites = new Dictionary<string, SiteData>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> m_accessTokens = new HashSet<string>();
        readonly HashSet<string> m_refreshTokens = new HashSet<string>();

        public SharePointService(StandInServer server) : base(server)
        {
        }

        public override string[] Prefixes => new[] { "/sites/" };

        // Tokens handed out so far, to tell a new sign-in from a kept one.
        public int TokensIssued { get; private set; }

        // The state of one item, by site name, library title and file path below the library.
        public ItemData FindItem(string site, string list, string path)
        {
            lock (this)
                return LoadSite(site)?.Lists.First(l => l.Title == list).Items.FirstOrDefault(i => i.Path == path);
        }

        public override void Handle(HttpListenerContext context, string prefix, string path)
        {
            path = Uri.UnescapeDataString(path);
            if (path == "oauth2/token")
            {
                IssueToken(context);
                return;
            }
            int slash = path.IndexOf('/');
            string siteName = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? string.Empty : path.Substring(slash + 1);
            SiteData site = LoadSite(siteName);
            // A web answers only at its own address: a path below it is no web.
            if (site == null || (rest != "_api" && !rest.StartsWith("_api/") && rest.Contains("_api/")))
            {
                WriteError(context, HttpStatusCode.NotFound, -2147024894, "The web at " + context.Request.Url.AbsolutePath + " does not exist.");
                return;
            }
            // Issued access tokens are kept forever and accepted on every later call, though the
            // token answer gives expires_in 3600; SharePoint rejects a token once it has expired.
            if (!m_accessTokens.Contains(BearerToken(context.Request) ?? string.Empty))
            {
                WriteError(context, HttpStatusCode.Unauthorized, -2147024891, "Access denied.");
                return;
            }
            site.Url = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/sites/" + site.Name;
            try
            {
                if (rest.StartsWith("_api/"))
                    HandleApi(context, site, rest.Substring(5));
                else
                    ServeContent(context, site, "/sites/" + path);
            }
            catch (SPError e)
            {
                WriteError(context, e.Status, e.Code, e.Message);
            }
        }

        void IssueToken(HttpListenerContext context)
        {
            var form = ReadForm(context.Request);
            if (form["grant_type"] == "refresh_token" && !m_refreshTokens.Contains(form["refresh_token"] ?? string.Empty))
            {
                WriteJson(context, HttpStatusCode.BadRequest, new JObject { ["error"] = "invalid_grant" });
                return;
            }
            string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
            m_accessTokens.Add(access);
            m_refreshTokens.Add(refresh);
            TokensIssued++;
            WriteJson(context, HttpStatusCode.OK, new JObject
            {
                ["token_type"] = "Bearer", ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600,
            });
        }

        void HandleApi(HttpListenerContext context, SiteData site, string api)
        {
            string method = context.Request.HttpMethod;
            Match m;
            if (api == "web")
                WriteJson(context, HttpStatusCode.OK, new JObject
                {
                    ["Id"] = site.Id, ["Title"] = site.Title, ["Url"] = site.Url, ["ServerRelativeUrl"] = "/sites/" + site.Name,
                    ["Created"] = site.Created, ["LastItemModifiedDate"] = site.Modified,
                });
            else if (api == "site")
                WriteJson(context, HttpStatusCode.OK, new JObject { ["Id"] = site.CollectionId, ["Url"] = site.Url });
            else if (api == "web/currentuser")
                WriteJson(context, HttpStatusCode.OK, UserJson(site.User(site.CurrentUser)));
            else if (api == "web/siteusers")
                WriteJson(context, HttpStatusCode.OK, new JObject { ["value"] = new JArray(site.Users.Select(UserJson)) });
            else if (api == "web/lists")
                WriteJson(context, HttpStatusCode.OK, new JObject { ["value"] = new JArray(site.Lists.Select(l => ListJson(site, l))) });
            else if ((m = Regex.Match(api, @"^web/lists\(guid'\{?([^'}]+)\}?'\)/(.+)$")).Success)
                HandleList(context, site, site.Lists.FirstOrDefault(l => string.Equals(l.Id, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    ?? throw new SPError(HttpStatusCode.NotFound, -2130575322, "List does not exist."), m.Groups[2].Value);
            else if ((m = Regex.Match(api, @"^web/GetFolderByServerRelativeUrl\('((?:[^']|'')*)'\)/(Files|Folders)/add\(url='((?:[^']|'')*)'")).Success && method == "POST")
                AddItem(context, site, Unquote(m.Groups[1].Value), m.Groups[2].Value == "Folders", Unquote(m.Groups[3].Value));
            else if ((m = Regex.Match(api, @"^web/GetFileByServerRelativeUrl\('((?:[^']|'')*)'\)/(.+)$")).Success)
                HandleFile(context, site, Unquote(m.Groups[1].Value), m.Groups[2].Value);
            else
                throw new SPError(HttpStatusCode.NotFound, GeneralCode, "No such call: " + api);
        }

        void HandleList(HttpListenerContext context, SiteData site, ListData list, string call)
        {
            Match m;
            if ((m = Regex.Match(call, @"^fields/getbyinternalnameortitle\('(\w+)'\)$")).Success)
            {
                if (!ItemFields.Contains(m.Groups[1].Value))
                    throw new SPError(HttpStatusCode.NotFound, GeneralCode, "Column '" + m.Groups[1].Value + "' does not exist.");
                // Every known column is reported with type Text, unlike SharePoint, which gives
                // each field its own type, such as Counter for ID or User for Author.
                WriteJson(context, HttpStatusCode.OK, new JObject { ["InternalName"] = m.Groups[1].Value, ["TypeAsString"] = "Text" });
            }
            else if (call == "GetItems")
            {
                string viewXml = (string)ReadJson(context.Request).SelectToken("query.ViewXml");
                // Only the Where part of the ViewXml is read, so RowLimit, ordering and paging are
                // ignored and every matching row comes back with all the fields in ItemFields;
                // SharePoint honors those parts.
                XElement where = XElement.Parse(viewXml).Descendants("Where").FirstOrDefault();
                var rows = list.Items.Select(i => ItemJson(site, list, i)).Where(r => where == null || Matches(where.Elements().First(), r));
                WriteJson(context, HttpStatusCode.OK, new JObject { ["value"] = new JArray(rows) });
            }
            else if ((m = Regex.Match(call, @"^items\((\d+)\)(/ValidateUpdateListItem)?$")).Success)
            {
                ItemData item = list.Items.FirstOrDefault(i => i.Id == int.Parse(m.Groups[1].Value))
                    ?? throw new SPError(HttpStatusCode.NotFound, -2147024809, "Item does not exist. It may have been deleted by another user.");
                if (context.Request.HttpMethod == "DELETE")
                    DeleteItem(site, list, item);
                else if (!m.Groups[2].Success)
                    throw new SPError(HttpStatusCode.BadRequest, GeneralCode, "Unsupported method.");
                else
                    RenameItem(site, list, item, ReadJson(context.Request)["formValues"].FirstOrDefault(v => (string)v["FieldName"] == "FileLeafRef")?["FieldValue"]?.ToString());
                Save(site);
                WriteJson(context, HttpStatusCode.OK, new JObject { ["value"] = new JArray() });
            }
            else
                throw new SPError(HttpStatusCode.NotFound, GeneralCode, "No such call: " + call);
        }

        // One CAML comparison or conjunction against a row.
        static bool Matches(XElement e, JObject row)
        {
            switch (e.Name.LocalName)
            {
                case "And": return e.Elements().All(c => Matches(c, row));
                case "Or": return e.Elements().Any(c => Matches(c, row));
                case "Eq": return string.Equals((string)row[(string)e.Element("FieldRef").Attribute("Name")], e.Element("Value").Value, StringComparison.OrdinalIgnoreCase);
                // Only And, Or and Eq are understood; other CAML operators that SharePoint
                // accepts, such as Neq, Contains or Lt, fail here with 400.
                default: throw new SPError(HttpStatusCode.BadRequest, GeneralCode, "Unsupported CAML element " + e.Name);
            }
        }

        void HandleFile(HttpListenerContext context, SiteData site, string fileRef, string call)
        {
            var (list, item) = Locate(site, fileRef);
            if (item == null || item.Folder)
                throw new SPError(HttpStatusCode.NotFound, -2147024894, "File Not Found.");
            string method = context.Request.HttpMethod;
            Match m = null;
            int me = site.CurrentUser;
            if (call == "$value" && method == "GET")
            {
                ServeContent(context, site, fileRef);
                return;
            }
            if (call == "$value" && method == "PUT")
            {
                if (item.CheckoutUser != null && item.CheckoutUser != me || list.ForceCheckout && item.CheckoutUser != me)
                    throw new SPError(HttpStatusCode.BadRequest, GeneralCode, "The file " + fileRef + " is not checked out to you. You must first check out this document before making changes.");
                File.WriteAllBytes(ContentPath(site, list, item), ReadBody(context.Request));
                Touch(site, list, item);
            }
            else if (call == "CheckOut()")
            {
                if (item.CheckoutUser != null && item.CheckoutUser != me)
                    throw new SPError(HttpStatusCode.BadRequest, GeneralCode, "The file \"" + fileRef + "\" is checked out for editing by " + site.User(item.CheckoutUser.Value).Name + ".");
                item.CheckoutUser = me;
            }
            else if (call == "UndoCheckOut()" || (m = Regex.Match(call, @"^CheckIn\(comment='(?:[^']|'')*',checkintype=([012])\)$")).Success)
            {
                if (item.CheckoutUser != me)
                    throw new SPError(HttpStatusCode.BadRequest, GeneralCode, "The file \"" + fileRef + "\" is not checked out.");
                item.CheckoutUser = null;
                // Minor (0), major (1) or overwrite (2); a library without versioning keeps its one version.
                if (call != "UndoCheckOut()" && list.Versioning && m.Groups[1].Value != "2")
                {
                    var parts = item.Version.Split('.').Select(int.Parse).ToArray();
                    item.Version = m.Groups[1].Value == "1" ? (parts[0] + 1) + ".0" : parts[0] + "." + (parts[1] + 1);
                }
            }
            else
                throw new SPError(HttpStatusCode.NotFound, GeneralCode, "No such call: " + call);
            Save(site);
            WriteJson(context, HttpStatusCode.OK, new JObject());
        }

        void AddItem(HttpListenerContext context, SiteData site, string folderRef, bool folder, string name)
        {
            var (list, parent) = Locate(site, folderRef);
            if (list == null || parent != null && !parent.Folder)
                throw new SPError(HttpStatusCode.NotFound, -2147024894, "File Not Found.");
            string path = parent == null ? name : parent.Path + "/" + name;
            // Any overwrite argument in the add call is never read, so adding a file under a name
            // that is already taken always fails with NameExistsCode; SharePoint replaces the file
            // when overwrite=true.
            CheckFreeName(site, list, path);
            var item = new ItemData
            {
                Id = list.NextId++, Path = path, Folder = folder, Author = site.CurrentUser,
                Created = DateTime.UtcNow, Modified = DateTime.UtcNow,
            };
            // A library that requires check-out keeps a new file checked out to its author, as a draft.
            if (!folder && list.ForceCheckout)
            {
                item.CheckoutUser = site.CurrentUser;
                item.Version = list.Versioning ? "0.1" : "1.0";
            }
            list.Items.Add(item);
            if (!folder)
                File.WriteAllBytes(ContentPath(site, list, item), ReadBody(context.Request));
            Save(site);
            WriteJson(context, HttpStatusCode.OK, ItemJson(site, list, item));
        }

        void RenameItem(SiteData site, ListData list, ItemData item, string name)
        {
            int cut = item.Path.LastIndexOf('/');
            string path = (cut < 0 ? string.Empty : item.Path.Substring(0, cut + 1)) + name;
            if (string.Equals(path, item.Path, StringComparison.OrdinalIgnoreCase))
                return;
            CheckFreeName(site, list, path);
            foreach (var child in list.Items.Where(i => i.Path.StartsWith(item.Path + "/")))
                child.Path = path + child.Path.Substring(item.Path.Length);
            item.Path = path;
            Touch(site, list, item);
        }

        void DeleteItem(SiteData site, ListData list, ItemData item)
        {
            foreach (var gone in list.Items.Where(i => i == item || i.Path.StartsWith(item.Path + "/")).ToList())
            {
                list.Items.Remove(gone);
                File.Delete(ContentPath(site, list, gone));
            }
        }

        void CheckFreeName(SiteData site, ListData list, string path)
        {
            if (list.Items.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)))
                throw new SPError(HttpStatusCode.BadRequest, NameExistsCode, "A file or folder with the name " + ListRoot(site, list) + "/" + path + " already exists.");
        }

        void ServeContent(HttpListenerContext context, SiteData site, string fileRef)
        {
            var (list, item) = Locate(site, fileRef);
            if (item == null || item.Folder)
                throw new SPError(HttpStatusCode.NotFound, -2147024894, "File Not Found.");
            Write(context, HttpStatusCode.OK, "application/octet-stream", File.ReadAllBytes(ContentPath(site, list, item)));
        }

        static void Touch(SiteData site, ListData list, ItemData item)
        {
            item.Modified = list.Modified = site.Modified = DateTime.UtcNow;
            item.Editor = site.CurrentUser;
        }

        // The library and item at a server-relative address; the item is null for the library's root.
        static (ListData, ItemData) Locate(SiteData site, string fileRef)
        {
            foreach (var list in site.Lists)
            {
                string root = ListRoot(site, list);
                if (string.Equals(fileRef.TrimEnd('/'), root, StringComparison.OrdinalIgnoreCase))
                    return (list, null);
                if (fileRef.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                {
                    string path = fileRef.Substring(root.Length + 1).TrimEnd('/');
                    return (list, list.Items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)));
                }
            }
            return (null, null);
        }

        static string ListRoot(SiteData site, ListData list) => "/sites/" + site.Name + "/" + list.Url;

        string ContentPath(SiteData site, ListData list, ItemData item) => DataPath("sites", site.Name, "files", list.Title, item.Id.ToString());

        static JObject UserJson(UserData user) => new JObject { ["Id"] = user.Id, ["LoginName"] = user.Login, ["Title"] = user.Name };

        static JObject ListJson(SiteData site, ListData list) => new JObject
        {
            ["Id"] = list.Id, ["Title"] = list.Title, ["BaseTemplate"] = list.Template, ["Hidden"] = list.Hidden,
            ["EnableVersioning"] = list.Versioning, ["ForceCheckout"] = list.ForceCheckout,
            ["Created"] = list.Created, ["LastItemModifiedDate"] = list.Modified,
            ["RootFolder"] = new JObject { ["ServerRelativeUrl"] = ListRoot(site, list) },
        };

        // The fields of one item, lookups in their "id;#name" form.
        JObject ItemJson(SiteData site, ListData list, ItemData item)
        {
            string fileRef = ListRoot(site, list) + "/" + item.Path;
            string dir = fileRef.Substring(0, fileRef.LastIndexOf('/'));
            string content = item.Folder ? null : ContentPath(site, list, item);
            return new JObject
            {
                ["ID"] = item.Id.ToString(), ["FileRef"] = fileRef, ["FileDirRef"] = dir, ["FileLeafRef"] = fileRef.Substring(dir.Length + 1),
                ["FSObjType"] = item.Folder ? "1" : "0",
                ["File_x0020_Size"] = content != null && File.Exists(content) ? new FileInfo(content).Length.ToString() : string.Empty,
                ["Created"] = item.Created.ToString("s") + "Z", ["Modified"] = item.Modified.ToString("s") + "Z",
                ["Author"] = Lookup(site, item.Author), ["Editor"] = Lookup(site, item.Editor ?? item.Author),
                ["CheckoutUserId"] = item.CheckoutUser == null ? string.Empty : Lookup(site, item.CheckoutUser.Value),
                ["_UIVersionString"] = item.Version, ["PermMask"] = FullMask,
            };
        }

        static string Lookup(SiteData site, int user) => user.ToString(CultureInfo.InvariantCulture) + ";#" + site.User(user).Name;

        static string Unquote(string value) => value.Replace("''", "'");

        static void WriteError(HttpListenerContext context, HttpStatusCode status, int code, string message) =>
            WriteJson(context, status, new JObject
            {
                ["error"] = new JObject { ["code"] = code + ", Microsoft.SharePoint.SPException", ["message"] = new JObject { ["lang"] = "en-US", ["value"] = message } },
            });

        SiteData LoadSite(string name)
        {
            if (!m_sites.TryGetValue(name, out var site))
            {
                string file = DataPath("sites", name, "site.json");
                if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
                    return null;
                m_sites[name] = site = JsonConvert.DeserializeObject<SiteData>(File.ReadAllText(file));
                site.Name = name.ToLowerInvariant();
            }
            return site;
        }

        void Save(SiteData site) =>
            File.WriteAllText(DataPath("sites", site.Name, "site.json"), JsonConvert.SerializeObject(site, Formatting.Indented));

        class SPError : Exception
        {
            public SPError(HttpStatusCode status, int code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }

            public HttpStatusCode Status { get; }
            public int Code { get; }
        }

        public class SiteData
        {
            [JsonIgnore] public string Name, Url;
            public string Id, CollectionId, Title;
            public DateTime Created, Modified;
            public int CurrentUser;
            public List<UserData> Users = new List<UserData>();
            public List<ListData> Lists = new List<ListData>();

            public UserData User(int id) => Users.First(u => u.Id == id);
        }

        public class UserData
        {
            public int Id;
            public string Login, Name;
        }

        public class ListData
        {
            public string Id, Title, Url;
            public int Template, NextId;
            public bool Hidden, Versioning, ForceCheckout;
            public DateTime Created, Modified;
            public List<ItemData> Items = new List<ItemData>();
        }

        public class ItemData
        {
            public int Id, Author;
            public int? Editor, CheckoutUser;
            public string Path, Version = "1.0";
            public bool Folder;
            public DateTime Created, Modified;
        }
    }
}
