/*
 * Model of a saved Jira import and its parts: filter choice, result options and field mappings.
 * All of them are observable for binding and are stored as JSON through the DataMember names. Each
 * settable property compares before assigning and raises PropertyChanged only on a real change.
 * The nested Filter and Options objects are replaced only through private setters and never become
 * null through them, so bindings can reach their members directly. Ids come from NewId, and
 * BuildUniqueName picks a default name not yet taken by the given queries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using Elnerex.Wildcat.RestClient.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// A saved import: the Jira filter to run, the shape of the result and the field mappings. The
    /// host stores it as JSON, so the member names and enum strings are a stored format.
    /// </summary>
    [DataContract]
    public class JiraQuery : JiraObservableModel
    {
        /// <summary>
        /// A new query gets a fresh id at construction. Stored JSON replaces it through the private
        /// setter, and only RenewId changes it otherwise.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; private set; } = NewId();

        [DataMember(Name = "name")]
        public string Name
        {
            get => m_name;
            set
            {
                // The comparison keeps repeated assignment of the same name from raising
                // PropertyChanged.
                if (m_name != value)
                {
                    m_name = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "filter")]
        public JiraQueryFilter Filter
        {
            get => m_filter;
            // A null assigned here, such as a null filter in stored JSON, becomes a new empty
            // filter.
            private set => m_filter = value ?? new JiraQueryFilter();
        }

        [DataMember(Name = "options")]
        public JiraQueryOptions Options
        {
            get => m_options;
            private set => m_options = value ?? new JiraQueryOptions();
        }

        [DataMember(Name = "mappings")]
        public ObservableCollection<JiraQueryFieldMapping> Mappings
        {
            get => m_mappings;
            // Replacing the collection raises no PropertyChanged. Adding or removing mappings is
            // reported by the ObservableCollection itself.
            set => m_mappings = value ?? new ObservableCollection<JiraQueryFieldMapping>();
        }

        /// <summary>
        /// Gives the query a new id, so the host treats a changed query as a new one.
        /// </summary>
        public void RenewId()
        {
            Id = NewId();
            // The private Id setter raises nothing, so the change is announced here.
            NotifyPropertyChanged(nameof(Id));
        }

        /// <summary>
        /// The JiraQueryNameFormat name with the first number that no query uses yet, compared
        /// without regard to case.
        /// </summary>
        public static string BuildUniqueName(IEnumerable<JiraQuery> queries)
        {
            // Duplicate names collapse in the set, and a set with a null name still works.
            var names = new HashSet<string>(queries.Select(q => q.Name), StringComparer.OrdinalIgnoreCase);
            var number = 1;
            // Counting starts at 1. If the names formatted with 1 and 2 exist in any letter case,
            // the loop stops at 3. An empty query list gives 1.
            while (names.Contains(string.Format(Resources.JiraQueryNameFormat, number)))
            {
                number++;
            }
            return string.Format(Resources.JiraQueryNameFormat, number);
        }

        /// <summary>
        /// The "N" format gives 32 hexadecimal digits without hyphens.
        /// </summary>
        private static string NewId() => Guid.NewGuid().ToString("N");

        private string m_name = string.Empty;
        private JiraQueryFilter m_filter = new JiraQueryFilter();
        private JiraQueryOptions m_options = new JiraQueryOptions();
        private ObservableCollection<JiraQueryFieldMapping> m_mappings = new ObservableCollection<JiraQueryFieldMapping>();
    }

    /// <summary>
    /// The Jira filter that feeds a query: a starred filter, a project's filter, a filter of another
    /// user or one of my own.
    /// </summary>
    [DataContract]
    public class JiraQueryFilter : JiraObservableModel
    {
        /// <summary>
        /// StringEnumConverter stores the enum member's name, so renaming a member changes the
        /// stored format for existing queries.
        /// </summary>
        [DataMember(Name = "filterType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public JiraQueryFilterType FilterType
        {
            get => m_filterType;
            set
            {
                if (m_filterType != value)
                {
                    m_filterType = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "filterId")]
        public string FilterId
        {
            get => m_filterId;
            set
            {
                if (m_filterId != value)
                {
                    m_filterId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "projectId")]
        public string ProjectId
        {
            get => m_projectId;
            set
            {
                if (m_projectId != value)
                {
                    m_projectId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "ownerId")]
        public string OwnerId
        {
            get => m_ownerId;
            set
            {
                if (m_ownerId != value)
                {
                    m_ownerId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The page of the filter's issues in Jira's web interface.
        /// </summary>
        public string MakeWebUrl(string baseUrl)
        {
            // For FilterId "10001" the result is baseUrl followed by /issues/?filter=10001.
            // baseUrl is joined as given, with no escaping of either part.
            return $"{baseUrl}/issues/?filter={FilterId}";
        }

        /// <summary>
        /// The filter type starts at the enum's zero value, while the id strings start empty.
        /// </summary>
        private JiraQueryFilterType m_filterType;
        private string m_filterId = string.Empty;
        private string m_projectId = string.Empty;
        private string m_ownerId = string.Empty;
    }

    /// <summary>
    /// How the result of a query is shaped: list style, grouping, linked issues, issue count and the
    /// users offered as resources.
    /// </summary>
    [DataContract]
    public class JiraQueryOptions : JiraObservableModel
    {
        [DataMember(Name = "listStyle")]
        [JsonConverter(typeof(StringEnumConverter))]
        public JiraQueryListStyle ListStyle
        {
            get => m_listStyle;
            set
            {
                if (m_listStyle != value)
                {
                    m_listStyle = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Id of the field whose values group the issues; empty for no grouping.
        /// </summary>
        [DataMember(Name = "groupByFieldId")]
        public string GroupByFieldId
        {
            // Empty means no grouping, so compare against the empty string rather than null when
            // testing for it.
            get => m_groupByFieldId;
            set
            {
                if (m_groupByFieldId != value)
                {
                    m_groupByFieldId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "linkedIssueStyle")]
        [JsonConverter(typeof(StringEnumConverter))]
        public JiraQueryLinkStyle LinkedIssueStyle
        {
            get => m_linkedIssueStyle;
            set
            {
                if (m_linkedIssueStyle != value)
                {
                    m_linkedIssueStyle = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "issuesCount")]
        [JsonConverter(typeof(StringEnumConverter))]
        public JiraQueryIssuesCount IssuesCount
        {
            get => m_issuesCount;
            set
            {
                if (m_issuesCount != value)
                {
                    m_issuesCount = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Inside this class the name Resources means this property, not the resource class used
        /// elsewhere for messages.
        /// </summary>
        [DataMember(Name = "resources")]
        [JsonConverter(typeof(StringEnumConverter))]
        public JiraQueryResources Resources
        {
            get => m_resources;
            set
            {
                if (m_resources != value)
                {
                    m_resources = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "resourceGroupId")]
        public string ResourceGroupId
        {
            get => m_resourceGroupId;
            set
            {
                if (m_resourceGroupId != value)
                {
                    m_resourceGroupId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "resourceTeamId")]
        public string ResourceTeamId
        {
            get => m_resourceTeamId;
            set
            {
                if (m_resourceTeamId != value)
                {
                    m_resourceTeamId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Until set or read from JSON, each enum option holds its zero value.
        /// </summary>
        private JiraQueryListStyle m_listStyle;
        private string m_groupByFieldId = string.Empty;
        private JiraQueryLinkStyle m_linkedIssueStyle;
        private JiraQueryIssuesCount m_issuesCount;
        private JiraQueryResources m_resources;
        private string m_resourceGroupId = string.Empty;
        private string m_resourceTeamId = string.Empty;
    }
}
