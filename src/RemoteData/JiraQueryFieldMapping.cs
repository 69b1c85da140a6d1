/*
 * Stores one pairing of a Jira field id with the topic field that receives its value. FieldId and
 * TopicField raise PropertyChanged only when a new value differs. The DataMember names and the
 * enum name written by StringEnumConverter form the stored JSON of a query's mappings.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// One mapping of a query: the Jira field and the topic field that receives its value.
    /// </summary>
    [DataContract]
    public class JiraQueryFieldMapping : JiraObservableModel, IRemoteDataMapping
    {
        [DataMember(Name = "fieldId")]
        public string FieldId
        {
            get => m_fieldId;
            set
            {
                if (m_fieldId != value)
                {
                    m_fieldId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Stored by enum member name, so renaming a TopicField member changes what existing
        /// mappings read back.
        /// </summary>
        [DataMember(Name = "topicField")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TopicField TopicField
        {
            get => m_topicField;
            set
            {
                if (m_topicField != value)
                {
                    m_topicField = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string m_fieldId = string.Empty;
        private TopicField m_topicField;
    }
}
