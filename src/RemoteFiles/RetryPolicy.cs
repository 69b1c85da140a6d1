using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// Runs an action again after a failure that the transient test accepts, waiting longer
    /// before each new try, until the tries are used up or the caller cancels.
    /// </summary>
    public class RetryPolicy
    {
        private const int c_defaultRetryCount = 3;
        private static readonly TimeSpan c_defaultFirstDelay = TimeSpan.FromMilliseconds(500);

        private readonly Func<Exception, bool> m_isTransient;

        private RetryPolicy(Func<Exception, bool> isTransient)
        {
            m_isTransient = isTransient;
        }

        /// <summary>
        /// Three more tries, after 0.5, 1 and 2 seconds, for exceptions of type TException that
        /// isTransient accepts.
        /// </summary>
        public static RetryPolicy BuildDefault<TException>(Func<TException, bool> isTransient) where TException : Exception
        {
            return new RetryPolicy(ex => ex is TException tex && isTransient(tex));
        }

        public async Task<T> ExecuteAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
        {
            var delay = c_defaultFirstDelay;
            for (int attempt = 0; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await action();
                }
                catch (Exception ex) when (attempt < c_defaultRetryCount && m_isTransient(ex))
                {
                    // tried again below, after a delay that ends early when the caller cancels
                }
                await Task.Delay(delay, cancellationToken);
                delay = TimeSpan.FromTicks(delay.Ticks * 2);
            }
        }
    }
}
