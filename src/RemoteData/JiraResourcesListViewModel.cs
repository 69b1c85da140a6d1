/*
 * Holds the name-sorted list of site view models and the id of the selected site. Both are
 * replaced together by Initialize.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Windows;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public class JiraResourcesListViewModel : JiraBaseViewModel
    {
        public ObservableCollection<JiraResourceViewModel> Resources { get; set; } = new ObservableCollection<JiraResourceViewModel>();

        /// <summary>
        /// The setter raises no change notification, so bindings only learn of a new value through
        /// Initialize.
        /// </summary>
        public string SelectedResourceId { get; set; } = string.Empty;

        public void Initialize(IEnumerable<JiraResource> resources)
        {
            // Builds a new collection instead of refilling the old one, so the change is announced
            // through the property notification below. Sorting uses the default, culture-aware
            // string comparison on Name.
            Resources = new ObservableCollection<JiraResourceViewModel>(
                resources
                    .OrderBy(r => r.Name)
                    .Select(r => new JiraResourceViewModel(r)));
            // A new list clears the selection, because the old id may not be in it.
            SelectedResourceId = string.Empty;
            NotifyPropertyChanged(new[] { nameof(Resources), nameof(SelectedResourceId) });
        }
    }
}
