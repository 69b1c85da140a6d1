using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public class JiraQueryFieldMappingViewModel : JiraQueryFieldMapping
    {
        #region Constructors

        public JiraQueryFieldMappingViewModel() : base()
        {
        }

        #endregion

        #region UI Bindings

        public bool IsMapped
        {
            get { return m_isMapped; }
            set
            {
                if (m_isMapped != value)
                {
                    m_isMapped = value;
                    NotifyPropertyChanged("IsMapped");
                }
            }
        }

        public string Name
        {
            get { return JiraUIUtilities.PrepareFieldNameForUi(m_name, FieldId); }
            set
            {
                if (m_name != value)
                {
                    m_name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public ObservableCollection<TopicField> TopicFieldOptions
        {
            get { return m_topicFieldOptions; }
            set
            {
                if (m_topicFieldOptions != value)
                {
                    // Keeps the current selection so it can be carried over if the new option list
                    // still contains it.
                    TopicField topicField = TopicField;
                    m_topicFieldOptions = value;

                    // если текущего значения индикатора нет в новом списке значений, то выбираем новое

                    if (!m_topicFieldOptions.Any(f => f == topicField))
                    {
                        // When the old selection is missing from the new list, the field's
                        // built-in default is preferred, then the first option, then None for an
                        // empty list. The built-in default is not checked against the new list.
                        TopicField? newTopicField = JiraFieldDescription.GetBuildInTopicFieldDefault(FieldId);

                        if (newTopicField != null)
                        {
                            topicField = (TopicField)newTopicField;
                        }
                        else
                        {
                            topicField = m_topicFieldOptions.Any() ? m_topicFieldOptions.First() : TopicField.None;
                        }
                    }

                    TopicField = topicField;

                    // Also raises TopicField, even though setting TopicField may already have
                    // raised it.
                    NotifyPropertyChanged(new[] { "TopicFieldOptions", "TopicField" });
                }
            }
        }

        public string TopicFieldName => JiraTopicFieldConverter.Convert(TopicField);

        /// <summary>
        /// Returns default(TopicField) when the option list is empty.
        /// </summary>
        public TopicField TopicFieldSingleOption => TopicFieldOptions.FirstOrDefault();

        public bool IsMultiplyTopicFieldOptions => TopicFieldOptions.Count > 1;

        #endregion

        #region Override JiraObservableModel

        /// <summary>
        /// Notifies subscribers of the event that a model property has changed value and the UI needs to respond to the change.
        /// Our model provides all commands implicitly so that the view (UI) needn't worry about when they need to be updated in
        /// response to changes in the underlying model.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property on the model that has changed value.
        /// The default value will be the name of the calling method.
        /// </param>
        public override void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.NotifyPropertyChanged(propertyName);

            switch (propertyName)
            {
                case nameof(TopicField):
                    // TopicFieldName is derived from TopicField, so its binding has to be
                    // refreshed with it.
                    NotifyPropertyChanged(nameof(TopicFieldName));
                    break;

                case nameof(TopicFieldOptions):
                    // Both derived properties depend only on the option list, so they are
                    // refreshed when the list is replaced.
                    NotifyPropertyChanged(new[] { nameof(TopicFieldSingleOption), nameof(IsMultiplyTopicFieldOptions) });
                    break;
            }
        }

        #endregion

        #region Fields

        private bool m_isMapped = false;
        private string m_name = string.Empty;
        private ObservableCollection<TopicField> m_topicFieldOptions = new ObservableCollection<TopicField>();

        #endregion
    }
}
