// Stand-in for the Microsoft Graph client members SharePointPlace calls (the served Microsoft.Graph versions no longer
// have this request-builder API): create an upload session for a list item's drive item, then PUT the file in chunks.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        readonly Func<HttpRequestMessage, Task> m_authenticate;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticate)
        {
            m_authenticate = authenticate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request) => m_authenticate(request);
    }

    /// <summary>
    /// Unlike Microsoft Graph's UploadSession, this one holds no NextExpectedRanges, so
    /// ChunkedUploadProvider reads those ranges from each chunk's response instead.
    /// </summary>
    public class UploadSession
    {
        [JsonProperty("uploadUrl")] public string UploadUrl { get; set; }
        [JsonProperty("expirationDateTime")] public DateTimeOffset? ExpirationDateTime { get; set; }
    }

    public class DriveItem
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("size")] public long? Size { get; set; }
    }

    public class GraphServiceClient
    {
        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
        }

        public string BaseUrl { get; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public Indexed Sites => new Indexed(this, BaseUrl + "/sites");

        /// <summary>
        /// A new HttpClient is made for every request, whereas Microsoft Graph's client sends its
        /// requests through its shared HTTP provider and that provider's handlers.
        /// </summary>
        internal static HttpClient NewHttpClient() => new HttpClient();
    }

    // The [id] step of a request path.
    public class Indexed
    {
        readonly GraphServiceClient m_client;
        readonly string m_url;

        internal Indexed(GraphServiceClient client, string url)
        {
            m_client = client;
            m_url = url;
        }

        public RequestBuilder this[string id] => new RequestBuilder(m_client, m_url + "/" + Uri.EscapeDataString(id));
    }

    // One step of a request path: sites/{id}/lists/{id}/items/{id}/driveItem.
    public class RequestBuilder
    {
        readonly GraphServiceClient m_client;

        internal RequestBuilder(GraphServiceClient client, string url)
        {
            m_client = client;
            Url = url;
        }

        public string Url { get; }
        public Indexed Lists => new Indexed(m_client, Url + "/lists");
        public Indexed Items => new Indexed(m_client, Url + "/items");
        public RequestBuilder DriveItem => new RequestBuilder(m_client, Url + "/driveItem");
        public CreateUploadSessionRequest CreateUploadSession() => new CreateUploadSessionRequest(m_client, Url + "/createUploadSession");
    }

    public class CreateUploadSessionRequest
    {
        readonly GraphServiceClient m_client;
        readonly string m_url;

        internal CreateUploadSessionRequest(GraphServiceClient client, string url)
        {
            m_client = client;
            m_url = url;
        }

        // The request has no options to set: the builder is the request.
        public CreateUploadSessionRequest Request() => this;

        public async Task<UploadSession> PostAsync(CancellationToken ct)
        {
            using (var client = GraphServiceClient.NewHttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, m_url) { Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json") })
            {
                await m_client.AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
                using (var response = await client.SendAsync(request, ct).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {text}");
                    return JsonConvert.DeserializeObject<UploadSession>(text);
                }
            }
        }
    }

    // Sends a stream to an upload session in chunks of at most maxChunkSize bytes (the session URL needs no token).
    public class ChunkedUploadProvider
    {
        readonly UploadSession m_session;
        readonly Stream m_stream;
        readonly int m_maxChunkSize;

        /// <summary>
        /// The client argument is ignored, and neither the stream nor the chunk size is checked.
        /// Microsoft Graph's provider, by contrast, requires a readable, seekable stream and a
        /// chunk size that is a multiple of 320 KiB.
        /// </summary>
        public ChunkedUploadProvider(UploadSession session, GraphServiceClient client, Stream stream, int maxChunkSize)
        {
            m_session = session;
            m_stream = stream;
            m_maxChunkSize = maxChunkSize;
        }

        // The uploaded item, or null when the session ended without one.
        public async Task<DriveItem> UploadAsync(CancellationToken ct)
        {
            long total = m_stream.Length;
            var buffer = new byte[m_maxChunkSize];
            using (var client = GraphServiceClient.NewHttpClient())
            {
                for (long start = 0; start < total;)
                {
                    m_stream.Position = start;
                    int count = await m_stream.ReadAsync(buffer, 0, (int)Math.Min(m_maxChunkSize, total - start), ct).ConfigureAwait(false);
                    var content = new ByteArrayContent(buffer, 0, count);
                    content.Headers.ContentRange = new ContentRangeHeaderValue(start, start + count - 1, total);
                    using (var response = await client.PutAsync(m_session.UploadUrl, content, ct).ConfigureAwait(false))
                    {
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {text}");
                        var body = JObject.Parse(text);
                        if (body["id"] != null)
                            return body.ToObject<DriveItem>();
                        // The server names the ranges it still wants, as "start-" or "start-end".
                        string next = (string)body["nextExpectedRanges"]?.First;
                        start = next != null ? long.Parse(next.Split('-')[0]) : start + count;
                    }
                }
            }
            return null;
        }
    }
}
