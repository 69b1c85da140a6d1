// Stand-in servers: the base of one stand-in service and the plain HTTP helpers the services share.
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public abstract class StandInService
    {
        protected StandInService(StandInServer server)
        {
            Server = server;
        }

        public StandInServer Server { get; }

        // Path prefixes this service answers, such as "/jira/".
        public abstract string[] Prefixes { get; }

        // Called one request at a time for a service; path is what follows the prefix.
        public abstract void Handle(HttpListenerContext context, string prefix, string path);

        public static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var buffer = new MemoryStream())
            {
                Stream body = request.InputStream;
                if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
                    body = new GZipStream(body, CompressionMode.Decompress);
                body.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        public static string ReadText(HttpListenerRequest request) => Encoding.UTF8.GetString(ReadBody(request));

        public static JToken ReadJson(HttpListenerRequest request)
        {
            string text = ReadText(request);
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text);
        }

        // Form fields of an application/x-www-form-urlencoded body.
        public static NameValueCollection ReadForm(HttpListenerRequest request) => HttpUtility.ParseQueryString(ReadText(request));

        public static void WriteJson(HttpListenerContext context, HttpStatusCode status, JToken body) =>
            Write(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));

        public static void WriteText(HttpListenerContext context, HttpStatusCode status, string text) =>
            Write(context, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

        public static void Write(HttpListenerContext context, HttpStatusCode status, string contentType, byte[] body)
        {
            var response = context.Response;
            response.StatusCode = (int)status;
            if (contentType != null)
                response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.OutputStream.Close();
        }

        public static void Redirect(HttpListenerContext context, string location)
        {
            context.Response.StatusCode = (int)HttpStatusCode.Redirect;
            context.Response.RedirectLocation = location;
            context.Response.OutputStream.Close();
        }

        // The token of an "Authorization: Bearer ..." header, or null.
        public static string BearerToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            const string scheme = "Bearer ";
            return header != null && header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? header.Substring(scheme.Length).Trim() : null;
        }

        protected string DataPath(params string[] parts) => Path.Combine(Server.DataFolder, Path.Combine(parts));
    }
}
