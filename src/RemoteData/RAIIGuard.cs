using System;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Scope guard: runs onEnter when created and onExit once when disposed, so busy counters and
    /// re-entrancy flags are reset even when the guarded code throws.
    /// </summary>
    public sealed class RAIIGuard : IDisposable
    {
        private Action m_onExit;

        public RAIIGuard(Action onEnter, Action onExit)
        {
            onEnter?.Invoke();
            m_onExit = onExit;
        }

        public void Dispose()
        {
            var onExit = m_onExit;
            m_onExit = null;
            onExit?.Invoke();
        }
    }
}
