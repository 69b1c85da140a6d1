/*
 * Backs a WPF dialog that edits saved Jira import queries, either every query of one remote client
 * (Connection mode) or one query on its own (Query mode). Property changes on the current query
 * and on its Filter and Options parts only raise flags. The dialog service's Idle event later runs
 * OnIdle, which reloads lookup lists from the client, rebuilds the field mappings and asks WPF to
 * re-query command state. Lookup list setters keep a selected id only while the new list still
 * holds it, and that write-back raises further changes and postponed loads. The overridden
 * NotifyPropertyChanged raises the derived properties that depend on each change, and edits reach
 * the client only through SaveQueries on Done or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using Wpf.Ui.Common;
using UiResources = Elnerex.Wildcat.RestClient.Properties.Resources;

namespace Elnerex.Wildcat.RestClient.RemoteData {
  public class JiraImportViewModel : JiraBaseViewModel, IDialogResultViewModel {
    /// <summary>
    /// Pairs a filter type with its display name; BuildSearchFilterTypes creates one per value of
    /// JiraQueryFilterType.
    /// </summary>
    public class SearchFilterType {

      /// <summary>
      /// BuildSearchFilterTypes indexes this for every value of JiraQueryFilterType, so each enum
      /// value needs an entry here or the indexer throws KeyNotFoundException while
      /// SearchFilterTypes is initialised.
      /// </summary>
      internal static Dictionary<JiraQueryFilterType, string> Names { get; } =
          new Dictionary<JiraQueryFilterType, string> {
            { JiraQueryFilterType.Starred, UiResources.JiraStarredFilterType },
            { JiraQueryFilterType.ProjectFilter, UiResources.JiraProjectFilterType },
            { JiraQueryFilterType.OwnedByOthers, UiResources.JiraOwnedByOthersFilterType },
            { JiraQueryFilterType.OwnedByMe, UiResources.JiraOwnedByMeFilterType }
          };

      public JiraQueryFilterType FilterType { get; set; }

      public string Name { get; set; }
    }

    /// <summary>
    /// A field description with a Category label, which GroupByView uses as its grouping key;
    /// BuildMappings sets it to either the suggested or the others label.
    /// </summary>
    [DataContract]
    public class GroupByFieldDescription : JiraFieldDescription {

      public string Category {
        get => m_category;
        set {
          if (m_category != value) {
            m_category = value;
            NotifyPropertyChanged(nameof(Category));
          }
        }
      }

      private string m_category = string.Empty;
    }

    /// <summary>
    /// Reentrancy flags, one per loader: while a flag is set, a second call to the same loader
    /// returns at once instead of starting an overlapping request.
    /// </summary>
    private bool m_isLoadResourceTeams;
    private bool m_isLoadResourceGroups;
    private bool m_isLoadFilterOwners;
    private bool m_isLoadProjects;
    private bool m_isLoadFilters;
    private bool m_isLoadFields;
    private IEnumerable<JiraFieldDescription>? m_allFieldDescriptions;
    /// <summary>
    /// Set by setters and change handlers and cleared by OnIdle, which performs the slow async
    /// reloads outside of property setters.
    /// </summary>
    private bool m_loadQueryFilterTypePostponed;
    private bool m_loadQueryFieldMappingsPostponed;
    /// <summary>
    /// Set by every notification and event handler; OnIdle turns it into a single
    /// CommandManager.InvalidateRequerySuggested call, so CanExecute is re-evaluated at most once
    /// per idle pass.
    /// </summary>
    private bool m_invalidateCommandsState;

    /// <summary>
    /// Raised with true by Done, and with false by Cancel and by a confirmed site deletion.
    /// </summary>
    public event EventHandler<RequestCloseDialogEventArgs>? RequestCloseDialog;

    /// <summary>
    /// One entry per enum value, in enum order, built once per instance.
    /// </summary>
    public ObservableCollection<SearchFilterType> SearchFilterTypes {
      get;
    } = new ObservableCollection<SearchFilterType>(BuildSearchFilterTypes());

    /// <summary>
    /// Connection is set by the first Initialize overload and Query by the second; it selects the
    /// Done button text and whether Done and Cancel write the query list back to the client.
    /// </summary>
    public JiraImportMode EditMode {
      get => m_editMode;
      private set {
        if (m_editMode != value) {
          m_editMode = value;
          NotifyPropertyChanged();
        }
      }
    }
    private JiraImportMode m_editMode;

    public JiraRemoteDataClient? Client {
      get => m_client;
      private set {
        if (m_client != value) {
          m_client = value;
          NotifyPropertyChanged();
          // Every client change rebuilds Queries into a new list from the client's queries passed
          // through CloneAsJsonObject; Client.Queries itself is only replaced in SaveQueries.
          Queries = new ObservableCollection<JiraQuery>(m_client!.Queries.Select(q => q.CloneAsJsonObject<JiraQuery>()).ToList());
        }
      }
    }
    private JiraRemoteDataClient? m_client;

    /// <summary>
    /// Only in Connection mode and while no async load is running; IsQueryListReady mirrors it.
    /// </summary>
    public bool IsClientReady {
      get => EditMode == JiraImportMode.Connection && !IsBusy;
    }

    public string SiteName {
      // Reads and writes the client's Name directly, so Client must be set before this is bound.
      get => m_client!.Name;
      set {
        if (m_client!.Name != value) {
          m_client!.Name = value;
          NotifyPropertyChanged();
        }
      }
    }

    public ObservableCollection<JiraQuery> Queries {
      get => m_queries;
      private set {
        if (m_queries != value) {
          m_queries = value;
          // Only Starred filters apply to an OnPremises client, so each incoming query is forced
          // to Starred; this runs only when the whole collection is replaced, which is why
          // DoAddNewQueryCommand sets the same type for a new query itself.
          if (IsDataCenterClient) {
            Queries.ForEach(q => q.Filter.FilterType = JiraQueryFilterType.Starred);
          }
          NotifyPropertyChanged();
        }
      }
    }
    private ObservableCollection<JiraQuery> m_queries = new ObservableCollection<JiraQuery>();

    public bool HasQueries {
      get => Queries.Any();
    }

    public bool IsQueryListReady {
      get => IsClientReady;
    }

    public bool HasCurrentQuery {
      get => CurrentQuery != null;
    }

    public JiraQuery? CurrentQuery {
      get => m_currentQuery;
      set {
        if (m_currentQuery != value) {
          // Handlers come off the old query first; then its work is saved, possibly with a prompt,
          // while CurrentQuery still points at it, because SaveCurrentQueryWorkCopy reads
          // CurrentQuery and the current FieldMappings.
          UnsubscribeQueryEvents();
          SaveCurrentQueryWorkCopy();
          m_currentQuery = value;
          // The snapshot is the baseline for change detection and for discarding changes in
          // SaveCurrentQueryWorkCopy; a null snapshot marks the query as new.
          m_currentQuerySavedCopy = (value != null) ? value.CloneAsJsonObject<JiraQuery>() : null;
          // Captured before the lists for the new query are reloaded; BuildMappings uses it to
          // decide whether the query's stored Mappings, even an empty list, override the defaults.
          m_currentQueryHadFieldParameters = HasFieldParameters;
          SubscribeQueryEvents();
          NotifyPropertyChanged();
          // Lookup lists and filters for the new query load on the next idle pass, not here.
          m_loadQueryFilterTypePostponed = true;
        }
      }
    }
    private JiraQuery? m_currentQuery;

    public JiraQuery? CurrentQuerySavedCopy {
      get => m_currentQuerySavedCopy;
    }
    private JiraQuery? m_currentQuerySavedCopy;

    /// <summary>
    /// True when a query is selected but has no saved snapshot; setting true drops the snapshot,
    /// while setting false is ignored.
    /// </summary>
    public bool IsCurrentQueryNew {
      get => m_currentQuery != null && CurrentQuerySavedCopy == null;
      set {
        if (IsCurrentQueryNew != value) {
          if (value) {
            m_currentQuerySavedCopy = null;
            NotifyPropertyChanged();
          }
        }
      }
    }

    public ObservableCollection<JiraItem> ResourceTeams {
      get => m_resourceTeams;
      set {
        if (m_resourceTeams != value) {
          // Same pattern in all six lookup setters: keep the query's selected id only if the new
          // list has an item with that id, otherwise clear it to empty, then write it back.
          // Example: ResourceTeamId "T2" with a new list of T1 and T3 becomes empty. These setters
          // need CurrentQuery to be non-null.
          var selectedId = CurrentQuery!.Options.ResourceTeamId;
          m_resourceTeams = value;
          if (!ResourceTeams.Any(f => f.Id == selectedId)) {
            selectedId = string.Empty;
          }
          NotifyPropertyChanged();
          // The explicit notification makes a bound selector refresh even when the id value itself
          // is unchanged.
          CurrentQuery!.Options.ResourceTeamId = selectedId;
          CurrentQuery!.Options.NotifyPropertyChanged(nameof(JiraQuery.Options.ResourceTeamId));
        }
      }
    }
    private ObservableCollection<JiraItem> m_resourceTeams = new ObservableCollection<JiraItem>();

    public ObservableCollection<JiraItem> ResourceGroups {
      get => m_resourceGroups;
      set {
        if (m_resourceGroups != value) {
          var selectedId = CurrentQuery!.Options.ResourceGroupId;
          m_resourceGroups = value;
          if (!ResourceGroups.Any(f => f.Id == selectedId)) {
            selectedId = string.Empty;
          }
          NotifyPropertyChanged();
          CurrentQuery!.Options.ResourceGroupId = selectedId;
          CurrentQuery!.Options.NotifyPropertyChanged(nameof(JiraQuery.Options.ResourceGroupId));
        }
      }
    }
    private ObservableCollection<JiraItem> m_resourceGroups = new ObservableCollection<JiraItem>();

    public ObservableCollection<JiraAccount> FilterOwners {
      get => m_filterOwners;
      set {
        if (m_filterOwners != value) {
          // Writing OwnerId and raising its change makes OnCurrentQueryFilterPropetyChanged
          // postpone another filter reload.
          var selectedId = CurrentQuery!.Filter.OwnerId;
          m_filterOwners = value;
          if (!FilterOwners.Any(f => f.Id == selectedId)) {
            selectedId = string.Empty;
          }
          NotifyPropertyChanged();
          CurrentQuery!.Filter.OwnerId = selectedId;
          CurrentQuery!.Filter.NotifyPropertyChanged(nameof(JiraQuery.Filter.OwnerId));
        }
      }
    }
    private ObservableCollection<JiraAccount> m_filterOwners = new ObservableCollection<JiraAccount>();

    public ObservableCollection<JiraItem> Projects {
      get => m_projects;
      set {
        if (m_projects != value) {
          var selectedId = CurrentQuery!.Filter.ProjectId;
          m_projects = value;
          if (!Projects.Any(f => f.Id == selectedId)) {
            selectedId = string.Empty;
          }
          NotifyPropertyChanged();
          // As with OwnerId, this write schedules a filter reload on the next idle pass.
          CurrentQuery!.Filter.ProjectId = selectedId;
          CurrentQuery!.Filter.NotifyPropertyChanged(nameof(JiraQuery.Filter.ProjectId));
        }
      }
    }
    private ObservableCollection<JiraItem> m_projects = new ObservableCollection<JiraItem>();

    public ObservableCollection<JiraItem> Filters {
      get => m_filters;
      set {
        if (m_filters != value) {
          var selectedId = CurrentQuery!.Filter.FilterId;
          m_filters = value;
          if (!Filters.Any(f => f.Id == selectedId)) {
            selectedId = string.Empty;
          }
          NotifyPropertyChanged();
          // Raising FilterId makes OnCurrentQueryFilterPropetyChanged postpone a mappings rebuild.
          // For example, an empty Filters list clears FilterId, HasFieldParameters turns false,
          // and BuildMappings then produces empty lists.
          CurrentQuery!.Filter.FilterId = selectedId;
          CurrentQuery!.Filter.NotifyPropertyChanged(nameof(JiraQuery.Filter.FilterId));
        }
      }
    }
    private ObservableCollection<JiraItem> m_filters = new ObservableCollection<JiraItem>();

    public ObservableCollection<GroupByFieldDescription> GroupBy {
      get => m_groupBy;
      set {
        if (m_groupBy != value) {
          var selectedId = CurrentQuery!.Options.GroupByFieldId;
          m_groupBy = value;
          if (!GroupBy.Any(f => f.Id == selectedId)) {
            selectedId = string.Empty;
          }
          NotifyPropertyChanged();
          // A new CollectionViewSource grouped by Category is built for each new list, so
          // GroupByView always wraps the current m_groupBy.
          var view = new CollectionViewSource();
          view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(GroupByFieldDescription.Category)));
          view.Source = m_groupBy;
          GroupByView = view;
          CurrentQuery!.Options.GroupByFieldId = selectedId;
          CurrentQuery!.Options.NotifyPropertyChanged(nameof(JiraQuery.Options.GroupByFieldId));
        }
      }
    }
    private ObservableCollection<GroupByFieldDescription> m_groupBy = new ObservableCollection<GroupByFieldDescription>();

    public CollectionViewSource GroupByView {
      get => m_groupByView!;
      set {
        if (m_groupByView != value) {
          m_groupByView = value;
          NotifyPropertyChanged();
        }
      }
    }
    private CollectionViewSource? m_groupByView;

    public ObservableCollection<JiraQueryFieldMappingViewModel> FieldMappings {
      get => m_fieldMappings;
      set {
        if (m_fieldMappings != value) {
          // Handlers move from the old rows to the new ones so that OnFieldMappingPropertyChanged
          // only hears the rows that are shown.
          UnsubscribeFieldMappingEvents();
          m_fieldMappings = value;
          // The field is assigned directly; the FieldMappings case in NotifyPropertyChanged then
          // raises FieldMappingsQuickFilterText, which in turn refreshes FieldMappingsFiltered.
          m_fieldMappingsQuickFilterText = string.Empty;
          SubscribeFieldMappingEvents();
          NotifyPropertyChanged();
        }
      }
    }
    private ObservableCollection<JiraQueryFieldMappingViewModel> m_fieldMappings = new ObservableCollection<JiraQueryFieldMappingViewModel>();

    public ObservableCollection<JiraQueryFieldMappingViewModel> FieldMappingsFiltered {
      // Builds a new collection on every read. The filter is a case-insensitive substring match in
      // the current culture, so "sum" matches "Summary". An empty or all-blank filter trims to "",
      // and IndexOf returns 0 for it, so every row matches.
      get => new ObservableCollection<JiraQueryFieldMappingViewModel>(
          FieldMappings.Where(tf => tf.Name.IndexOf(m_fieldMappingsQuickFilterText.Trim(), StringComparison.CurrentCultureIgnoreCase) != -1));
    }

    public string FieldMappingsQuickFilterText {
      get => m_fieldMappingsQuickFilterText;
      set {
        // Raises on every assignment, even an unchanged value.
        m_fieldMappingsQuickFilterText = value;
        NotifyPropertyChanged();
      }
    }
    private string m_fieldMappingsQuickFilterText = string.Empty;

    public bool IsCloudClient {
      // Both client kind checks are false while there is no client or resource.
      get => Client?.Resource?.ConnectionType == EmjRemoteConnectionType.Cloud;
    }

    public bool IsDataCenterClient {
      get => Client?.Resource?.ConnectionType == EmjRemoteConnectionType.OnPremises;
    }

    public bool IsSearchFilterTypesVisible {
      get => IsCloudClient;
    }

    public bool IsSearchFilterTypesEnabled {
      get => IsCloudClient && !IsBusy;
    }

    public bool IsSearchFilterStarred {
      // Starred and OwnedByMe do not depend on the client kind, unlike FromProject and
      // OwnedByOthers.
      get => HasCurrentQuery ? CurrentQuery!.Filter.FilterType == JiraQueryFilterType.Starred : false;
    }

    public bool IsSearchFilterStarredEnabled {
      get => !IsBusy;
    }

    public bool IsSearchFilterFromProject {
      // && binds tighter than ?:, so this reads (IsCloudClient && HasCurrentQuery) ? … : false,
      // which is false on every non-cloud client.
      get => IsCloudClient && HasCurrentQuery ? CurrentQuery!.Filter.FilterType == JiraQueryFilterType.ProjectFilter : false;
    }

    public bool IsSearchFilterFromProjectEnabled {
      get => IsCloudClient && !IsBusy;
    }

    public bool IsSearchFilterOwnedByOthers {
      get => IsCloudClient && HasCurrentQuery ? CurrentQuery!.Filter.FilterType == JiraQueryFilterType.OwnedByOthers : false;
    }

    public bool IsSearchFilterOwnedByOthersEnabled {
      get => IsCloudClient && !IsBusy;
    }

    public bool IsSearchFilterOwnedByMe {
      get => HasCurrentQuery ? CurrentQuery!.Filter.FilterType == JiraQueryFilterType.OwnedByMe : false;
    }

    public bool IsSearchFilterOwnedByMeEnabled {
      get => IsCloudClient && !IsBusy;
    }

    public bool IsGroupByFieldChoiceEnabled {
      get => HasCurrentQuery ? CurrentQuery!.Options.GroupByFieldId != string.Empty : false;
    }

    public bool HasSearchFilterParameters {
      // Starred and OwnedByMe need no extra choice; a project filter needs a ProjectId and an
      // others' filter needs an OwnerId. This gates the filter request in
      // LoadSelectedFiltersAsync.
      get => IsSearchFilterStarred ||
             (IsSearchFilterFromProject && !string.IsNullOrEmpty(CurrentQuery!.Filter.ProjectId)) ||
             (IsSearchFilterOwnedByOthers && !string.IsNullOrEmpty(CurrentQuery!.Filter.OwnerId)) ||
             IsSearchFilterOwnedByMe;
    }

    public bool HasFieldParameters {
      // Also requires a chosen filter; BuildMappings produces mappings only when this is true.
      get => HasSearchFilterParameters ? !string.IsNullOrEmpty(CurrentQuery!.Filter.FilterId) : false;
    }

    public bool HadFieldParameters {
      get => m_currentQueryHadFieldParameters;
      set {
        if (m_currentQueryHadFieldParameters != value) {
          m_currentQueryHadFieldParameters = value;
          NotifyPropertyChanged();
        }
      }
    }
    private bool m_currentQueryHadFieldParameters;

    public bool HasFieldMappings {
      // The mapping table is shown only with a chosen filter, at least one row and no running
      // load.
      get => HasFieldParameters && FieldMappings.Any() && !IsBusy;
    }

    public bool HasSelectedFieldMappings {
      // Done requires at least one mapped row; see CanDoneCommand.
      get => HasFieldMappings ? FieldMappings.Any(f => f.IsMapped) : false;
    }

    public string CancelCommandText {
      get => UiResources.CancelCommand;
    }

    public string DoneCommandText {
      // Connection mode offers Import, while Query mode offers OK.
      get => (EditMode == JiraImportMode.Connection) ? UiResources.ImportCommand : UiResources.OkCommand;
    }

    public string SelectFilterLabelText {
      // Non-cloud clients have no filter type choice, so the label names the Starred type instead.
      get => IsSearchFilterTypesVisible ? UiResources.JiraSelectFilterLabel : UiResources.JiraStarredFilterType;
    }

    public IJiraImportDialogService? DialogService {
      get => m_dialogService;
      private set {
        if (m_dialogService != value) {
          // The Idle handler moves from the old service to the new one; without a service OnIdle
          // never runs, so postponed loads never happen.
          UnsubscribeDialogServiceEvents();
          m_dialogService = value;
          SubscribeDialogServiceEvents();
          NotifyPropertyChanged();
        }
      }
    }
    private IJiraImportDialogService? m_dialogService;

    public ICommand AddNewQueryCommand { get; private set; }
    public ICommand DeleteQueryCommand { get; private set; }
    public ICommand RenameQueryCommand { get; private set; }
    public ICommand DeleteSiteCommand { get; private set; }
    public ICommand RenameSiteCommand { get; private set; }
    public ICommand ResetFieldMappingsCommand { get; private set; }
    public ICommand ViewFilterInJiraCommand { get; private set; }
    public ICommand DoneCommand { get; private set; }
    public ICommand CancelCommand { get; private set; }

    public JiraImportViewModel() {
      InitializeCommands();
    }

    /// <summary>
    /// The order matters: the service is hooked first so Idle can run loads, EditMode is set before
    /// Client, Client rebuilds Queries, and then the first query is selected, or null when there
    /// are none.
    /// </summary>
    public void Initialize(JiraRemoteDataClient client, IJiraImportDialogService? dialogService = null) {
      DialogService = dialogService;
      EditMode = JiraImportMode.Connection;
      Client = client;
      CurrentQuery = Queries?.FirstOrDefault();
    }

    /// <summary>
    /// Edits a CloneAsJsonObject result of the given query; SaveQueries is not called in this mode.
    /// </summary>
    public void Initialize(JiraRemoteDataClient client, JiraQuery query, IJiraImportDialogService? dialogService = null) {
      DialogService = dialogService;
      EditMode = JiraImportMode.Query;
      Client = client;
      CurrentQuery = query.CloneAsJsonObject<JiraQuery>();
    }

    #region Command bindings

    private void DoAddNewQueryCommand(object? obj) {
      // BuildUniqueName receives the current list so the new name does not clash with an existing
      // one.
      var query = new JiraQuery() { Name = JiraQuery.BuildUniqueName(Queries) };
      if (IsDataCenterClient) {
        query.Filter.FilterType = JiraQueryFilterType.Starred;
      }
      Queries.Add(query);
      CurrentQuery = query;
      // The setter has just taken a snapshot; dropping it marks the query as new, so leaving it
      // neither prompts to save nor calls RenewId.
      IsCurrentQueryNew = true;
    }

    private bool CanDeleteQueryCommand(object? obj) {
      // Also serves as the check for renaming: the parameter must be a JiraQuery and the list must
      // not be empty.
      return obj is JiraQuery && HasQueries;
    }

    private void DoDeleteQueryCommand(object? obj) {
      if (!CanDeleteQueryCommand(obj)) {
        return;
      }
      var query = (obj as JiraQuery)!;
      var index = Queries.FindIndex(q => q == query);
      if (index >= 0) {
        // Without a dialog service the ?? false makes this a no-op, so nothing is deleted
        // unconfirmed.
        if (DialogService?.ShowConfirmationWindow(UiResources.JiraDeleteQueryMessage,
            string.Format(UiResources.JiraDeleteQueryDetailsFormat, query.Name),
              UiResources.DeleteCommand, null, ControlAppearance.Danger) ?? false) {
          if (CurrentQuery == query) {
            // Dropping the snapshot makes the save inside the CurrentQuery setter treat the query
            // as new, so the user is not asked to save a query being deleted.
            m_currentQuerySavedCopy = null;
          }
          Queries.RemoveAt(index);
          if ((CurrentQuery == query) || (CurrentQuery == null)) {
            // Selects the query that took the deleted one's index, or the last one. Example: with
            // 3 queries, deleting index 2 leaves Count 2, and Min(1, 2) = 1 selects the second.
            // Deleting the only query gives Max(0, -1) = 0 on an empty list, which yields null.
            CurrentQuery = Queries.ElementAtOrDefault(Math.Max(0, Math.Min(Queries.Count - 1, index)));
          }
        }
      }
    }

    private void DoDeleteSiteCommand(object? obj) {
      if (DialogService?.ShowConfirmationWindow(UiResources.JiraDeleteSiteMessage,
          string.Format(UiResources.JiraDeleteSiteDetailsFormat, SiteName, Queries.Count),
            UiResources.DeleteCommand, null, ControlAppearance.Danger) ?? false) {
        // Logs the client out and closes with a false result.
        Client!.Logout();
        RequestCloseDialog?.Invoke(this, new RequestCloseDialogEventArgs(false));
      }
    }

    private bool CanRenameQueryCommand(object? obj) {
      return CanDeleteQueryCommand(obj);
    }

    private void DoRenameQueryCommand(object? obj) {
      if (!CanRenameQueryCommand(obj)) {
        return;
      }
      DialogService?.ShowQueryRenameWindow((JiraQuery)obj!, Queries);
    }

    private void DoRenameSiteCommand(object? obj) {
      // The site name is only re-read when the rename dialog reports success.
      if (DialogService?.ShowSiteRenameWindow(Client!) ?? false) {
        NotifyPropertyChanged(nameof(SiteName));
      }
    }

    private bool CanResetFieldMappingsCommand(object? obj) {
      return HasFieldMappings;
    }

    private void DoResetFieldMappingsCommand(object? obj) {
      if (!CanResetFieldMappingsCommand(obj)) {
        return;
      }
      // Passing true discards the query's stored mappings and rebuilds from the field defaults.
      BuildMappings(true);
    }

    private void DoViewFilterInJiraCommand(object? obj) {
      var url = CurrentQuery!.Filter.MakeWebUrl(Client!.BaseUrl);
      // UseShellExecute hands the URL to the shell, which opens it in the default browser.
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
        FileName = url,
        UseShellExecute = true
      });
    }

    private void DoDoneCommand(object? obj) {
      // Saves without a prompt, so changes are always kept and a changed query gets a new id; only
      // Connection mode writes the list back.
      SaveCurrentQueryWorkCopy(false);
      if (EditMode == JiraImportMode.Connection) {
        SaveQueries();
      }
      RequestCloseDialog?.Invoke(this, new RequestCloseDialogEventArgs(true));
    }

    private bool CanDoneCommand(object? obj) {
      // Needs no running load, a selected query and at least one mapped field; this is
      // re-evaluated after OnIdle requeries commands.
      return !IsBusy && HasCurrentQuery && HasSelectedFieldMappings;
    }

    private void DoCancelCommand(object? obj) {
      // In Connection mode, Cancel still saves the current query (with a prompt) and writes the
      // list back, so only changes the user declines in that prompt are undone. In Query mode
      // nothing is saved.
      if (EditMode == JiraImportMode.Connection && !IsBusy) {
        if (CurrentQuery != null) {
          SaveCurrentQueryWorkCopy();
        }
        SaveQueries();
      }
      RequestCloseDialog?.Invoke(this, new RequestCloseDialogEventArgs(false));
    }

    // Setup command bindings
    #region

    private void InitializeCommands() {
      AddNewQueryCommand = new RelayCommand(DoAddNewQueryCommand, null);
      RenameQueryCommand = new RelayCommand(DoRenameQueryCommand, CanRenameQueryCommand);
      DeleteQueryCommand = new RelayCommand(DoDeleteQueryCommand, CanDeleteQueryCommand);
      DeleteSiteCommand = new RelayCommand(DoDeleteSiteCommand, null);
      RenameSiteCommand = new RelayCommand(DoRenameSiteCommand, null);
      ResetFieldMappingsCommand = new RelayCommand(DoResetFieldMappingsCommand, CanResetFieldMappingsCommand);
      ViewFilterInJiraCommand = new RelayCommand(DoViewFilterInJiraCommand, null);
      DoneCommand = new RelayCommand(DoDoneCommand, CanDoneCommand);
      CancelCommand = new RelayCommand(DoCancelCommand, null);
    }

    #endregion

    #endregion

    #region Event handling

    private void OnCurrentQueryPropetyChanged(object? sender, PropertyChangedEventArgs e) {
      // Any other query-level change only asks for a command state requery.
      m_invalidateCommandsState = true;
    }

    private void OnCurrentQueryOptionsPropetyChanged(object? sender, PropertyChangedEventArgs e) {
      // The group-by choice is enabled only while a GroupByFieldId is set.
      if (e.PropertyName == nameof(JiraQuery.Options.GroupByFieldId)) {
        NotifyPropertyChanged(nameof(IsGroupByFieldChoiceEnabled));
      }
      m_invalidateCommandsState = true;
    }

    private void OnCurrentQueryFilterPropetyChanged(object? sender, PropertyChangedEventArgs e) {
      switch (e.PropertyName) {
        // A new filter type changes the radio flags and needs the lookup lists and filters for
        // that type, so a reload is postponed.
        case nameof(JiraQuery.Filter.FilterType):
          NotifyPropertyChanged(new string[] {
            nameof(IsSearchFilterStarred),
            nameof(IsSearchFilterFromProject),
            nameof(IsSearchFilterOwnedByOthers),
            nameof(IsSearchFilterOwnedByMe),
          });
          m_loadQueryFilterTypePostponed = true;
          break;
        // A different project or owner changes which filters exist, so the filter list is reloaded
        // on the next idle pass.
        case nameof(JiraQuery.Filter.ProjectId):
        case nameof(JiraQuery.Filter.OwnerId):
          NotifyPropertyChanged(new string[] {
            nameof(HasSearchFilterParameters),
            nameof(HasFieldParameters),
          });
          m_loadQueryFilterTypePostponed = true;
          break;
        // A different filter means different field mappings, so a rebuild is postponed.
        case nameof(JiraQuery.Filter.FilterId):
          NotifyPropertyChanged(new string[] {
            nameof(HasFieldParameters),
          });
          m_loadQueryFieldMappingsPostponed = true;
          break;
        default:
          break;
      }
      m_invalidateCommandsState = true;
    }

    private void OnFieldMappingPropertyChanged(object? sender, PropertyChangedEventArgs e) {
      switch (e.PropertyName) {
        // Mapping or topic changes can turn Done on or off.
        case nameof(JiraQueryFieldMappingViewModel.IsMapped):
        case nameof(JiraQueryFieldMappingViewModel.TopicField):
          NotifyPropertyChanged(new string[] {
            nameof(HasSelectedFieldMappings),
          });
          break;
        default:
          break;
      }
      m_invalidateCommandsState = true;
    }

    /// <summary>
    /// async void event handler: every exception is caught here. Filters load before mappings
    /// because reloading Filters may clear FilterId and postpone a mappings load in the same pass.
    /// </summary>
    private async void OnIdle(object? sender, EventArgs e) {
      try {
        // Each flag is cleared before its await, so a change made during a load sets it again and
        // is handled on a later Idle.
        if (m_loadQueryFilterTypePostponed) {
          m_loadQueryFilterTypePostponed = false;
          await LoadQueryFilterAsync();
        }
        if (m_loadQueryFieldMappingsPostponed) {
          m_loadQueryFieldMappingsPostponed = false;
          await LoadQueryFieldMappingsAsync();
        }
        if (m_invalidateCommandsState) {
          m_invalidateCommandsState = false;
          CommandManager.InvalidateRequerySuggested();
        }
      }
      catch (OperationCanceledException) {
        // Cancellation is not shown as an error message, nor rethrown out of this async void
        // handler.
      }
      catch (Exception exc) {
        // Other failures go to the dialog service; without a service they are dropped.
        DialogService?.ShowErrorMessage(string.Empty, exc);
      }
    }

    #endregion

    #region Overrides of JiraBaseViewModel

    /// <inheritdoc />
    public override void NotifyPropertyChanged([CallerMemberName] string? propertyName = null) {
      // The base raises the change first; each case below then raises the properties derived from
      // the changed one.
      base.NotifyPropertyChanged(propertyName);
      switch (propertyName) {
        case nameof(EditMode):
          NotifyPropertyChanged(new string[] {
            nameof(IsClientReady),
          });
          break;
        // SiteName and both client kind checks read the client, so they change with it.
        case nameof(Client):
          NotifyPropertyChanged(new string[] {
            nameof(SiteName),
            nameof(IsCloudClient),
            nameof(IsDataCenterClient),
          });
          break;
        case nameof(IsDataCenterClient):
        case nameof(IsCloudClient):
          NotifyPropertyChanged(new string[] {
            nameof(IsSearchFilterTypesVisible),
            nameof(IsSearchFilterTypesEnabled),
            nameof(IsSearchFilterStarredEnabled),
            nameof(IsSearchFilterFromProjectEnabled),
            nameof(IsSearchFilterOwnedByOthersEnabled),
            nameof(IsSearchFilterOwnedByMeEnabled),
            nameof(IsSearchFilterStarred),
            nameof(IsSearchFilterFromProject),
            nameof(IsSearchFilterOwnedByOthers),
            nameof(IsSearchFilterOwnedByMe),
          });
          break;
        case nameof(Queries):
          NotifyPropertyChanged(new string[] {
            nameof(HasQueries),
            nameof(IsClientReady),
          });
          break;
        // Every property that depends on the selected query or on its snapshot is raised again.
        case nameof(CurrentQuery):
          NotifyPropertyChanged(new string[] {
            nameof(CurrentQuerySavedCopy),
            nameof(IsCurrentQueryNew),
            nameof(HasCurrentQuery),
            nameof(HadFieldParameters),
            nameof(IsClientReady),
          });
          break;
        case nameof(HasCurrentQuery):
          NotifyPropertyChanged(new string[] {
            nameof(IsSearchFilterStarred),
            nameof(IsSearchFilterFromProject),
            nameof(IsSearchFilterOwnedByOthers),
            nameof(IsSearchFilterOwnedByMe),
            nameof(IsGroupByFieldChoiceEnabled),
          });
          break;
        case nameof(FieldMappings):
          NotifyPropertyChanged(new string[] {
            nameof(FieldMappingsQuickFilterText),
          });
          break;
        case nameof(FieldMappingsQuickFilterText):
          NotifyPropertyChanged(new string[] {
            nameof(FieldMappingsFiltered),
          });
          break;
        case nameof(IsSearchFilterStarred):
        case nameof(IsSearchFilterFromProject):
        case nameof(IsSearchFilterOwnedByOthers):
        case nameof(IsSearchFilterOwnedByMe):
          NotifyPropertyChanged(new string[] {
            nameof(HasSearchFilterParameters),
          });
          break;
        case nameof(HasSearchFilterParameters):
          NotifyPropertyChanged(new string[] {
            nameof(HasFieldParameters),
          });
          break;
        case nameof(HasFieldParameters):
          NotifyPropertyChanged(new string[] {
            nameof(HasFieldMappings),
          });
          break;
        case nameof(IsClientReady):
          NotifyPropertyChanged(new string[] {
            nameof(IsQueryListReady),
          });
          break;
        // The enabled flags and IsClientReady all include !IsBusy.
        case nameof(IsBusy):
          NotifyPropertyChanged(new string[] {
            nameof(IsSearchFilterTypesEnabled),
            nameof(IsSearchFilterStarredEnabled),
            nameof(IsSearchFilterFromProjectEnabled),
            nameof(IsSearchFilterOwnedByOthersEnabled),
            nameof(IsSearchFilterOwnedByMeEnabled),
            nameof(HasFieldMappings),
            nameof(IsClientReady),
          });
          break;
        case nameof(HasFieldMappings):
          NotifyPropertyChanged(new string[] {
            nameof(HasSelectedFieldMappings),
          });
          break;
        case nameof(IsSearchFilterTypesVisible):
          NotifyPropertyChanged(new string[] {
            nameof(SelectFilterLabelText),
          });
          break;
        default:
          break;
      }
      // Every notification also asks for a command state requery on the next idle pass.
      m_invalidateCommandsState = true;
    }

    #endregion

    #region Connection

    private static IEnumerable<SearchFilterType> BuildSearchFilterTypes() {
      // Enum.GetValues yields declaration order, and each value is looked up in Names.
      return Enum.GetValues(typeof(JiraQueryFilterType)).Cast<JiraQueryFilterType>().Select(ft => new SearchFilterType {
        FilterType = ft,
        Name = SearchFilterType.Names[ft]
      });
    }

    private void SubscribeQueryEvents() {
      var query = CurrentQuery;
      if (query == null) {
        return;
      }
      // Handlers go on the query itself and on its Filter and Options objects;
      // UnsubscribeQueryEvents must run on the same CurrentQuery before it changes, as the
      // CurrentQuery setter does.
      query.PropertyChanged += OnCurrentQueryPropetyChanged;
      query.Filter.PropertyChanged += OnCurrentQueryFilterPropetyChanged;
      query.Options.PropertyChanged += OnCurrentQueryOptionsPropetyChanged;
    }

    private void UnsubscribeQueryEvents() {
      var query = CurrentQuery;
      if (query == null) {
        return;
      }
      query.PropertyChanged -= OnCurrentQueryPropetyChanged;
      query.Filter.PropertyChanged -= OnCurrentQueryFilterPropetyChanged;
      query.Options.PropertyChanged -= OnCurrentQueryOptionsPropetyChanged;
    }

    private void SubscribeFieldMappingEvents() {
      if (FieldMappings == null) {
        return;
      }
      // Each row of the current collection gets the same handler.
      FieldMappings.ForEach(f => f.PropertyChanged += OnFieldMappingPropertyChanged);
    }

    private void UnsubscribeFieldMappingEvents() {
      if (FieldMappings == null) {
        return;
      }
      FieldMappings.ForEach(f => f.PropertyChanged -= OnFieldMappingPropertyChanged);
    }

    private void SubscribeDialogServiceEvents() {
      if (m_dialogService == null) {
        return;
      }
      // OnIdle is the only place where postponed loads and command requeries happen.
      m_dialogService.Idle += OnIdle;
    }

    private void UnsubscribeDialogServiceEvents() {
      if (m_dialogService == null) {
        return;
      }
      m_dialogService.Idle -= OnIdle;
    }

    /// <summary>
    /// Loads the lookup lists a query needs, then its filters. Teams and groups are fetched only
    /// when empty or when forceClean is set; owners and projects are fetched only for the filter
    /// type that uses them.
    /// </summary>
    private async Task LoadQueryFilterAsync(bool forceClean = false) {
      if (CurrentQuery == null) {
        // With no query the lists are cleared in place, bypassing the setters that would
        // dereference CurrentQuery.
        ResourceTeams.Clear();
        ResourceGroups.Clear();
        FilterOwners.Clear();
        Projects.Clear();
        Filters.Clear();
        GroupBy.Clear();
        return;
      }
      var query = CurrentQuery;
      // BeginAsyncTask and EndAsyncTask wrap the whole sequence; each loader also nests its own
      // pair.
      using (new RAIIGuard(BeginAsyncTask, EndAsyncTask)) {
        if (forceClean || !ResourceTeams.Any()) {
          await LoadResourceTeams();
        }
        if (forceClean || !ResourceGroups.Any()) {
          await LoadResourceGroups();
        }
        // A query without a resource group gets the first group by name.
        if (ResourceGroups.Any() && string.IsNullOrEmpty(query.Options.ResourceGroupId)) {
          query.Options.ResourceGroupId = ResourceGroups.FirstOrDefault()!.Id;
        }
        // Owners are needed only for OwnedByOthers, and are loaded once unless forceClean is set.
        if (forceClean || (query.Filter.FilterType == JiraQueryFilterType.OwnedByOthers && !FilterOwners.Any())) {
          await LoadFilterOwnersAsync();
        }
        if (forceClean || (query.Filter.FilterType == JiraQueryFilterType.ProjectFilter && !Projects.Any())) {
          await LoadProjectsAsync();
        }
        // Filters are always reloaded, since they depend on the current type, project and owner.
        await LoadSelectedFiltersAsync();
      }
    }

    private async Task LoadQueryFieldMappingsAsync() {
      // Skips the call if a build is already in progress.
      if (m_isLoadFields) {
        return;
      }
      using (new RAIIGuard(() => m_isLoadFields = true, () => m_isLoadFields = false)) {
        using (new RAIIGuard(BeginAsyncTask, EndAsyncTask)) {
          // Field descriptions are fetched once and reused until a fetch returns a non-empty list;
          // BuildMappings then rebuilds the rows without resetting them.
          if (!(m_allFieldDescriptions?.Any() ?? false)) {
            m_allFieldDescriptions = await m_client!.LoadAllFieldDescriptionsAsync();
          }
          BuildMappings(false);
        }
      }
    }

    private async Task LoadResourceTeams() {
      if (m_isLoadResourceTeams) {
        return;
      }
      using (new RAIIGuard(() => m_isLoadResourceTeams = true, () => m_isLoadResourceTeams = false)) {
        using (new RAIIGuard(BeginAsyncTask, EndAsyncTask)) {
          // The result is sorted by name; a null result becomes an empty list, and through the
          // setter that clears the selected team id.
          var items = await m_client!.LoadTeamsAsync();
          if (items != null) {
            items = items.OrderBy(p => p.Name);
          }
          ResourceTeams = new ObservableCollection<JiraItem>(items ?? Enumerable.Empty<JiraItem>());
        }
      }
    }

    private async Task LoadResourceGroups() {
      if (m_isLoadResourceGroups) {
        return;
      }
      using (new RAIIGuard(() => m_isLoadResourceGroups = true, () => m_isLoadResourceGroups = false)) {
        using (new RAIIGuard(BeginAsyncTask, EndAsyncTask)) {
          var items = await m_client!.LoadGroupsAsync();
          if (items != null) {
            items = items.OrderBy(p => p.Name);
          }
          ResourceGroups = new ObservableCollection<JiraItem>(items ?? Enumerable.Empty<JiraItem>());
        }
      }
    }

    private async Task LoadFilterOwnersAsync() {
      if (m_isLoadFilterOwners) {
        return;
      }
      using (new RAIIGuard(() => m_isLoadFilterOwners = true, () => m_isLoadFilterOwners = false)) {
        using (new RAIIGuard(BeginAsyncTask, EndAsyncTask)) {
          var users = await m_client!.LoadUsersAsync("", "", "", "", true);
          if (users != null) {
            users = users.OrderBy(u => u.Name);
          }
          FilterOwners = new ObservableCollection<JiraAccount>(users ?? Enumerable.Empty<JiraAccount>());
        }
      }
    }

    private async Task LoadProjectsAsync() {
      if (m_isLoadProjects) {
        return;
      }
      using (new RAIIGuard(() => m_isLoadProjects = true, () => m_isLoadProjects = false)) {
        using (new RAIIGuard(BeginAsyncTask, EndAsyncTask)) {
          var items = await m_client!.LoadProjectsAsync();
          if (items != null) {
            items = items.OrderBy(p => p.Name);
          }
          Projects = new ObservableCollection<JiraItem>(items ?? Enumerable.Empty<JiraItem>());
        }
      }
    }

    private async Task LoadSelectedFiltersAsync() {
      if (m_isLoadFilters) {
        return;
      }
      using (new RAIIGuard(() => m_isLoadFilters = true, () => m_isLoadFilters = false)) {
        using (new RAIIGuard(BeginAsyncTask, EndAsyncTask)) {
          IEnumerable<JiraItem>? filters = null;
          // Filters are fetched only when the type's parameters are complete; otherwise Filters
          // becomes empty, which clears FilterId through the setter.
          if (HasSearchFilterParameters) {
            switch (CurrentQuery!.Filter.FilterType) {
              case JiraQueryFilterType.Starred:
                filters = await m_client!.LoadStarredFiltersAsync();
                break;
              case JiraQueryFilterType.ProjectFilter:
                var projectId = CurrentQuery!.Filter.ProjectId;
                filters = await m_client!.LoadProjectFiltersAsync(projectId);
                break;
              case JiraQueryFilterType.OwnedByOthers:
                var ownerId = CurrentQuery!.Filter.OwnerId;
                filters = await m_client!.LoadOwnedFiltersAsync(ownerId);
                break;
              case JiraQueryFilterType.OwnedByMe:
                filters = await m_client!.LoadOwnedByMeFiltersAsync();
                break;
              default:
                break;
            }
            if (filters != null) {
              filters = filters.OrderBy(f => f.Name);
            }
          }
          Filters = new ObservableCollection<JiraItem>(filters ?? Enumerable.Empty<JiraItem>());
        }
      }
    }

    private void SaveCurrentQueryWorkCopy(bool confirmChangeSaving = true) {
      var query = CurrentQuery;
      if (query == null) {
        return;
      }
      // Mappings are rewritten from the rows marked IsMapped before the comparison, so mapping
      // edits count as query changes.
      query.Mappings = new ObservableCollection<JiraQueryFieldMapping>(FieldMappings
          .Where(f => f.IsMapped).Select(f => new JiraQueryFieldMapping { FieldId = f.FieldId, TopicField = f.TopicField }));
      var discardQueryChanges = false;
      // The query is compared with its snapshot via EqualsAsJsonObject; a new query never counts
      // as changed.
      var isQueryChanged = !IsCurrentQueryNew && !CurrentQuerySavedCopy.EqualsAsJsonObject<JiraQuery>(query);
      if (isQueryChanged && confirmChangeSaving) {
        // Without a dialog service discardQueryChanges stays false, so changes are kept.
        if (DialogService != null) {
          discardQueryChanges = !DialogService.ShowConfirmationWindow(UiResources.JiraSaveModifiedQuery,
            string.Format(UiResources.JiraSaveModifiedQueryDetailsFormat, query.Name), UiResources.SaveCommand);
        }
        if (discardQueryChanges) {
          // Declining the prompt restores the query from its snapshot; it then counts as unchanged
          // and keeps its id.
          query.SetFromAsJsonObject(CurrentQuerySavedCopy);
        }
      }
      if (isQueryChanged && !discardQueryChanges) {
        // A changed query that is kept gets a new id from RenewId.
        query.RenewId();
      }
    }

    private void SaveQueries() {
      // Replaces the client's list with the working list, including added, deleted and renamed
      // queries.
      Client!.Queries = Queries.ToList();
    }

    #endregion

    #region Import mapping

    /// <summary>
    /// Rebuilds GroupBy and FieldMappings for the current query; without field parameters both end
    /// up empty. The GroupBy and FieldMappings setters then re-check the selected group-by id and
    /// resubscribe the rows.
    /// </summary>
    private void BuildMappings(bool forceResetToDefault) {
      var groupBy = new List<GroupByFieldDescription>();
      var fieldMappings = new List<JiraQueryFieldMappingViewModel>();
      if (HasFieldParameters) {
        var query = CurrentQuery!;
        // The query's stored mappings win over the defaults when it has any, or when it is not new
        // and already had a filter chosen. In that case an empty list means nothing is mapped,
        // rather than use the defaults. forceResetToDefault always picks the defaults.
        var hasQueryMapping = !forceResetToDefault && (query.Mappings.Any() || (!IsCurrentQueryNew && HadFieldParameters));
        // Only mappable fields become rows, and only those that can group become group-by entries.
        var mappableFields = m_allFieldDescriptions!.Where(f => f.CanBeMapped).ToList();
        groupBy.AddRange(mappableFields.Where(f => f.CanGroupBy)
            .Select(f => {
              var groupByField = new GroupByFieldDescription {
                Category = f.IsGroupSuggested ? UiResources.JiraSuggestedGroupLabel : UiResources.JiraOthersGroupLabel
              };
              groupByField.SetFromAsJsonObject<JiraFieldDescription>(f);
              return groupByField;
            }));
        // Suggested fields come first by GroupSuggestedOrder, then by name; the others follow by
        // name. Example: suggested orders 2 and 1 put the order-1 field first.
        groupBy.Sort((g1, g2) => {
          var g1Suggested = g1.IsGroupSuggested;
          var g2rSuggested = g2.IsGroupSuggested;
          var result = 0;
          if (g1Suggested && g2rSuggested) {
            result = g1.GroupSuggestedOrder - g2.GroupSuggestedOrder;
            if (result == 0) {
              result = g1.Name.CompareTo(g2.Name);
            }
          }
          else if (g1Suggested || g2rSuggested) {
            result = g1Suggested ? -1 : 1;
          }
          else {
            result = g1.Name.CompareTo(g2.Name);
          }
          return result;
        });
        fieldMappings = mappableFields.Select(fieldDsc => {
          var fieldMapping = new JiraQueryFieldMappingViewModel {
            IsMapped = fieldDsc.IsMappedByDefault,
            FieldId = fieldDsc.Id,
            Name = fieldDsc.Name,
            TopicField = fieldDsc.TopicFieldDefault,
            TopicFieldOptions = fieldDsc.TopicFieldOptionsDefault,
          };
          if (hasQueryMapping) {
            fieldMapping.IsMapped = false;
            var queryMapping = query.Mappings.FirstOrDefault(m => m.FieldId == fieldDsc.Id);
            if (queryMapping != null) {
              fieldMapping.IsMapped = true;
              // A stored topic field is restored only if it is still one of the options; otherwise
              // the default stays.
              if (fieldMapping.TopicFieldOptions.Contains(queryMapping.TopicField)) {
                fieldMapping.TopicField = queryMapping.TopicField;
              }
            }
          }
          return fieldMapping;
        }).ToList();
        // Mapped rows come first. Within the same state, default-mapped fields come first by
        // MappedByDefaultOrder, and the rest follow by name.
        fieldMappings.Sort((f1, f2) => {
          var f1Mapped = f1.IsMapped;
          var f2Mapped = f2.IsMapped;
          var result = 0;
          if (f1Mapped != f2Mapped) {
            result = f1Mapped ? -1 : 1;
          }
          else {
            // First cannot fail here, because every row was built from mappableFields.
            var f1FieldDsc = mappableFields.First(nf => nf.Id == f1.FieldId);
            var f2FieldDsc = mappableFields.First(nf => nf.Id == f2.FieldId);
            var f1Default = f1FieldDsc.IsMappedByDefault;
            var f2Default = f2FieldDsc.IsMappedByDefault;

            if (f1Default && f2Default) {
              result = f1FieldDsc.MappedByDefaultOrder - f2FieldDsc.MappedByDefaultOrder;
            }
            else if (f1Default || f2Default) {
              result = f1Default ? -1 : 1;
            }
            else {
              result = f1.Name.CompareTo(f2.Name);
            }
          }
          return result;
        });
      }
      // Assigning new collections runs the setters, which re-check the selected group-by id and
      // move row handlers.
      GroupBy = new ObservableCollection<GroupByFieldDescription>(groupBy);
      FieldMappings = new ObservableCollection<JiraQueryFieldMappingViewModel>(fieldMappings);
      HadFieldParameters = HasFieldParameters;
    }

    #endregion
  }
}
