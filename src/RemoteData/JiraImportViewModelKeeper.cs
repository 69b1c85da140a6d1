/*
 * Holds one JiraImportViewModel and raises a change notification every time Model is assigned.
 */
using System.Runtime.CompilerServices;
using Elnerex.Wildcat.RestClient.Properties;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public class JiraImportViewModelKeeper : JiraObservableModel
    {
        JiraImportViewModel m_model = new JiraImportViewModel();
        public JiraImportViewModel Model
        {
            get => m_model;
            set
            {
                m_model = value;
                NotifyPropertyChanged();
            }
        }
    }
}
