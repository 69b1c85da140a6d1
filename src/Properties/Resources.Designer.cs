namespace Elnerex.Wildcat.RestClient.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Elnerex.Wildcat.RestClient.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AddFolderCommand {
            get {
                return ResourceManager.GetString("AddFolderCommand", resourceCulture);
            }
        }
        
        internal static string AllFilesLabel {
            get {
                return ResourceManager.GetString("AllFilesLabel", resourceCulture);
            }
        }
        
        internal static string AutoMountMessage {
            get {
                return ResourceManager.GetString("AutoMountMessage", resourceCulture);
            }
        }
        
        internal static string BoxServiceName {
            get {
                return ResourceManager.GetString("BoxServiceName", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap BoxSmall {
            get {
                object obj = ResourceManager.GetObject("BoxSmall", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string BrowseError {
            get {
                return ResourceManager.GetString("BrowseError", resourceCulture);
            }
        }
        
        internal static string BrowseFailed {
            get {
                return ResourceManager.GetString("BrowseFailed", resourceCulture);
            }
        }
        
        internal static string BrowseLinkTitle {
            get {
                return ResourceManager.GetString("BrowseLinkTitle", resourceCulture);
            }
        }
        
        internal static string BrowseOpenTitle {
            get {
                return ResourceManager.GetString("BrowseOpenTitle", resourceCulture);
            }
        }
        
        internal static string BrowseSaveFailed {
            get {
                return ResourceManager.GetString("BrowseSaveFailed", resourceCulture);
            }
        }
        
        internal static string BrowseSaveTitle {
            get {
                return ResourceManager.GetString("BrowseSaveTitle", resourceCulture);
            }
        }
        
        internal static string BusinessDrive {
            get {
                return ResourceManager.GetString("BusinessDrive", resourceCulture);
            }
        }
        
        internal static string CancelCommand {
            get {
                return ResourceManager.GetString("CancelCommand", resourceCulture);
            }
        }
        
        internal static string ChooseFilter {
            get {
                return ResourceManager.GetString("ChooseFilter", resourceCulture);
            }
        }
        
        internal static string ChooseIssueType {
            get {
                return ResourceManager.GetString("ChooseIssueType", resourceCulture);
            }
        }
        
        internal static string ChooseProject {
            get {
                return ResourceManager.GetString("ChooseProject", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap CreateFolder {
            get {
                object obj = ResourceManager.GetObject("CreateFolder", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap CreateFolder_hires {
            get {
                object obj = ResourceManager.GetObject("CreateFolder_hires", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string CreateWarning {
            get {
                return ResourceManager.GetString("CreateWarning", resourceCulture);
            }
        }
        
        internal static string DateColumn {
            get {
                return ResourceManager.GetString("DateColumn", resourceCulture);
            }
        }
        
        internal static string DeleteCommand {
            get {
                return ResourceManager.GetString("DeleteCommand", resourceCulture);
            }
        }
        
        internal static string DeleteMessage {
            get {
                return ResourceManager.GetString("DeleteMessage", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap Document {
            get {
                object obj = ResourceManager.GetObject("Document", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string DownloadWarning {
            get {
                return ResourceManager.GetString("DownloadWarning", resourceCulture);
            }
        }
        
        internal static string DropboxLoginComplete {
            get {
                return ResourceManager.GetString("DropboxLoginComplete", resourceCulture);
            }
        }
        
        internal static string DropboxServiceName {
            get {
                return ResourceManager.GetString("DropboxServiceName", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap DropboxSmall {
            get {
                object obj = ResourceManager.GetObject("DropboxSmall", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string ErrorAcessDenied {
            get {
                return ResourceManager.GetString("ErrorAcessDenied", resourceCulture);
            }
        }
        
        internal static string ErrorActivityLimitReached {
            get {
                return ResourceManager.GetString("ErrorActivityLimitReached", resourceCulture);
            }
        }
        
        internal static string ErrorAuthenticationCancelled {
            get {
                return ResourceManager.GetString("ErrorAuthenticationCancelled", resourceCulture);
            }
        }
        
        internal static string ErrorAuthenticationFailure {
            get {
                return ResourceManager.GetString("ErrorAuthenticationFailure", resourceCulture);
            }
        }
        
        internal static string ErrorCheckedOutByOtherUser {
            get {
                return ResourceManager.GetString("ErrorCheckedOutByOtherUser", resourceCulture);
            }
        }
        
        internal static string ErrorConflict {
            get {
                return ResourceManager.GetString("ErrorConflict", resourceCulture);
            }
        }
        
        internal static string ErrorCreateFolder {
            get {
                return ResourceManager.GetString("ErrorCreateFolder", resourceCulture);
            }
        }
        
        internal static string ErrorDeleteFile {
            get {
                return ResourceManager.GetString("ErrorDeleteFile", resourceCulture);
            }
        }
        
        internal static string ErrorDeleteFolder {
            get {
                return ResourceManager.GetString("ErrorDeleteFolder", resourceCulture);
            }
        }
        
        internal static string ErrorDuplicateName {
            get {
                return ResourceManager.GetString("ErrorDuplicateName", resourceCulture);
            }
        }
        
        internal static string ErrorEmailUnverified {
            get {
                return ResourceManager.GetString("ErrorEmailUnverified", resourceCulture);
            }
        }
        
        internal static string ErrorFormat {
            get {
                return ResourceManager.GetString("ErrorFormat", resourceCulture);
            }
        }
        
        internal static string ErrorGeneralException {
            get {
                return ResourceManager.GetString("ErrorGeneralException", resourceCulture);
            }
        }
        
        internal static string ErrorInvalidPath {
            get {
                return ResourceManager.GetString("ErrorInvalidPath", resourceCulture);
            }
        }
        
        internal static string ErrorInvalidRequest {
            get {
                return ResourceManager.GetString("ErrorInvalidRequest", resourceCulture);
            }
        }
        
        internal static string ErrorItemNotFound {
            get {
                return ResourceManager.GetString("ErrorItemNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorJiraAllResourcesConnected {
            get {
                return ResourceManager.GetString("ErrorJiraAllResourcesConnected", resourceCulture);
            }
        }
        
        internal static string ErrorJiraConnectFormat {
            get {
                return ResourceManager.GetString("ErrorJiraConnectFormat", resourceCulture);
            }
        }
        
        internal static string ErrorJiraInvalidLicense {
            get {
                return ResourceManager.GetString("ErrorJiraInvalidLicense", resourceCulture);
            }
        }
        
        internal static string ErrorJiraInvalidNonPriority {
            get {
                return ResourceManager.GetString("ErrorJiraInvalidNonPriority", resourceCulture);
            }
        }
        
        internal static string ErrorJiraInvalidPriorityValue {
            get {
                return ResourceManager.GetString("ErrorJiraInvalidPriorityValue", resourceCulture);
            }
        }
        
        internal static string ErrorJiraIssueData {
            get {
                return ResourceManager.GetString("ErrorJiraIssueData", resourceCulture);
            }
        }
        
        internal static string ErrorJiraNoAccessibleResources {
            get {
                return ResourceManager.GetString("ErrorJiraNoAccessibleResources", resourceCulture);
            }
        }
        
        internal static string ErrorJiraNoTransactionToStatusFormat {
            get {
                return ResourceManager.GetString("ErrorJiraNoTransactionToStatusFormat", resourceCulture);
            }
        }
        
        internal static string ErrorJiraQueryDuplicateName {
            get {
                return ResourceManager.GetString("ErrorJiraQueryDuplicateName", resourceCulture);
            }
        }
        
        internal static string ErrorJiraSignInGeneralError {
            get {
                return ResourceManager.GetString("ErrorJiraSignInGeneralError", resourceCulture);
            }
        }
        
        internal static string ErrorJiraSignInInvalidData {
            get {
                return ResourceManager.GetString("ErrorJiraSignInInvalidData", resourceCulture);
            }
        }
        
        internal static string ErrorJiraWrongResourceCredentialsFormat {
            get {
                return ResourceManager.GetString("ErrorJiraWrongResourceCredentialsFormat", resourceCulture);
            }
        }
        
        internal static string ErrorMaxFileSizeExceeded {
            get {
                return ResourceManager.GetString("ErrorMaxFileSizeExceeded", resourceCulture);
            }
        }
        
        internal static string ErrorMaxItemCountExceeded {
            get {
                return ResourceManager.GetString("ErrorMaxItemCountExceeded", resourceCulture);
            }
        }
        
        internal static string ErrorMountFolder {
            get {
                return ResourceManager.GetString("ErrorMountFolder", resourceCulture);
            }
        }
        
        internal static string ErrorNameAlreadyExists {
            get {
                return ResourceManager.GetString("ErrorNameAlreadyExists", resourceCulture);
            }
        }
        
        internal static string ErrorNotAllowed {
            get {
                return ResourceManager.GetString("ErrorNotAllowed", resourceCulture);
            }
        }
        
        internal static string ErrorNotSupported {
            get {
                return ResourceManager.GetString("ErrorNotSupported", resourceCulture);
            }
        }
        
        internal static string ErrorQuotaLimitReached {
            get {
                return ResourceManager.GetString("ErrorQuotaLimitReached", resourceCulture);
            }
        }
        
        internal static string ErrorRenameFile {
            get {
                return ResourceManager.GetString("ErrorRenameFile", resourceCulture);
            }
        }
        
        internal static string ErrorRenameFolder {
            get {
                return ResourceManager.GetString("ErrorRenameFolder", resourceCulture);
            }
        }
        
        internal static string ErrorServiceNotAvailable {
            get {
                return ResourceManager.GetString("ErrorServiceNotAvailable", resourceCulture);
            }
        }
        
        internal static string ErrorTimeout {
            get {
                return ResourceManager.GetString("ErrorTimeout", resourceCulture);
            }
        }
        
        internal static string ErrorUnauthenticated {
            get {
                return ResourceManager.GetString("ErrorUnauthenticated", resourceCulture);
            }
        }
        
        internal static string ErrorUploadSessionFailed {
            get {
                return ResourceManager.GetString("ErrorUploadSessionFailed", resourceCulture);
            }
        }
        
        internal static string FilenameLabel {
            get {
                return ResourceManager.GetString("FilenameLabel", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap Folder {
            get {
                object obj = ResourceManager.GetObject("Folder", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string GoogleDriveServiceName {
            get {
                return ResourceManager.GetString("GoogleDriveServiceName", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap GoogleDriveSmall {
            get {
                object obj = ResourceManager.GetObject("GoogleDriveSmall", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string GoogleLogInStatus {
            get {
                return ResourceManager.GetString("GoogleLogInStatus", resourceCulture);
            }
        }
        
        internal static string GroupLabel {
            get {
                return ResourceManager.GetString("GroupLabel", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap Home {
            get {
                object obj = ResourceManager.GetObject("Home", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Home_hires {
            get {
                object obj = ResourceManager.GetObject("Home_hires", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string HomeTooltip {
            get {
                return ResourceManager.GetString("HomeTooltip", resourceCulture);
            }
        }
        
        internal static string ImportCommand {
            get {
                return ResourceManager.GetString("ImportCommand", resourceCulture);
            }
        }
        
        internal static string JiraAddCloudConnectionCommand {
            get {
                return ResourceManager.GetString("JiraAddCloudConnectionCommand", resourceCulture);
            }
        }
        
        internal static string JiraAddDataCenterConnectionCommand {
            get {
                return ResourceManager.GetString("JiraAddDataCenterConnectionCommand", resourceCulture);
            }
        }
        
        internal static string JiraAllResourcesRadio {
            get {
                return ResourceManager.GetString("JiraAllResourcesRadio", resourceCulture);
            }
        }
        
        internal static string JiraAuthorizing {
            get {
                return ResourceManager.GetString("JiraAuthorizing", resourceCulture);
            }
        }
        
        internal static string JiraChooseTypeLabel {
            get {
                return ResourceManager.GetString("JiraChooseTypeLabel", resourceCulture);
            }
        }
        
        internal static string JiraClientIdLabel {
            get {
                return ResourceManager.GetString("JiraClientIdLabel", resourceCulture);
            }
        }
        
        internal static string JiraClientSecretLabel {
            get {
                return ResourceManager.GetString("JiraClientSecretLabel", resourceCulture);
            }
        }
        
        internal static string JiraConcatSalersText {
            get {
                return ResourceManager.GetString("JiraConcatSalersText", resourceCulture);
            }
        }
        
        internal static string JiraConnectionErrorLabel {
            get {
                return ResourceManager.GetString("JiraConnectionErrorLabel", resourceCulture);
            }
        }
        
        internal static string JiraCountPropertyName {
            get {
                return ResourceManager.GetString("JiraCountPropertyName", resourceCulture);
            }
        }
        
        internal static string JiraDeleteQueryDetailsFormat {
            get {
                return ResourceManager.GetString("JiraDeleteQueryDetailsFormat", resourceCulture);
            }
        }
        
        internal static string JiraDeleteQueryMessage {
            get {
                return ResourceManager.GetString("JiraDeleteQueryMessage", resourceCulture);
            }
        }
        
        internal static string JiraDeleteSiteDetailsFormat {
            get {
                return ResourceManager.GetString("JiraDeleteSiteDetailsFormat", resourceCulture);
            }
        }
        
        internal static string JiraDeleteSiteMessage {
            get {
                return ResourceManager.GetString("JiraDeleteSiteMessage", resourceCulture);
            }
        }
        
        internal static string JiraFieldsColumn {
            get {
                return ResourceManager.GetString("JiraFieldsColumn", resourceCulture);
            }
        }
        
        internal static string JiraFlatListLabel {
            get {
                return ResourceManager.GetString("JiraFlatListLabel", resourceCulture);
            }
        }
        
        internal static string JiraFromImportedIssuesRadio {
            get {
                return ResourceManager.GetString("JiraFromImportedIssuesRadio", resourceCulture);
            }
        }
        
        internal static string JiraFromSpecificGroupRadio {
            get {
                return ResourceManager.GetString("JiraFromSpecificGroupRadio", resourceCulture);
            }
        }
        
        internal static string JiraGroupResultLabel {
            get {
                return ResourceManager.GetString("JiraGroupResultLabel", resourceCulture);
            }
        }
        
        internal static string JiraHierarchicalListLabel {
            get {
                return ResourceManager.GetString("JiraHierarchicalListLabel", resourceCulture);
            }
        }
        
        internal static string JiraImportColumn {
            get {
                return ResourceManager.GetString("JiraImportColumn", resourceCulture);
            }
        }
        
        internal static string JiraImportConfigurationLabel {
            get {
                return ResourceManager.GetString("JiraImportConfigurationLabel", resourceCulture);
            }
        }

        internal static string JiraImportFromLabel {
            get {
                return ResourceManager.GetString("JiraImportFromLabel", resourceCulture);
            }
        }
        
        internal static string JiraImportOptionsLabel {
            get {
                return ResourceManager.GetString("JiraImportOptionsLabel", resourceCulture);
            }
        }
        
        internal static string JiraImportResourcesLabel {
            get {
                return ResourceManager.GetString("JiraImportResourcesLabel", resourceCulture);
            }
        }
        
        internal static string JiraImportTitle {
            get {
                return ResourceManager.GetString("JiraImportTitle", resourceCulture);
            }
        }
        
        internal static string JiraIssueKeyNameFormat {
            get {
                return ResourceManager.GetString("JiraIssueKeyNameFormat", resourceCulture);
            }
        }
        
        internal static string JiraListStyleLabel {
            get {
                return ResourceManager.GetString("JiraListStyleLabel", resourceCulture);
            }
        }
        
        internal static string JiraLoadingLabel {
            get {
                return ResourceManager.GetString("JiraLoadingLabel", resourceCulture);
            }
        }
        
        internal static string JiraNoDataDetailsLabel {
            get {
                return ResourceManager.GetString("JiraNoDataDetailsLabel", resourceCulture);
            }
        }
        
        internal static string JiraNoDataYetLabel {
            get {
                return ResourceManager.GetString("JiraNoDataYetLabel", resourceCulture);
            }
        }
        
        internal static string JiraNoneGroupName {
            get {
                return ResourceManager.GetString("JiraNoneGroupName", resourceCulture);
            }
        }
        
        internal static string JiraNoQueriesDetailsLabel {
            get {
                return ResourceManager.GetString("JiraNoQueriesDetailsLabel", resourceCulture);
            }
        }
        
        internal static string JiraNoQueriesYetLabel {
            get {
                return ResourceManager.GetString("JiraNoQueriesYetLabel", resourceCulture);
            }
        }
        
        internal static string JiraOthersGroupLabel {
            get {
                return ResourceManager.GetString("JiraOthersGroupLabel", resourceCulture);
            }
        }
        
        internal static string JiraOwnedByMeFilterType {
            get {
                return ResourceManager.GetString("JiraOwnedByMeFilterType", resourceCulture);
            }
        }
        
        internal static string JiraOwnedByOthersFilterType {
            get {
                return ResourceManager.GetString("JiraOwnedByOthersFilterType", resourceCulture);
            }
        }
        
        internal static string JiraProjectFilterType {
            get {
                return ResourceManager.GetString("JiraProjectFilterType", resourceCulture);
            }
        }
        
        internal static string JiraProjectLabel {
            get {
                return ResourceManager.GetString("JiraProjectLabel", resourceCulture);
            }
        }
        
        internal static string JiraQueryNameFormat {
            get {
                return ResourceManager.GetString("JiraQueryNameFormat", resourceCulture);
            }
        }
        
        internal static string JiraQueryNameLabel {
            get {
                return ResourceManager.GetString("JiraQueryNameLabel", resourceCulture);
            }
        }
        
        internal static string JiraQueryNameTitle {
            get {
                return ResourceManager.GetString("JiraQueryNameTitle", resourceCulture);
            }
        }
        
        internal static string JiraQueryRenameLabel {
            get {
                return ResourceManager.GetString("JiraQueryRenameLabel", resourceCulture);
            }
        }
        
        internal static string JiraResetConfigurationLabel {
            get {
                return ResourceManager.GetString("JiraResetConfigurationLabel", resourceCulture);
            }
        }
        
        internal static string JiraSaveModifiedQuery {
            get {
                return ResourceManager.GetString("JiraSaveModifiedQuery", resourceCulture);
            }
        }
        
        internal static string JiraSaveModifiedQueryDetailsFormat {
            get {
                return ResourceManager.GetString("JiraSaveModifiedQueryDetailsFormat", resourceCulture);
            }
        }
        
        internal static string JiraSearchFieldsPlaceholder {
            get {
                return ResourceManager.GetString("JiraSearchFieldsPlaceholder", resourceCulture);
            }
        }
        
        internal static string JiraSelectFilterLabel {
            get {
                return ResourceManager.GetString("JiraSelectFilterLabel", resourceCulture);
            }
        }
        
        internal static string JiraShowAsLinksRadio {
            get {
                return ResourceManager.GetString("JiraShowAsLinksRadio", resourceCulture);
            }
        }
        
        internal static string JiraShowAsRelationshipRadio {
            get {
                return ResourceManager.GetString("JiraShowAsRelationshipRadio", resourceCulture);
            }
        }
        
        internal static string JiraShowAsURLRadio {
            get {
                return ResourceManager.GetString("JiraShowAsURLRadio", resourceCulture);
            }
        }
        
        internal static string JiraShowCountDetailsLabel {
            get {
                return ResourceManager.GetString("JiraShowCountDetailsLabel", resourceCulture);
            }
        }
        
        internal static string JiraShowCountLabel {
            get {
                return ResourceManager.GetString("JiraShowCountLabel", resourceCulture);
            }
        }
        
        internal static string JiraShowLinkedIssuesLabel {
            get {
                return ResourceManager.GetString("JiraShowLinkedIssuesLabel", resourceCulture);
            }
        }
        
        internal static string JiraSignInTitle {
            get {
                return ResourceManager.GetString("JiraSignInTitle", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap JiraSite {
            get {
                object obj = ResourceManager.GetObject("JiraSite", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap JiraSiteBig {
            get {
                object obj = ResourceManager.GetObject("JiraSiteBig", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string JiraSiteListDetailsLabel {
            get {
                return ResourceManager.GetString("JiraSiteListDetailsLabel", resourceCulture);
            }
        }
        
        internal static string JiraSiteListLabel {
            get {
                return ResourceManager.GetString("JiraSiteListLabel", resourceCulture);
            }
        }
        
        internal static string JiraSiteNameLabel {
            get {
                return ResourceManager.GetString("JiraSiteNameLabel", resourceCulture);
            }
        }
        
        internal static string JiraSiteNameTitle {
            get {
                return ResourceManager.GetString("JiraSiteNameTitle", resourceCulture);
            }
        }
        
        internal static string JiraSitePathLabel {
            get {
                return ResourceManager.GetString("JiraSitePathLabel", resourceCulture);
            }
        }
        
        internal static string JiraSiteRenameLabel {
            get {
                return ResourceManager.GetString("JiraSiteRenameLabel", resourceCulture);
            }
        }
        
        internal static string JiraStarredFilterType {
            get {
                return ResourceManager.GetString("JiraStarredFilterType", resourceCulture);
            }
        }
        
        internal static string JiraSubscriptionRequiredText {
            get {
                return ResourceManager.GetString("JiraSubscriptionRequiredText", resourceCulture);
            }
        }
        
        internal static string JiraSubscriptionRequiredTitle {
            get {
                return ResourceManager.GetString("JiraSubscriptionRequiredTitle", resourceCulture);
            }
        }
        
        internal static string JiraSuggestedGroupLabel {
            get {
                return ResourceManager.GetString("JiraSuggestedGroupLabel", resourceCulture);
            }
        }
        
        internal static string JiraTitle {
            get {
                return ResourceManager.GetString("JiraTitle", resourceCulture);
            }
        }
        
        internal static string JiraTopicComments {
            get {
                return ResourceManager.GetString("JiraTopicComments", resourceCulture);
            }
        }
        
        internal static string JiraTopicDataColumn {
            get {
                return ResourceManager.GetString("JiraTopicDataColumn", resourceCulture);
            }
        }
        
        internal static string JiraTopicDueDate {
            get {
                return ResourceManager.GetString("JiraTopicDueDate", resourceCulture);
            }
        }
        
        internal static string JiraTopicHyperlink {
            get {
                return ResourceManager.GetString("JiraTopicHyperlink", resourceCulture);
            }
        }
        
        internal static string JiraTopicIcon {
            get {
                return ResourceManager.GetString("JiraTopicIcon", resourceCulture);
            }
        }
        
        internal static string JiraTopicNotes {
            get {
                return ResourceManager.GetString("JiraTopicNotes", resourceCulture);
            }
        }
        
        internal static string JiraTopicPriority {
            get {
                return ResourceManager.GetString("JiraTopicPriority", resourceCulture);
            }
        }
        
        internal static string JiraTopicPropertyDate {
            get {
                return ResourceManager.GetString("JiraTopicPropertyDate", resourceCulture);
            }
        }
        
        internal static string JiraTopicPropertyDateTime {
            get {
                return ResourceManager.GetString("JiraTopicPropertyDateTime", resourceCulture);
            }
        }
        
        internal static string JiraTopicPropertyNumber {
            get {
                return ResourceManager.GetString("JiraTopicPropertyNumber", resourceCulture);
            }
        }
        
        internal static string JiraTopicPropertyText {
            get {
                return ResourceManager.GetString("JiraTopicPropertyText", resourceCulture);
            }
        }
        
        internal static string JiraTopicResource {
            get {
                return ResourceManager.GetString("JiraTopicResource", resourceCulture);
            }
        }
        
        internal static string JiraTopicStartDate {
            get {
                return ResourceManager.GetString("JiraTopicStartDate", resourceCulture);
            }
        }
        
        internal static string JiraTopicTag {
            get {
                return ResourceManager.GetString("JiraTopicTag", resourceCulture);
            }
        }
        
        internal static string JiraTopicText {
            get {
                return ResourceManager.GetString("JiraTopicText", resourceCulture);
            }
        }
        
        internal static string JiraUserLabel {
            get {
                return ResourceManager.GetString("JiraUserLabel", resourceCulture);
            }
        }
        
        internal static string JiraViewFilterInJiraTooltip {
            get {
                return ResourceManager.GetString("JiraViewFilterInJiraTooltip", resourceCulture);
            }
        }
        
        internal static string JiraViewPricingCommand {
            get {
                return ResourceManager.GetString("JiraViewPricingCommand", resourceCulture);
            }
        }
        
        internal static string LibraryDrive {
            get {
                return ResourceManager.GetString("LibraryDrive", resourceCulture);
            }
        }
        
        internal static string LoadingStatus {
            get {
                return ResourceManager.GetString("LoadingStatus", resourceCulture);
            }
        }
        
        internal static string LogInFailed {
            get {
                return ResourceManager.GetString("LogInFailed", resourceCulture);
            }
        }
        
        internal static string LogInStatus {
            get {
                return ResourceManager.GetString("LogInStatus", resourceCulture);
            }
        }
        
        internal static string LogOutFailed {
            get {
                return ResourceManager.GetString("LogOutFailed", resourceCulture);
            }
        }
        
        internal static string MessageBoxTitle {
            get {
                return ResourceManager.GetString("MessageBoxTitle", resourceCulture);
            }
        }
        
        internal static string ElnerexCloudServiceName {
            get {
                return ResourceManager.GetString("ElnerexCloudServiceName", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap ElnerexCloudSmall {
            get {
                object obj = ResourceManager.GetObject("ElnerexCloudSmall", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Mount {
            get {
                object obj = ResourceManager.GetObject("Mount", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string MountCommand {
            get {
                return ResourceManager.GetString("MountCommand", resourceCulture);
            }
        }
        
        internal static string MountTooltip {
            get {
                return ResourceManager.GetString("MountTooltip", resourceCulture);
            }
        }
        
        internal static string MyFilesDrive {
            get {
                return ResourceManager.GetString("MyFilesDrive", resourceCulture);
            }
        }
        
        internal static string NameColumn {
            get {
                return ResourceManager.GetString("NameColumn", resourceCulture);
            }
        }
        
        internal static string NewFolderName {
            get {
                return ResourceManager.GetString("NewFolderName", resourceCulture);
            }
        }
        
        internal static string NewFolderTooltip {
            get {
                return ResourceManager.GetString("NewFolderTooltip", resourceCulture);
            }
        }
        
        internal static string NewImportCommand {
            get {
                return ResourceManager.GetString("NewImportCommand", resourceCulture);
            }
        }
        
        internal static string NextCommand {
            get {
                return ResourceManager.GetString("NextCommand", resourceCulture);
            }
        }
        
        internal static string OkCommand {
            get {
                return ResourceManager.GetString("OkCommand", resourceCulture);
            }
        }
        
        internal static string OneDriveProgressInititializing {
            get {
                return ResourceManager.GetString("OneDriveProgressInititializing", resourceCulture);
            }
        }
        
        internal static string OneDriveProgressUninitializing {
            get {
                return ResourceManager.GetString("OneDriveProgressUninitializing", resourceCulture);
            }
        }
        
        internal static string OneDriveServiceName {
            get {
                return ResourceManager.GetString("OneDriveServiceName", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap OneDriveSmall {
            get {
                object obj = ResourceManager.GetObject("OneDriveSmall", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string OpenLabel {
            get {
                return ResourceManager.GetString("OpenLabel", resourceCulture);
            }
        }
        
        internal static string OwnerColumn {
            get {
                return ResourceManager.GetString("OwnerColumn", resourceCulture);
            }
        }
        
        internal static string PreservationHoldLibrary {
            get {
                return ResourceManager.GetString("PreservationHoldLibrary", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap Refresh {
            get {
                object obj = ResourceManager.GetObject("Refresh", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Refresh_hires {
            get {
                object obj = ResourceManager.GetObject("Refresh_hires", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string RefreshTooltip {
            get {
                return ResourceManager.GetString("RefreshTooltip", resourceCulture);
            }
        }
        
        internal static string RenameCommand {
            get {
                return ResourceManager.GetString("RenameCommand", resourceCulture);
            }
        }
        
        internal static string SaveCommand {
            get {
                return ResourceManager.GetString("SaveCommand", resourceCulture);
            }
        }
        
        internal static string SaveConflictWarning {
            get {
                return ResourceManager.GetString("SaveConflictWarning", resourceCulture);
            }
        }
        
        internal static string SaveLabel {
            get {
                return ResourceManager.GetString("SaveLabel", resourceCulture);
            }
        }
        
        internal static string SelectLabel {
            get {
                return ResourceManager.GetString("SelectLabel", resourceCulture);
            }
        }
        
        internal static string ShareCommand {
            get {
                return ResourceManager.GetString("ShareCommand", resourceCulture);
            }
        }
        
        internal static string SharedWithMe {
            get {
                return ResourceManager.GetString("SharedWithMe", resourceCulture);
            }
        }
        
        internal static string ShareFolderName {
            get {
                return ResourceManager.GetString("ShareFolderName", resourceCulture);
            }
        }
        
        internal static string ShareLabel {
            get {
                return ResourceManager.GetString("ShareLabel", resourceCulture);
            }
        }
        
        internal static string SharePointServiceName {
            get {
                return ResourceManager.GetString("SharePointServiceName", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SharePointSmall {
            get {
                object obj = ResourceManager.GetObject("SharePointSmall", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string Sharing {
            get {
                return ResourceManager.GetString("Sharing", resourceCulture);
            }
        }
        
        internal static string SignOutLabel {
            get {
                return ResourceManager.GetString("SignOutLabel", resourceCulture);
            }
        }
        
        internal static string SizeBFormat {
            get {
                return ResourceManager.GetString("SizeBFormat", resourceCulture);
            }
        }
        
        internal static string SizeColumn {
            get {
                return ResourceManager.GetString("SizeColumn", resourceCulture);
            }
        }
        
        internal static string SizeGBFormat {
            get {
                return ResourceManager.GetString("SizeGBFormat", resourceCulture);
            }
        }
        
        internal static string SizeKBFormat {
            get {
                return ResourceManager.GetString("SizeKBFormat", resourceCulture);
            }
        }
        
        internal static string SizeMBFormat {
            get {
                return ResourceManager.GetString("SizeMBFormat", resourceCulture);
            }
        }
        
        internal static string SizeTBFormat {
            get {
                return ResourceManager.GetString("SizeTBFormat", resourceCulture);
            }
        }
        
        internal static string TeamDrives {
            get {
                return ResourceManager.GetString("TeamDrives", resourceCulture);
            }
        }
        
        internal static string TeamFolders {
            get {
                return ResourceManager.GetString("TeamFolders", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap Unmount {
            get {
                object obj = ResourceManager.GetObject("Unmount", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string UnmountCommand {
            get {
                return ResourceManager.GetString("UnmountCommand", resourceCulture);
            }
        }
        
        internal static string UnmountMessage {
            get {
                return ResourceManager.GetString("UnmountMessage", resourceCulture);
            }
        }
        
        internal static string UnmountTooltip {
            get {
                return ResourceManager.GetString("UnmountTooltip", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap Up {
            get {
                object obj = ResourceManager.GetObject("Up", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Up_hires {
            get {
                object obj = ResourceManager.GetObject("Up_hires", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string UploadWarning {
            get {
                return ResourceManager.GetString("UploadWarning", resourceCulture);
            }
        }
        
        internal static string UpTooltip {
            get {
                return ResourceManager.GetString("UpTooltip", resourceCulture);
            }
        }
        
        internal static string WaitLabel {
            get {
                return ResourceManager.GetString("WaitLabel", resourceCulture);
            }
        }
    }
}
