// Stand-in of Google Drive API v3 and of Google's OAuth sign-in, as GoogleDrivePlace and GoogleDriveLoginForm call them:
// /drive/v3/ (about, files, drives), /upload/drive/v3/ (resumable uploads in chunks) and /oauth2/ (an authorize endpoint that
// redirects with a code, a token endpoint for the authorization_code and refresh_token grants, revoke). One account; the tree is
// data/drive/drive.json, file contents are data/drive/content/<id>, both in the server's copy of the data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    /// <summary>
    /// Tokens, authorization codes and upload sessions live only in this object's sets, so they are
    /// lost when it ends, while Google keeps them. Only the file tree and file contents are written
    /// back to disk, after each change. Access tokens never expire here, although each token answer
    /// says 3599 seconds.
    /// </summary>
    public class DriveService : StandInService
    {
        const string FolderMime = "application/vnd.google-apps.folder";
        /// <summary>
        /// Pages hold two items unless pageSize is given, a far smaller default than Drive's own
        /// for files and shared drives.
        /// </summary>
        const int PageSize = 2;

        readonly JObject m_data;
        readonly HashSet<string> m_accessTokens = new HashSet<string>();
        readonly HashSet<string> m_refreshTokens = new HashSet<string>();
        readonly HashSet<string> m_codes = new HashSet<string>();
        readonly Dictionary<string, UploadSession> m_uploads = new Dictionary<string, UploadSession>();

        class UploadSession
        {
            public string FileId;
            public JObject Metadata;
            public MemoryStream Content = new MemoryStream();
        }

        public DriveService(StandInServer server) : base(server)
        {
            using (var reader = new JsonTextReader(File.OpenText(DataPath("drive", "drive.json"))) { DateParseHandling = DateParseHandling.None })
                m_data = JObject.Load(reader);
            foreach (var token in m_data["refreshTokens"])
                m_refreshTokens.Add((string)token);
        }

        public override string[] Prefixes => new[] { "/drive/v3/", "/upload/drive/v3/", "/oauth2/" };

        string Me => (string)m_data["user"]["permissionId"];
        IEnumerable<JObject> Files => m_data["files"].Cast<JObject>();
        JObject FindFile(string id) => Files.FirstOrDefault(f => (string)f["id"] == id);

        public override void Handle(HttpListenerContext context, string prefix, string path)
        {
            var request = context.Request;
            if (prefix == "/oauth2/")
            {
                HandleOAuth(context, path);
                return;
            }
            if (!m_accessTokens.Contains(BearerToken(request) ?? ""))
            {
                WriteError(context, HttpStatusCode.Unauthorized, "authError", "Invalid Credentials");
                return;
            }
            if (prefix == "/upload/drive/v3/")
            {
                HandleUpload(context, path);
                return;
            }

            string[] parts = path.Split('/');
            string method = request.HttpMethod;
            if (path == "about" && method == "GET")
                WriteJson(context, HttpStatusCode.OK, new JObject { ["user"] = m_data["user"] });
            else if (path == "files" && method == "GET")
                ListFiles(context);
            else if (path == "files" && method == "POST")
                CreateFile(context, (JObject)ReadJson(request), null);
            else if (parts.Length == 2 && parts[0] == "files")
            {
                // A file is served only for GET and PATCH; DELETE gets 405 here, whereas Drive's
                // files.delete removes the file.
                var file = FindFile(parts[1] == "root" ? (string)m_data["rootId"] : parts[1]);
                if (file == null)
                    WriteError(context, HttpStatusCode.NotFound, "notFound", "File not found: " + parts[1] + ".");
                else if (method == "GET" && request.QueryString["alt"] == "media")
                    Write(context, HttpStatusCode.OK, "application/octet-stream", File.ReadAllBytes(ContentPath(file)));
                else if (method == "GET")
                    WriteJson(context, HttpStatusCode.OK, Describe(file));
                else if (method == "PATCH")
                    UpdateFile(context, file, (JObject)ReadJson(request));
                else
                    WriteError(context, HttpStatusCode.MethodNotAllowed, "badRequest", "Method not allowed.");
            }
            else if (path == "drives" && method == "GET")
                WritePage(context, "drives", m_data["drives"].ToList());
            else if (parts.Length == 2 && parts[0] == "drives" && method == "GET")
            {
                var drive = m_data["drives"].FirstOrDefault(d => (string)d["id"] == parts[1]);
                if (drive == null)
                    WriteError(context, HttpStatusCode.NotFound, "notFound", "Shared drive not found: " + parts[1]);
                else
                    WriteJson(context, HttpStatusCode.OK, drive);
            }
            else
                WriteError(context, HttpStatusCode.NotFound, "notFound", "Not found: " + path);
        }

        // The three query shapes the place sends, joined by "and": 'id' in parents, name='n', sharedWithMe=true, trashed=false.
        static readonly Regex s_clause = new Regex(@"'((?:[^'\\]|\\.)*)'\s+in\s+parents|name\s*=\s*'((?:[^'\\]|\\.)*)'|sharedWithMe\s*=\s*true|trashed\s*=\s*(true|false)");

        void ListFiles(HttpListenerContext context)
        {
            string q = context.Request.QueryString["q"] ?? "";
            var tests = new List<Func<JObject, bool>>();
            foreach (Match m in s_clause.Matches(q))
            {
                if (m.Groups[1].Success)
                {
                    string parent = Unescape(m.Groups[1].Value);
                    tests.Add(f => f["parents"]?.Any(p => (string)p == parent) == true);
                }
                else if (m.Groups[2].Success)
                {
                    string name = Unescape(m.Groups[2].Value);
                    tests.Add(f => (string)f["name"] == name);
                }
                else if (m.Groups[3].Success)
                {
                    bool trashed = m.Groups[3].Value == "true";
                    tests.Add(f => ((bool?)f["trashed"] ?? false) == trashed);
                }
                else
                    tests.Add(f => (bool?)f["sharedWithMe"] == true);
            }
            // Any text left after the known clauses, such as an or, not, contains or mimeType term
            // that Drive accepts, gets 400 Invalid Value here.
            if (Regex.Replace(s_clause.Replace(q, ""), @"[\s()]|\band\b", "").Length > 0)
            {
                WriteError(context, HttpStatusCode.BadRequest, "invalid", "Invalid Value");
                return;
            }
            WritePage(context, "files", Files.Where(f => tests.All(t => t(f))).Select(Describe).ToList<JToken>());
        }

        static string Unescape(string value) => Regex.Replace(value, @"\\(.)", "$1");

        void WritePage(HttpListenerContext context, string key, List<JToken> items)
        {
            var query = context.Request.QueryString;
            int start = int.TryParse(query["pageToken"], out int token) ? token : 0;
            int size = int.TryParse(query["pageSize"], out int s) ? s : PageSize;
            var page = new JObject { [key] = new JArray(items.Skip(start).Take(size)) };
            if (start + size < items.Count)
                page["nextPageToken"] = (start + size).ToString(CultureInfo.InvariantCulture);
            WriteJson(context, HttpStatusCode.OK, page);
        }

        void CreateFile(HttpListenerContext context, JObject metadata, byte[] content)
        {
            var parents = metadata["parents"]?.Select(p => (string)p).ToList() ?? new List<string> { (string)m_data["rootId"] };
            var parent = FindFile(parents[0]);
            if (parent == null || (string)parent["mimeType"] != FolderMime || !CanEdit(parent))
            {
                WriteError(context, parent == null ? HttpStatusCode.NotFound : HttpStatusCode.Forbidden,
                    parent == null ? "notFound" : "insufficientFilePermissions", "Parent not found or not writable: " + parents[0]);
                return;
            }
            string now = Now();
            var file = new JObject
            {
                ["id"] = "f-" + Guid.NewGuid().ToString("N").Substring(0, 12),
                ["name"] = (string)metadata["name"] ?? "Untitled",
                ["mimeType"] = (string)metadata["mimeType"] ?? (content == null ? "application/octet-stream" : (string)metadata["x-content-type"]),
                ["parents"] = new JArray(parents),
                ["createdTime"] = now,
                ["modifiedTime"] = now,
            };
            if (parent["driveId"] != null)
                file["driveId"] = parent["driveId"];
            else
                file["owners"] = new JArray(m_data["user"]);
            if ((string)file["mimeType"] != FolderMime)
                File.WriteAllBytes(ContentPath(file), content ?? new byte[0]);
            ((JArray)m_data["files"]).Add(file);
            Save();
            WriteJson(context, HttpStatusCode.OK, Describe(file));
        }

        void UpdateFile(HttpListenerContext context, JObject file, JObject changes, byte[] content = null)
        {
            if (!CanEdit(file))
            {
                WriteError(context, HttpStatusCode.Forbidden, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
                return;
            }
            // Only name and trashed are applied here; Drive would also apply other metadata and
            // the addParents and removeParents parameters, which this ignores.
            if (changes["name"] != null)
                file["name"] = changes["name"];
            if (changes["trashed"] != null)
                file["trashed"] = changes["trashed"];
            if (content != null)
                File.WriteAllBytes(ContentPath(file), content);
            file["modifiedTime"] = Now();
            Save();
            WriteJson(context, HttpStatusCode.OK, Describe(file));
        }

        // Resumable uploads: POST files or PATCH files/{id} opens a session, PUTs to its Location send the chunks.
        void HandleUpload(HttpListenerContext context, string path)
        {
            var request = context.Request;
            string uploadId = request.QueryString["upload_id"];
            if (uploadId == null)
            {
                if (request.QueryString["uploadType"] != "resumable")
                {
                    WriteError(context, HttpStatusCode.BadRequest, "badRequest", "Only resumable uploads are served.");
                    return;
                }
                string fileId = path.StartsWith("files/") ? path.Substring(6) : null;
                if (fileId != null && FindFile(fileId) == null)
                {
                    WriteError(context, HttpStatusCode.NotFound, "notFound", "File not found: " + fileId + ".");
                    return;
                }
                var metadata = (JObject)ReadJson(request);
                metadata["x-content-type"] = request.Headers["X-Upload-Content-Type"] ?? "application/octet-stream";
                uploadId = Guid.NewGuid().ToString("N");
                m_uploads[uploadId] = new UploadSession { FileId = fileId, Metadata = metadata };
                context.Response.AddHeader("Location", $"{Server.BaseAddress}upload/drive/v3/{path}?uploadType=resumable&upload_id={uploadId}");
                Write(context, HttpStatusCode.OK, null, new byte[0]);
                return;
            }

            if (!m_uploads.TryGetValue(uploadId, out var session) || request.HttpMethod != "PUT")
            {
                WriteError(context, HttpStatusCode.NotFound, "notFound", "No such upload session.");
                return;
            }
            // Content-Range: "bytes first-last/total", "bytes first-last/*" or "bytes */total" (a status query).
            var range = Regex.Match(request.Headers["Content-Range"] ?? "", @"bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)");
            byte[] chunk = ReadBody(request);
            if (range.Groups[1].Success)
            {
                session.Content.Position = long.Parse(range.Groups[1].Value);
                session.Content.Write(chunk, 0, chunk.Length);
            }
            if (range.Groups[3].Value == "*" || session.Content.Length < long.Parse(range.Groups[3].Value))
            {
                if (session.Content.Length > 0)
                    context.Response.AddHeader("Range", $"bytes=0-{session.Content.Length - 1}");
                Write(context, (HttpStatusCode)308, null, new byte[0]);
                return;
            }
            m_uploads.Remove(uploadId);
            if (session.FileId == null)
                CreateFile(context, session.Metadata, session.Content.ToArray());
            else
                UpdateFile(context, FindFile(session.FileId), session.Metadata, session.Content.ToArray());
        }

        void HandleOAuth(HttpListenerContext context, string path)
        {
            var request = context.Request;
            if (path == "auth")
            {
                string code = "code-" + Guid.NewGuid().ToString("N");
                m_codes.Add(code);
                string redirect = request.QueryString["redirect_uri"];
                string state = request.QueryString["state"];
                // A code is handed out at once, with no sign-in or consent page and no check of
                // client_id or redirect_uri, unlike Google's authorize endpoint.
                Redirect(context, redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code +
                    (state == null ? "" : "&state=" + Uri.EscapeDataString(state)));
            }
            else if (path == "token" && request.HttpMethod == "POST")
            {
                var form = ReadForm(request);
                var grant = form["grant_type"];
                // client_id and client_secret are not checked, and the code's redirect_uri is not
                // compared, whereas Google requires both to match.
                bool valid = grant == "authorization_code" ? m_codes.Remove(form["code"] ?? "")
                    : grant == "refresh_token" && m_refreshTokens.Contains(form["refresh_token"] ?? "");
                if (!valid)
                {
                    WriteJson(context, HttpStatusCode.BadRequest, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Bad Request" });
                    return;
                }
                string access = "at-" + Guid.NewGuid().ToString("N");
                m_accessTokens.Add(access);
                var token = new JObject { ["access_token"] = access, ["expires_in"] = 3599, ["token_type"] = "Bearer", ["scope"] = form["scope"] ?? "" };
                if (grant == "authorization_code")
                {
                    token["refresh_token"] = "rt-" + Guid.NewGuid().ToString("N");
                    m_refreshTokens.Add((string)token["refresh_token"]);
                }
                WriteJson(context, HttpStatusCode.OK, token);
            }
            else if (path == "revoke")
            {
                string token = request.QueryString["token"] ?? ReadForm(request)["token"];
                // Only the token given is dropped; Google revoking an access token also revokes
                // the refresh token that goes with it.
                m_accessTokens.Remove(token ?? "");
                m_refreshTokens.Remove(token ?? "");
                WriteJson(context, HttpStatusCode.OK, new JObject());
            }
            else
                WriteText(context, HttpStatusCode.NotFound, "Not found");
        }

        bool IsOwned(JObject file) => (string)file["owners"]?.FirstOrDefault()?["permissionId"] == Me;
        /// <summary>
        /// Every shared-drive item counts as editable here whatever the user's role, which Drive
        /// itself checks.
        /// </summary>
        bool CanEdit(JObject file) => file["driveId"] != null || IsOwned(file);

        // A file as Drive answers it: parents the user can't see are left out, size, checksum and capabilities are worked out.
        JObject Describe(JObject file)
        {
            // The fields parameter is ignored and the whole resource comes back, where Drive v3
            // answers only id, name, mimeType and kind unless fields asks for more.
            var res = (JObject)file.DeepClone();
            res.Remove("sharedWithMe");
            res["kind"] = "drive#file";
            res["trashed"] = (bool?)file["trashed"] ?? false;
            res["parents"] = new JArray(file["parents"]?.Where(p => FindFile((string)p) != null) ?? new JToken[0]);
            res["ownedByMe"] = IsOwned(file);
            res["shared"] = file["sharedWithMe"] != null;
            res["lastModifyingUser"] = file["owners"]?.FirstOrDefault() ?? m_data["user"];
            bool folder = (string)file["mimeType"] == FolderMime;
            if (!folder)
            {
                byte[] content = File.ReadAllBytes(ContentPath(file));
                res["size"] = content.Length.ToString(CultureInfo.InvariantCulture);
                using (var md5 = MD5.Create())
                    res["md5Checksum"] = string.Concat(md5.ComputeHash(content).Select(b => b.ToString("x2")));
            }
            bool edit = CanEdit(file);
            res["capabilities"] = new JObject
            {
                ["canListChildren"] = folder,
                ["canDownload"] = !folder,
                ["canEdit"] = edit,
                ["canRename"] = edit,
                ["canDelete"] = edit,
            };
            return res;
        }

        string ContentPath(JObject file) => DataPath("drive", "content", (string)file["id"]);

        void Save() => File.WriteAllText(DataPath("drive", "drive.json"), m_data.ToString());

        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        // Drive's error body: {"error": {"code", "message", "errors": [{"domain", "reason", "message"}]}}.
        static void WriteError(HttpListenerContext context, HttpStatusCode status, string reason, string message) =>
            WriteJson(context, status, new JObject
            {
                ["error"] = new JObject
                {
                    ["code"] = (int)status,
                    ["message"] = message,
                    ["errors"] = new JArray(new JObject { ["domain"] = "global", ["reason"] = reason, ["message"] = message }),
                }
            });
    }
}
