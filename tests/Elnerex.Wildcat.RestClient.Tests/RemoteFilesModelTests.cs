/*
 * Tests the remote-file model helpers without any server. They check how an address built by
 * RemoteFileUtils.CreateUrl splits back into its chain of ids and its disk in RemoteBriefItem, and
 * when the default RetryPolicy runs an operation again. They also check when a cancellation the
 * caller did not ask for is turned into a timeout, and that a chunked stream copy gives up on a
 * chunk that never arrives. Each test stands alone and shares no state with the others.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Elnerex.Wildcat.RestClient.RemoteFiles;
using Xunit;

namespace Elnerex.Wildcat.RestClient.Tests
{
    public class RemoteFilesModelTests
    {
        [Fact]
        public void CompositeAddressNamesItsChainAndDisk()
        {
            // The chain is given root first: the asserts expect the first id to be the disk and
            // the last to be the item.
            var url = RemoteFileUtils.CreateUrl(new[] { "disk", "folder", "item" }, "mj-gdrive");
            var item = new RemoteBriefItem(url);

            // Id keeps the whole composite address exactly as it was passed in.
            Assert.Equal(url, item.Id);
            Assert.Equal(new[] { "disk", "folder", "item" }, item.Ids);
            Assert.Equal("item", item.RawItemId);
            Assert.Equal("disk", item.RawDiskId);
        }

        [Fact]
        public void SingleIdsAndTheRootHaveNoDisk()
        {
            // A bare id that was not built by CreateUrl is expected to behave like a chain of one,
            // just as the single-id address does.
            var virtualNode = new RemoteBriefItem("2");
            var single = new RemoteBriefItem(RemoteFileUtils.CreateUrl("2", "mj-gdrive"));
            foreach (var item in new[] { virtualNode, single })
            {
                Assert.Equal(new[] { "2" }, item.Ids);
                Assert.Equal("2", item.RawItemId);
                // With only one id there is no disk, so RawDiskId is empty rather than repeating
                // the item id.
                Assert.Equal(string.Empty, item.RawDiskId);
            }
            Assert.Equal("2", virtualNode.Id);

            // The empty string is the root: it has no ids, and both raw parts come back empty
            // rather than null.
            var root = new RemoteBriefItem(string.Empty);
            Assert.Empty(root.Ids);
            Assert.Equal(string.Empty, root.RawItemId);
            Assert.Equal(string.Empty, root.RawDiskId);
        }

        [Fact]
        public async Task RetryPolicyRetriesTransientFaultsOnly()
        {
            // The filter only sees IOExceptions, so the third block below shows that a matching
            // message on another exception type is not retried.
            var policy = RetryPolicy.BuildDefault<IOException>(ex => ex.Message == "transient");

            int calls = 0;
            var result = await policy.ExecuteAsync(async () =>
            {
                // Yielding makes each attempt finish asynchronously, so the retries are exercised
                // across real awaits.
                await Task.Yield();
                // Attempts 1 and 2 throw and attempt 3 returns 3, so a result of 3 proves exactly
                // two retries.
                if (++calls < 3)
                    throw new IOException("transient");
                return calls;
            }, CancellationToken.None);
            Assert.Equal(3, result);

            calls = 0;
            // The type matches but the message does not, so the fault is rethrown after one call.
            await Assert.ThrowsAsync<IOException>(() => policy.ExecuteAsync<int>(() => { calls++; throw new IOException("lasting"); }, CancellationToken.None));
            Assert.Equal(1, calls);

            calls = 0;
            await Assert.ThrowsAsync<InvalidOperationException>(() => policy.ExecuteAsync<int>(() => { calls++; throw new InvalidOperationException("transient"); }, CancellationToken.None));
            Assert.Equal(1, calls);
        }

        [Fact]
        public async Task RetryPolicyGivesUpAfterThreeRetries()
        {
            int calls = 0;
            // With a filter that accepts every fault, the count is one call plus three retries, 4
            // in all, and then the last IOException is rethrown.
            await Assert.ThrowsAsync<IOException>(() => RetryPolicy.BuildDefault<Exception>(ex => true)
                .ExecuteAsync<int>(() => { calls++; throw new IOException(); }, CancellationToken.None));
            Assert.Equal(4, calls);
        }

        [Fact]
        public async Task RetryPolicyStopsOnCancellation()
        {
            using (var cts = new CancellationTokenSource())
            {
                int calls = 0;
                // The operation cancels the caller's token before it fails. The policy must then
                // stop after that one call and throw a cancellation instead of the IOException.
                // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RetryPolicy.BuildDefault<Exception>(ex => true)
                    .ExecuteAsync<int>(() => { calls++; cts.Cancel(); throw new IOException(); }, cts.Token));
                Assert.Equal(1, calls);
            }
        }

        [Fact]
        public void CancellationNotAskedForIsATimeout()
        {
            // This cancellation carries no token of its own, and the caller's token below is still
            // live.
            var canceled = new OperationCanceledException();
            using (var cts = new CancellationTokenSource())
            {
                // The optional factory wraps the TimeoutException, and the test reads the wrapped
                // type's name back from the message.
                var thrown = Assert.Throws<InvalidDataException>(() =>
                    canceled.ThrowHttpClientTimeoutIfRequired(cts.Token, ex => new InvalidDataException(ex.GetType().Name, ex)));
                Assert.Equal(nameof(TimeoutException), thrown.Message);
                Assert.Throws<TimeoutException>(() => canceled.ThrowHttpClientTimeoutIfRequired(cts.Token));

                // Once the caller's token is cancelled, the same exception counts as a real
                // cancellation and the call returns without throwing.
                cts.Cancel();
                canceled.ThrowHttpClientTimeoutIfRequired(cts.Token);
            }
            // A null host gives CancellationToken.None instead of failing.
            Assert.Equal(CancellationToken.None, ((IRemoteRequestHost)null).GetCancellationToken());
        }

        [Fact]
        public async Task ChunkedCopyStopsAtAStalledChunk()
        {
            // 10000 bytes read with a 4096-byte buffer arrive as chunks of 4096, 4096 and 1808.
            // The fixed seed makes the data the same on every run.
            var data = new byte[10000];
            new Random(1).NextBytes(data);
            using (var target = new MemoryStream())
            {
                await new MemoryStream(data).CopyToAsync(target, 4096, TimeSpan.FromSeconds(5), EmjChunkTimeoutMethod.Cancel, CancellationToken.None);
                Assert.Equal(data, target.ToArray());
            }

            using (var stalled = new StalledStream())
            {
                // The first read never completes, so the 100 ms chunk timeout with the Cancel
                // method must abort the copy.
                var canceled = await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    stalled.CopyToAsync(Stream.Null, 4096, TimeSpan.FromMilliseconds(100), EmjChunkTimeoutMethod.Cancel, CancellationToken.None));
                // The caller's token is not the cancelled one, so the download reports a timeout.
                Assert.Throws<TimeoutException>(() => canceled.ThrowHttpClientTimeoutIfRequired(CancellationToken.None));
            }
        }

        /// <summary>A download whose next chunk never comes and that ignores cancellation.</summary>
        private class StalledStream : MemoryStream
        {
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                // The task is never completed and the token is never observed, so only the copy's
                // own chunk timeout can end the wait.
                return new TaskCompletionSource<int>().Task;
            }
        }
    }
}
