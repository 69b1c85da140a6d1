using Elnerex.UI.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Common;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    //========================================================================================

    /// <summary>   An import window. </summary>
    public partial class JiraImportWindow : Window, IJiraImportDialogService
    {
        //----------------------------------------------------------------------------
        //  Properties
        //----------------------------------------------------------------------------

        /// <summary>   Gets the view model. </summary>
        /// <value> The view model. </value>
        public JiraImportViewModel ViewModel { get; private set; }

        /// <summary>   Gets or sets the window interop. </summary>
        /// <value> The window interop. </value>
        private WindowInteropHelper WindowInterop { get; set; }

        //----------------------------------------------------------------------------
        //  Construction and Initialization
        //----------------------------------------------------------------------------

        /// <summary>   Static constructor. </summary>
        static JiraImportWindow()
        {
            JiraUIUtilities.InitializeUi();
        }

        /// <summary>   Constructor. </summary>
        /// <param name="client">       JIRA client. </param>
        /// <param name="parentHwnd">   (Optional) The parent window handle. </param>
        public JiraImportWindow(JiraRemoteDataClient client, IntPtr parentHwnd = default)
        {
            if (parentHwnd != IntPtr.Zero)
            {
                WindowInterop = new WindowInteropHelper(this) { Owner = parentHwnd };
                Appearence.CenterInOwner(this, parentHwnd);
            }

            ViewModel = new JiraImportViewModel();
            ViewModel.Initialize(client, this);
            ViewModel.RequestCloseDialog += OnRequestClodeWindow;

            InitializeComponent();
            ((JiraImportViewModelKeeper)Resources["ModelKeeper"]).Model = ViewModel;
            DataContext = ViewModel;
            ComponentDispatcher.ThreadIdle += OnRunIdle;
        }

        /// <summary>   Constructor. </summary>
        /// <param name="client">       JIRA client. </param>
        /// <param name="query">        The JIRA query to pre-populate. </param>
        /// <param name="parentHwnd">   (Optional) The parent window handle. </param>
        public JiraImportWindow(JiraRemoteDataClient client, JiraQuery query, IntPtr parentHwnd = default)
        {
            if (parentHwnd != IntPtr.Zero)
            {
                WindowInterop = new WindowInteropHelper(this) { Owner = parentHwnd };
                Appearence.CenterInOwner(this, parentHwnd);
            }

            ViewModel = new JiraImportViewModel();
            ViewModel.Initialize(client, query, this);
            ViewModel.RequestCloseDialog += OnRequestClodeWindow;

            InitializeComponent();
            ((JiraImportViewModelKeeper)Resources["ModelKeeper"]).Model = ViewModel;
            DataContext = ViewModel;
            ComponentDispatcher.ThreadIdle += OnRunIdle;
        }

        //----------------------------------------------------------------------------
        //  IJiraImportDialogService implementation
        //----------------------------------------------------------------------------

        /// <summary>   Event queue for all listeners interested in Idle events. </summary>
        public event EventHandler Idle;

        public bool ShowQueryRenameWindow(JiraQuery query, IEnumerable<JiraQuery> queries)
        {
            // A null result from closing the window counts as false.
            return new JiraQueryRenameWindow(query, queries) { Owner = this }.ShowDialog() == true;
        }

        public bool ShowSiteRenameWindow(JiraRemoteDataClient site)
        {
            return new JiraSiteRenameWindow(site) { Owner = this }.ShowDialog() == true;
        }

        public bool ShowConfirmationWindow(string message, string details, string confirmText = null, string cancelText = null, ControlAppearance? confirmAppearance = null)
        {
            var window = new JiraConfirmationWindow
            {
                Title    = Properties.Resources.JiraImportTitle,
                Message  = message,
                Details = details ?? string.Empty,
                ConfirmText = confirmText ?? Properties.Resources.OkCommand,
                CancelText  = cancelText ?? Properties.Resources.CancelCommand,
                ConfirmAppearence = confirmAppearance ?? default,
                Owner   = this,
            };

            return window.ShowDialog() == true;
        }

        public void ShowErrorMessage(string message, Exception e = null)
        {
            JiraUIUtilities.ShowErrorMessage(this, message, e);
        }

        //----------------------------------------------------------------------------
        //  UI Events
        //----------------------------------------------------------------------------

        /// <summary>   Executes the run idle action. </summary>
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Event information. </param>
        private void OnRunIdle(object sender, EventArgs e)
        {
            Idle?.Invoke(this, e);
        }

        /// <summary>   Executes the closing action. </summary>
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Cancel event information. </param>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Only a close without a result, such as the title bar button, goes through the cancel
            // command.
            if (!DialogResult.HasValue)
            {
                if (!ViewModel.CancelCommand.CanExecute(sender))
                {
                    // The close is blocked when cancelling is not allowed, but Execute still runs
                    // afterwards.
                    e.Cancel = true;
                }
                ViewModel.CancelCommand.Execute(sender);
            }
        }

        /// <summary>   Executes the closed action. </summary>
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Event information. </param>
        private void OnClosed(object sender, EventArgs e)
        {
            ComponentDispatcher.ThreadIdle -= OnRunIdle;
        }

        /// <summary>   Executes the request clode window action. </summary>
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Event information. </param>
        private void OnRequestClodeWindow(object sender, RequestCloseDialogEventArgs e)
        {
            DialogResult = e.DialogResult;
        }
    }
    //========================================================================================
}
