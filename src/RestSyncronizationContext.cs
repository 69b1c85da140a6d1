using System.Threading;
using System.Windows.Forms;

namespace Elnerex.Wildcat.RestClient
{
    /// <summary>
    /// The UI thread's synchronization context, so that work finishing on another thread (for example the
    /// close of a modal progress form) can be posted back to the UI thread.
    /// </summary>
    public static class RestSyncronizationContext
    {
        private static SynchronizationContext s_context;

        /// <summary>
        /// Called on the UI thread: installs a Windows Forms context there when the host has none, and keeps it.
        /// </summary>
        public static void SetSynchronizationContext()
        {
            if (SynchronizationContext.Current == null)
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            }
            s_context = SynchronizationContext.Current;
        }

        /// <summary>
        /// Runs the callback asynchronously on the kept context (on the thread pool when none was set).
        /// </summary>
        public static void Post(SendOrPostCallback callback, object state)
        {
            (s_context ?? new SynchronizationContext()).Post(callback, state);
        }
    }
}
