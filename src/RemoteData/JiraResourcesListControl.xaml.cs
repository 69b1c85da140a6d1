/*
 * Lets the user pick a Jira site from a list backed by the control's own view model. Assigning
 * AllResources rebuilds that list. SelectedResource matches the view model's selected id against
 * it, and Ok re-raises the confirm click to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elnerex.Wildcat.RestClient.RemoteData;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Interaction logic for JiraResourcesListControl.xaml
    /// </summary>
    public partial class JiraResourcesListControl : UserControl
    {
        /// <summary>
        /// Created with the control and set as its DataContext in the constructor, so the markup
        /// binds to it rather than to an inherited context.
        /// </summary>
        JiraResourcesListViewModel ViewModel { get; set; } = new JiraResourcesListViewModel();

        public JiraResourcesListControl()
        {
            InitializeComponent();
            DataContext = ViewModel;
        }

        public event EventHandler Ok;

        [System.ComponentModel.Bindable(true)]
        public IEnumerable<JiraResource> AllResources
        {
            get
            {
                // Returns the resources in the view model's name-sorted order, not in the order
                // they were assigned.
                return ViewModel.Resources.Select(r => r.Data);
            }

            set
            {
                ViewModel.Initialize(value);
            }
        }

        /// <summary>
        /// Null when no resource has the selected id, for example right after AllResources is
        /// assigned, which clears the selection.
        /// </summary>
        public JiraResource SelectedResource => AllResources.FirstOrDefault(r => r.Id == ViewModel.SelectedResourceId);

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Ok?.Invoke(this, e);
        }
    }
}
