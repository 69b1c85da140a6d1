using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    public static class RemoteFileUtils
    {
        private const string c_schemeSeparator = "://";

        /// <summary>
        /// Address of an item by the chain of its ids, parent first: "scheme://a/b/X".
        /// RemoteBriefItem reads it back into Ids.
        /// </summary>
        public static string CreateUrl(IEnumerable<string> ids, string scheme)
        {
            return scheme + c_schemeSeparator + string.Join("/", ids.Select(Uri.EscapeDataString));
        }

        public static string CreateUrl(string id, string scheme)
        {
            return CreateUrl(new[] { id }, scheme);
        }

        /// <summary>
        /// The ids of an address made by CreateUrl. A plain id is a chain of one; an empty one has
        /// none.
        /// </summary>
        internal static List<string> ParseUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return new List<string>();

            int index = url.IndexOf(c_schemeSeparator, StringComparison.Ordinal);
            if (index < 0)
                return new List<string> { url };

            return url.Substring(index + c_schemeSeparator.Length).Split('/').Select(Uri.UnescapeDataString).ToList();
        }
    }

    /// <summary>
    /// What CopyToAsync does with a chunk that is not read in time.
    /// </summary>
    public enum EmjChunkTimeoutMethod
    {
        /// <summary> The copy ends with an OperationCanceledException of a token the caller does
        /// not own, which ThrowHttpClientTimeoutIfRequired reports as a timeout. </summary>
        Cancel = 0
    }

    public static class RemoteConstants
    {
        public const string Entropy = "Elnerex.Wildcat.RestClient.RemoteFiles";
        public const int FileBufferSize = 81920;
        public const int DownloadChunkSize = 81920;
        public static readonly TimeSpan DownloadChunkTimeout = TimeSpan.FromSeconds(60);
        public const EmjChunkTimeoutMethod DownloadChunkTimeoutMethod = EmjChunkTimeoutMethod.Cancel;
    }

    /// <summary>
    /// An item of that name is already in the folder.
    /// </summary>
    public class RemoteNameConflictException : Exception
    {
        public RemoteNameConflictException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public static class RemoteRequestHostExtensions
    {
        public static CancellationToken GetCancellationToken(this IRemoteRequestHost host)
        {
            return host?.CancellationToken ?? CancellationToken.None;
        }
    }

    public static class RemoteExceptionExtensions
    {
        /// <summary>
        /// A cancellation the caller did not ask for comes from HttpClient's own timeout: it is
        /// thrown as a TimeoutException, passed through transform when one is given. Otherwise
        /// this returns and the caller rethrows the cancellation.
        /// </summary>
        public static void ThrowHttpClientTimeoutIfRequired(this OperationCanceledException ex, CancellationToken cancellationToken,
            Func<Exception, Exception> transform = null)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                Exception timeout = new TimeoutException(ex.Message, ex);
                throw transform != null ? transform(timeout) : timeout;
            }
        }
    }

    public static class RemoteStreamExtensions
    {
        /// <summary>
        /// Copies chunk by chunk; a chunk that is not read within chunkTimeout ends the copy as
        /// timeoutMethod says.
        /// </summary>
        public static async Task CopyToAsync(this Stream source, Stream destination, int chunkSize, TimeSpan chunkTimeout,
            EmjChunkTimeoutMethod timeoutMethod, CancellationToken cancellationToken)
        {
            var buffer = new byte[chunkSize];
            while (true)
            {
                int read;
                using (var chunkSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    var readTask = source.ReadAsync(buffer, 0, buffer.Length, chunkSource.Token);
                    var timeoutTask = Task.Delay(chunkTimeout, chunkSource.Token);
                    if (await Task.WhenAny(readTask, timeoutTask).ConfigureAwait(false) != readTask)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Streams that ignore the token go on reading; the caller disposes them.
                        chunkSource.Cancel();
                        if (timeoutMethod == EmjChunkTimeoutMethod.Cancel)
                            throw new OperationCanceledException(chunkSource.Token);
                    }
                    chunkSource.Cancel();
                    read = await readTask.ConfigureAwait(false);
                }
                if (read == 0)
                    break;
                await destination.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
