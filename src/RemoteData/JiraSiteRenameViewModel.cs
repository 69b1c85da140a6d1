using System;
using System.Windows;
using System.Windows.Input;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Defines implementation of the view model for the JiraSiteRenameViewModel control.
    /// </summary>
    public class JiraSiteRenameViewModel : JiraBaseViewModel, IDialogResultViewModel
    {
        private JiraRemoteDataClient m_jiraClient;
        private string m_siteName = String.Empty;

        #region Constructors

        /// <summary>
        /// Initialize a new instance of JiraSiteRenameViewModel.
        /// </summary>
        public JiraSiteRenameViewModel() : base()
        {
            InitializeCommands();
        }

        #endregion

        /// <summary>
        /// Raised when the view model is ready to close its owning dialog.
        /// Handlers of this event are responsible for closing the dialog.
        /// </summary>
        public event EventHandler<RequestCloseDialogEventArgs> RequestCloseDialog;

        /// <summary>
        /// Gets or sets the Jira client instance.
        /// </summary>
        public JiraRemoteDataClient JiraClient
        {
            get
            {
                return m_jiraClient;
            }

            set
            {
                m_jiraClient = value;
                // Cached from the client; a null client throws here.
                m_siteName = m_jiraClient.Name;

                NotifyPropertyChanged(new[] { nameof(JiraClient), nameof(SiteName) });
            }
        }

        /// <summary>
        /// Gets a value JiraSiteRenameViewModel.SiteName.
        /// </summary>
        public string SiteName
        {
            get
            {
                return m_siteName;
            }

            // Kept as a no-op so only RenameSiteCommand can change the name.
            set
            {
            }
        }

        #region Commands

        /// <summary>
        /// Rename the site.
        /// </summary>
        public ICommand RenameSiteCommand { get; private set; }

        private void DoRenameSiteCommand(object obj)
        {
            if (!CanRenameSiteCommand(obj))
            {
                return;
            }

            // Unlike query rename, no uniqueness check is made among sites.
            string newName = ((string)obj).Trim();

            m_siteName = newName;
            m_jiraClient.Name = newName;

            // closing the dialog will trigger a bunch of UI updates
            NotifyPropertyChanged(nameof(SiteName));

            RequestCloseDialog?.Invoke(this, new RequestCloseDialogEventArgs(true));
        }

        private bool CanRenameSiteCommand(object obj)
        {
            return !string.IsNullOrEmpty((obj as string ?? String.Empty).Trim());
        }

        #endregion

        #region Command Helper Methods

        private void InitializeCommands()
        {
            RenameSiteCommand = new RelayCommand(DoRenameSiteCommand, CanRenameSiteCommand);
        }
        #endregion
    }
}
