using Google.Apis.Drive.v3;
using Google.Apis.Services;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// The Drive client of one GoogleDrivePlace operation: it keeps the names of the items it
    /// has described, and downloads a file's content as a response whose body is read as it comes.
    /// </summary>
    public class GoogleDriveService : DriveService
    {
        private readonly ConcurrentDictionary<string, string> m_fileNames = new ConcurrentDictionary<string, string>();

        public GoogleDriveService(BaseClientService.Initializer initializer)
            : base(initializer)
        {
        }

        public void SetCachedFileName(string fileId, string name)
        {
            m_fileNames[fileId] = name;
        }

        /// <summary>
        /// Sends the Files.Get request for the content (alt=media) through the signed-in client,
        /// and returns as soon as the headers are read. The caller checks the status.
        /// </summary>
        public Task<HttpResponseMessage> DownloadFileResponseMessageAsync(FilesResource.GetRequest request, CancellationToken cancellationToken)
        {
            var message = request.CreateRequest();
            var uri = new UriBuilder(message.RequestUri);
            uri.Query = (uri.Query.Length > 1 ? uri.Query.Substring(1) + "&" : "") + "alt=media";
            message.RequestUri = uri.Uri;
            return HttpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
    }
}
