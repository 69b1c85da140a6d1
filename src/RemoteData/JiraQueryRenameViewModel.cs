using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Elnerex.Wildcat.RestClient.Properties;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Defines implementation of the view model for the JiraQueryRenameViewModel control.
    /// </summary>
    public class JiraQueryRenameViewModel : JiraBaseViewModel, IDialogResultViewModel
    {
        private IEnumerable<JiraQuery> m_queries;
        private JiraQuery m_query;
        private string m_queryName = String.Empty;

        #region Constructors

        /// <summary>
        /// Initialize a new instance of JiraQueryRenameViewModel.
        /// </summary>
        public JiraQueryRenameViewModel() : base()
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
        /// Gets or sets the Jira queries list.
        /// </summary>
        public IEnumerable<JiraQuery> Queries
        {
            get
            {
                return m_queries;
            }

            set
            {
                m_queries = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the Jira query.
        /// </summary>
        public JiraQuery Query
        {
            get
            {
                return m_query;
            }

            set
            {
                m_query = value;
                // Caches the name, which the rename command overwrites later. A null value throws
                // here.
                m_queryName = m_query.Name;

                NotifyPropertyChanged(new[] { nameof(Query), nameof(QueryName) });
            }
        }

        /// <summary>
        /// Gets a value JiraQueryRenameViewModel.QueryName.
        /// </summary>
        public string QueryName
        {
            get
            {
                return m_queryName;
            }

            // The setter is intentionally a no-op, so two-way bindings cannot change the name;
            // only RenameQueryCommand changes it.
            set
            {
            }
        }

        #region Commands

        /// <summary>
        /// Rename the query.
        /// </summary>
        public ICommand RenameQueryCommand { get; private set; }

        private void DoRenameQueryCommand(object obj)
        {
            if (!CanRenameQueryCommand(obj))
            {
                return;
            }

            // The check above guarantees a non-blank string, so this cast and Trim are valid.
            string newName = ((string)obj).Trim();

            // Names must be unique without regard to case among the other queries. The query being
            // renamed is excluded, so a change that only alters case is allowed.
            if (m_queries?.Where(q => q != m_query).Any(q => q.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)) == true)
            {
                MessageBox.Show(Resources.ErrorJiraQueryDuplicateName, Resources.JiraTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            m_queryName = newName;
            m_query.Name = newName;

            // closing the dialog will trigger a bunch of UI updates
            NotifyPropertyChanged(nameof(QueryName));

            RequestCloseDialog?.Invoke(this, new RequestCloseDialogEventArgs(true));
        }

        private bool CanRenameQueryCommand(object obj)
        {
            // Null, non-string and whitespace-only parameters all disable the command.
            return !string.IsNullOrEmpty((obj as string ?? string.Empty).Trim());
        }

        #endregion

        #region Command Helper Methods

        private void InitializeCommands()
        {
            RenameQueryCommand = new RelayCommand(DoRenameQueryCommand, CanRenameQueryCommand);
        }
        #endregion
    }
}
