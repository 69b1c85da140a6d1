using System.Runtime.CompilerServices;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Defines implementation of the base view model
    /// </summary>
    public class JiraBaseViewModel : JiraObservableModel
    {
        private int m_taskCount = 0;

        /// <summary>
        /// Counts nested async tasks, so the view stays busy until every BeginAsyncTask has a
        /// matching EndAsyncTask.
        /// </summary>
        public bool IsBusy => m_taskCount != 0;

        /// <summary>
        /// Counter incrementation before NotifyPropertyChanged
        /// </summary>
        protected void BeginAsyncTask()
        {
            // Raises only on the change from zero to one, so nested tasks do not notify again.
            if (m_taskCount++ == 0)
            {
                NotifyPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Counter decrementation before NotifyPropertyChanged
        /// </summary>
        protected void EndAsyncTask()
        {
            // An unmatched End call drives the count below zero, which also reports busy.
            if (--m_taskCount == 0)
            {
                NotifyPropertyChanged(nameof(IsBusy));
            }
        }
    }
}
