using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Base of the Jira models and view models: raises PropertyChanged for one name or for several.
    /// </summary>
    public class JiraObservableModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for one property. Derived models override it to raise the
        /// properties that depend on the changed one as well.
        /// </summary>
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged for each name in turn, through the overridable single-name form, so
        /// the dependent properties of each are raised too.
        /// </summary>
        public void NotifyPropertyChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                NotifyPropertyChanged(propertyName);
            }
        }
    }
}
