// Stand-in for the maker's library Elnerex.IO.Utilities (not published): the address, HTTP, JSON, HTML,
// download and secret-encoding helpers that the add-in calls. SVG drawing is handed on to the Svg package.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Svg;

namespace Elnerex.IO.Utilities
{
    public static class UriPath
    {
        /// <summary>
        /// How a query key with several values is written.
        /// </summary>
        public enum MultipleValuesStyle
        {
            /// <summary>key=a&amp;key=b</summary>
            Repeat,
            /// <summary>key=a,b</summary>
            Commas,
            /// <summary>key=a%20b</summary>
            Spaces
        }

        /// <summary>
        /// Joins the parts with exactly one '/' between them.
        /// </summary>
        public static string Combine(params string[] parts)
        {
            var result = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i] ?? string.Empty;
                if (i > 0)
                {
                    result.Append('/');
                    part = part.TrimStart('/');
                }
                result.Append(i < parts.Length - 1 ? part.TrimEnd('/') : part);
            }
            return result.ToString();
        }

        /// <summary>
        /// Appends the escaped query to a path ("group/bulk" gives "group/bulk?startAt=0&amp;maxResults=50").
        /// </summary>
        public static string AddQueryToPath(string path, NameValueCollection query,
            MultipleValuesStyle style = MultipleValuesStyle.Repeat)
        {
            string queryText = BuildQuery(query, style);
            if (queryText.Length == 0)
            {
                return path;
            }
            return path + (path.Contains('?') ? "&" : "?") + queryText;
        }

        internal static string BuildQuery(NameValueCollection query, MultipleValuesStyle style)
        {
            var pairs = new List<string>();
            foreach (string key in query.AllKeys)
            {
                var values = (query.GetValues(key) ?? new string[0]).Select(v => Uri.EscapeDataString(v ?? string.Empty));
                string escapedKey = Uri.EscapeDataString(key ?? string.Empty);
                switch (style)
                {
                    case MultipleValuesStyle.Commas:
                        pairs.Add(escapedKey + "=" + string.Join(",", values));
                        break;
                    case MultipleValuesStyle.Spaces:
                        pairs.Add(escapedKey + "=" + string.Join("%20", values));
                        break;
                    default:
                        pairs.AddRange(values.Select(v => escapedKey + "=" + v));
                        break;
                }
            }
            return string.Join("&", pairs);
        }

        /// <summary>
        /// True for an absolute https address.
        /// </summary>
        public static bool IsValidHttps(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out var result) && result.Scheme == Uri.UriSchemeHttps;
        }
    }

    public static class UriBuilderExtensions
    {
        /// <summary>
        /// Appends a path segment with one '/' before it; a trailing '/' of the segment is kept.
        /// </summary>
        public static UriBuilder AddPath(this UriBuilder builder, string path)
        {
            builder.Path = builder.Path.TrimEnd('/') + "/" + (path ?? string.Empty).TrimStart('/');
            return builder;
        }

        public static UriBuilder AddQuery(this UriBuilder builder, NameValueCollection query)
        {
            string existing = builder.Query.TrimStart('?');
            string added = UriPath.BuildQuery(query, UriPath.MultipleValuesStyle.Repeat);
            builder.Query = existing.Length == 0 ? added : added.Length == 0 ? existing : existing + "&" + added;
            return builder;
        }
    }

    public static class HttpClientFactory
    {
        /// <summary>
        /// A client with automatic decompression; configure (may be null) sets its address and headers.
        /// </summary>
        public static HttpClient Create(Action<HttpClient> configure)
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            var client = new HttpClient(handler);
            configure?.Invoke(client);
            return client;
        }
    }

    public static class JsonUtilities
    {
        public static async Task<JObject> ReadAsJObjectAsync(this HttpContent content)
        {
            return JObject.Parse(await content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public static async Task<JArray> ReadAsJArrayAsync(this HttpContent content)
        {
            return JArray.Parse(await content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// The token as a UTF-8 application/json body.
        /// </summary>
        public static HttpContent ToHttpContent(this JToken token)
        {
            return new StringContent(token.ToString(Formatting.None), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// The value as T. A string value is never converted to another type, and a null value gives false.
        /// </summary>
        public static bool TryValue<T>(this JValue value, out T result)
        {
            result = default(T);
            if (value == null || value.Type == JTokenType.Null ||
                (value.Type == JTokenType.String && typeof(T) != typeof(string)))
            {
                return false;
            }
            return value.TryToObject(out result);
        }

        /// <summary>
        /// The token as T; false for a missing or null token or one that does not convert.
        /// </summary>
        public static bool TryToObject<T>(this JToken token, out T result)
        {
            result = default(T);
            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }
            try
            {
                result = token.ToObject<T>();
                return true;
            }
            catch (Exception e) when (e is JsonException || e is ArgumentException || e is FormatException ||
                                      e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }

        public static JArray ToJArray<T>(this IEnumerable<T> items)
        {
            return new JArray(items.Cast<object>().ToArray());
        }

        public static void AddRange<T>(this JArray array, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                array.Add(item);
            }
        }
    }

    public static class HtmlUtils
    {
        private static readonly Regex c_linkAttribute =
            new Regex(@"\b(href|src)\s*=\s*(['""])(.*?)\2", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex c_scheme = new Regex(@"^[a-z][a-z0-9+.\-]*:", RegexOptions.IgnoreCase);

        /// <summary>
        /// Makes the relative href and src addresses of the HTML absolute against baseUrl.
        /// </summary>
        public static string ResolveRelativeLinks(string html, string baseUrl)
        {
            if (string.IsNullOrEmpty(html) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
            {
                return html;
            }
            return c_linkAttribute.Replace(html, m =>
            {
                string link = m.Groups[3].Value;
                if (link.Length == 0 || link.StartsWith("#") || c_scheme.IsMatch(link) ||
                    !Uri.TryCreate(baseUri, link, out var absolute))
                {
                    return m.Value;
                }
                return $"{m.Groups[1].Value}={m.Groups[2].Value}{absolute.AbsoluteUri}{m.Groups[2].Value}";
            });
        }
    }

    public static class GenericFileDownloader
    {
        /// <summary>
        /// Downloads url (absolute, or relative to the client's base address) to path. With convertSvgToPng an
        /// SVG answer is drawn and written as PNG.
        /// </summary>
        public static async Task DownloadFileAsync(HttpClient client, string url, string path, bool convertSvgToPng)
        {
            using (var response = await client.GetAsync(url).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (convertSvgToPng && IsSvg(response.Content.Headers.ContentType?.MediaType, data))
                {
                    using (var stream = new MemoryStream(data))
                    using (var bitmap = SvgDocument.Open<SvgDocument>(stream).Draw())
                    {
                        bitmap.Save(path, ImageFormat.Png);
                    }
                }
                else
                {
                    File.WriteAllBytes(path, data);
                }
            }
        }

        private static bool IsSvg(string mediaType, byte[] data)
        {
            return string.Equals(mediaType, "image/svg+xml", StringComparison.OrdinalIgnoreCase) ||
                   Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 1024)).Contains("<svg");
        }
    }

    public static class MmRegistryUtilities
    {
        /// <summary>
        /// Protects the value for the current user with the entropy and returns it as Base64.
        /// </summary>
        public static string EncodeSecureMmRegistryValue(string value, string entropy)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value),
                Encoding.UTF8.GetBytes(entropy ?? string.Empty), DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }
    }
}
