/*
 * Hosts the site-rename view model declared in the XAML resources, gives it the Jira client, and
 * closes with the result the view model reports.
 */
namespace Elnerex.Wildcat.RestClient.RemoteData
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for JiraSiteRenameWindow.xaml
    /// </summary>
    public partial class JiraSiteRenameWindow : Window
    {
        /// <summary>
        /// Looked up in the resources on every read, so it is only available after
        /// InitializeComponent has loaded the XAML.
        /// </summary>
        public JiraSiteRenameViewModel ViewModel => (JiraSiteRenameViewModel)Resources["ViewModel"];

        static JiraSiteRenameWindow()
        {
            JiraUIUtilities.InitializeUi();
        }

        public JiraSiteRenameWindow(JiraRemoteDataClient client)
        {
            InitializeComponent();
            ViewModel.JiraClient = client;
            ViewModel.RequestCloseDialog += OnRequestClodeWindow;
        }

        private void OnRequestClodeWindow(Object sender, RequestCloseDialogEventArgs e)
        {
            // For a window shown with ShowDialog, setting DialogResult closes the window and
            // returns this value to the caller.
            DialogResult = e.DialogResult;
        }
    }
}
