using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    //========================================================================================

    public partial class JiraQueryRenameWindow : Window
    {
        //----------------------------------------------------------------------------
        //  Properties
        //----------------------------------------------------------------------------

        public JiraQueryRenameViewModel ViewModel
        {
            // The view model comes from the XAML resources, so it is available only after
            // InitializeComponent.
            get { return (JiraQueryRenameViewModel)Resources["ViewModel"]; }
        }

        //----------------------------------------------------------------------------
        //  Construction and initialization
        //----------------------------------------------------------------------------

        /// <summary>   Static constructor. </summary>
        static JiraQueryRenameWindow()
        {
            JiraUIUtilities.InitializeUi();
        }

        //----------------------------------------------------------------------------

        /// <summary>   Constructor. </summary>
        /// <param name="query">    The query. </param>
        /// <param name="queries">  The queries. </param>
        public JiraQueryRenameWindow(JiraQuery query, IEnumerable<JiraQuery> queries)
        {
            // Must run first, since ViewModel reads from resources created here.
            InitializeComponent();

            ViewModel.Query   = query;
            // Other queries are passed in so the view model can compare the new name against them.
            ViewModel.Queries = queries;
            ViewModel.RequestCloseDialog += OnRequestClodeWindow;
        }

        //----------------------------------------------------------------------------
        //  Event handlers
        //----------------------------------------------------------------------------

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
