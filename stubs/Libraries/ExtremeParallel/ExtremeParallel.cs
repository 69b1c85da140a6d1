// Stand-in for the outside library ExtremeParallel (no package served): bounded parallel async loops and
// the awaitable that leaves the current synchronization context.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ExtremeParallel
{
    public static class Parallel
    {
        /// <summary>
        /// Runs body for every element, at most maxDegreeOfParallelism at a time. Completes when all have
        /// run; faults with their exceptions; stops taking elements when the token is cancelled.
        /// </summary>
        public static Task ForEachAsync<T>(IEnumerable<T> source, int maxDegreeOfParallelism,
            CancellationToken cancellationToken, Func<T, Task> body)
        {
            var partitions = Partitioner.Create(source).GetPartitions(Math.Max(1, maxDegreeOfParallelism));
            return Task.WhenAll(partitions.Select(partition => Task.Run(async () =>
            {
                using (partition)
                {
                    while (partition.MoveNext())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await body(partition.Current).ConfigureAwait(false);
                    }
                }
            }, cancellationToken)));
        }
    }

    /// <summary>
    /// "await new SynchronizationContextRemover();" runs the rest of the method without a synchronization
    /// context, so that its continuations do not come back to the caller's thread.
    /// </summary>
    public class SynchronizationContextRemover : INotifyCompletion
    {
        public bool IsCompleted => SynchronizationContext.Current == null;

        public SynchronizationContextRemover GetAwaiter()
        {
            return this;
        }

        public void GetResult()
        {
        }

        public void OnCompleted(Action continuation)
        {
            var previous = SynchronizationContext.Current;
            try
            {
                SynchronizationContext.SetSynchronizationContext(null);
                continuation();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
