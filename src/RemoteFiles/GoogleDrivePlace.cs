/*
 * Connects the application's remote-file interfaces to Google Drive through the Drive API v3
 * client library, mapping Drive files, folders and shared drives to RemoteItem objects whose URLs
 * use the "mj-gdrive" scheme. InitAsync signs in through a modal OAuth dialog and then loads the
 * credential, the current user, the "My Drive" folder id and the shared-drive list; the other
 * members read these values. Each data method first awaits InitAsync and runs its Drive requests
 * under a retry policy for transient faults. Three virtual folders use fixed ids: "0" for the top
 * level, "1" for items shared with the user and "2" for the shared-drive list. OAuth tokens are
 * held in the nested PlaceTokenCache, which the host saves and restores as one JSON string through
 * TokenCache.
 */
using ExtremeParallel;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Http;
using Google.Apis.Json;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using Microsoft.Win32;
using Elnerex.IO.Log;
using Elnerex.IO.Utilities;
using Elnerex.Wildcat.RestClient.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// Implements the browse, file and error-handling place interfaces for one signed-in Drive
    /// account. After a successful InitAsync the instance holds session state: ClientCredential,
    /// CurrentUser, CurrentUserDiskId and m_sharedDrives. Logout and a failed InitAsync clear that
    /// state together.
    /// </summary>
    public class GoogleDrivePlace : IGoogleDriveRemoteFilePlace, IRemoteFilePlaceEx, IRemoteFilePlaceErrorHandling
    {
        /// <summary>
        /// Pairs a mapped RemoteItem with the Drive API object it was built from, a File or a
        /// Drive, kept in Extra. Virtual folders leave Extra null. FillItemInfoAsync walks the
        /// parent chain from the File in Extra, and GetFolderBriefItemsAsync defers only items
        /// whose Extra is set.
        /// </summary>
        private class RemotePair
        {
            public RemoteItem Item { get; set; }
            public object Extra { get; set; }
        }
        /// <summary>
        /// Raised after InitAsync succeeds, after Logout, and when the token store changes. Hosts
        /// can react by saving TokenCache again.
        /// </summary>
        public event EventHandler SessionChanged;
        /// <summary>
        /// Raised only by OpenFile and SaveFile, when the browse dialog closes signed out. It fires
        /// after all four remembered dialog locations have been cleared.
        /// </summary>
        public event EventHandler UiLoggedOut;

        public RemoteUser CurrentUser { get; set; }

        public string ClientId { get { return ClientSecrets.ClientId; } }
        /// <summary>
        /// Returned through EncodeField, so a missing secret comes back as an empty string and any
        /// other value comes back encoded with RemoteConstants.Entropy.
        /// </summary>
        public string ClientSecret { get { return EncodeField(ClientSecrets.ClientSecret); } }

        /// <summary>
        /// In-memory OAuth token store. The login dialog receives it as its data store, and
        /// TokenCache turns it to and from a JSON string. The constructor creates it before the
        /// TokenCache setter runs, because that setter calls Deserialize on it.
        /// </summary>
        private PlaceTokenCache AppTokenCache;
        public string TokenCache 
        { 
            // Returns the whole token dictionary as JSON, for the host to keep and later pass back
            // to the constructor.
            get { return AppTokenCache.Serialize(); } 
            // Private, so only the constructor and Logout change it. Logout sets an empty string,
            // which drops every stored token.
            private set { AppTokenCache.Deserialize(value); } 
        }

        public string TokenUri { get { return "https://accounts.google.com/o/oauth2/token"; } }
        public string RedirectUri { get { return "http://localhost"; } }

        public string AccessToken 
        { 
            get 
            { 
                // Reads the TokenResponse that the OAuth flow stored under AppName. Blocking on
                // Result does not wait here, because PlaceTokenCache.GetAsync always returns a
                // completed task. With no stored token the result is null and the property returns
                // an empty string.
                var token = AppTokenCache.GetAsync<TokenResponse>(AppName).Result; 
                return EncodeField(token?.AccessToken); 
            } 
        }
        public string RefreshToken 
        { 
            get 
            {
                // Same lookup as AccessToken. When there is no token or no refresh token,
                // EncodeField turns null into an empty string.
                var token = AppTokenCache.GetAsync<TokenResponse>(AppName).Result; 
                return EncodeField(token?.RefreshToken); 
            } 
        }

        /// <summary>
        /// Shared by ClientSecret, AccessToken and RefreshToken. Null and empty input both give an
        /// empty string and are never passed to the encoder. Any other value goes through
        /// EncodeSecureMmRegistryValue with RemoteConstants.Entropy.
        /// </summary>
        private string EncodeField(string field)
        {
            if (string.IsNullOrEmpty(field))
                return "";
            else
                return IO.Utilities.MmRegistryUtilities.EncodeSecureMmRegistryValue(field, RemoteConstants.Entropy);
        }

        /// <summary>
        /// Capability flags reported to callers. All are false, which matches the lock, check-out
        /// and version methods below that always return false or null.
        /// </summary>
        public bool IsLockSupported { get { return false; } }
        public bool IsManualLockSupported { get { return IsLockSupported; } }
        public bool IsCheckOutSupported { get { return false; } }
        public bool IsCheckOutRequired { get { return false; } }
        public bool IsOverrideSupported { get { return false; } }
        public bool IsDiscardCheckOutSupported { get { return false; } }
        public bool IsVersionSupported { get { return false; } }
        /// <summary>
        /// Passed as the concurrency argument when GetFolderBriefItemsAsync completes deferred
        /// items with ExtremeParallel.Parallel.ForEachAsync.
        /// </summary>
        public int MaxConcurrencyCount { get { return 2; } }

        private ClientSecrets ClientSecrets { get; set; }
        /// <summary>
        /// Set only when the login dialog returns OK. GetClient returns null while this is null, so
        /// every Drive request depends on a successful login.
        /// </summary>
        private UserCredential ClientCredential { get; set; }

        /// <summary>
        /// The real id of the user's "My Drive" folder, resolved from the "root" alias during
        /// InitAsync. It becomes the first child of the top level. FillItemInfoAsync and
        /// IsSharedWithMeItem compare against it to tell owned items from shared ones.
        /// </summary>
        private string CurrentUserDiskId { get; set; }

        private static string RootFolderName { get { return Resources.AllFilesLabel; } }
        private static string SharedWithMeName { get { return Resources.SharedWithMe; } }
        private static string SharedDrivesName { get { return Resources.TeamDrives; } }

        private int LoginProgressFormVisibilityDelay
        {
            // Zero when the token store is empty, so the login progress form appears at once for a
            // fresh sign-in. With cached tokens the form waits RemoteUIUtils.LoginVisibilityDelay
            // before it shows.
            get { return !AppTokenCache.IsEmpty ? RemoteUIUtils.LoginVisibilityDelay : 0; }
        }

        /// <summary>
        /// Raw item id of the virtual folder that lists shared drives. IsSharedDrive matches it
        /// only when the brief item has no disk part.
        /// </summary>
        public const string SharedDrivesId = "2";
        /// <summary>
        /// URL scheme passed to RemoteFileUtils.CreateUrl for every item URL this class builds.
        /// </summary>
        public const string SchemeName = "mj-gdrive";

        /// <summary>
        /// Wildcard for all 'My Drive' directories in Google Drive.
        /// </summary>
        private const string RootFolder = "root";
        /// <summary>
        /// Drive MIME type that marks folders. GetItemInfoAsync and GetItemInfo use it to choose
        /// between RemoteFolder and RemoteFile.
        /// </summary>
        private const string FolderMIME = "application/vnd.google-apps.folder";
        private const string MapMIME = "application/vnd.elnerex.mindmanager";
        /// <summary>
        /// Partial-response field list for file requests. The mapping code reads capabilities,
        /// owners, ownedByMe, lastModifyingUser, parents, size, md5Checksum and the times, so a
        /// field left out here reaches the mapper as null.
        /// </summary>
        private const string ItemFields = "id, name, mimeType, trashed, parents, version, createdTime, modifiedTime, md5Checksum, lastModifyingUser, owners, shared, ownedByMe, size, capabilities";
        /// <summary>
        /// Fields requested for shared drives. Because capabilities is included, drives returned by
        /// GetSharedDrivesList need no extra capabilities request in GetItemInfoAsync.
        /// </summary>
        private const string SharedDriveFields = "capabilities, id, name";
        /// <summary>
        /// Used as the application name on every DriveService and as the key under which the OAuth
        /// flow's TokenResponse is stored and read.
        /// </summary>
        private const string AppName = "Elnerex.MindManager";
        private const string c_serviceDisplayUrl = "https://drive.google.com";
        /// <summary>
        /// Extra characters that ValidatePathName replaces on top of the characters the operating
        /// system forbids in names.
        /// </summary>
        private static readonly char[] c_reservedSymbols = { '/', '\\', '*', '?' };
        /// <summary>
        /// Requests the full Drive scope, which covers reading, creating, updating and trashing the
        /// files handled here.
        /// </summary>
        private readonly string[] AppScopes = { DriveService.Scope.Drive };

        /// <summary>
        /// Makes InitAsync run the login only once until Logout. PlaceTokenCache also reads it, so
        /// token writes during the login do not raise SessionChanged.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// The open and save dialogs each remember their own last folder and path. Each is restored
        /// when its dialog opens again, and all four are cleared when a dialog reports sign-out.
        /// </summary>
        private RemoteItem m_lastOpenFolder;
        private RemoteItem m_lastSaveFolder;
        private List<Tuple<string, RemoteBase>> m_openPath;
        private List<Tuple<string, RemoteBase>> m_savePath;
        /// <summary>
        /// Shared drives loaded by InitAsync. It is null before login, after Logout and after a
        /// failed login. IsSharedDriveRoot, IsSharedDrivesItem and FillItemInfoAsync look drive ids
        /// up in it.
        /// </summary>
        private List<Google.Apis.Drive.v3.Data.Drive> m_sharedDrives;

        /// <summary>
        /// Character that ValidatePathName puts in place of each invalid or reserved character.
        /// </summary>
        const char c_replacementSymbol = '-';

        /// <summary>
        /// tokenCache is the JSON string produced earlier by the TokenCache getter. An empty value
        /// leaves the store empty, so the next InitAsync shows a full sign-in.
        /// </summary>
        public GoogleDrivePlace(string tokenCache)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Single requires exactly one embedded resource whose name ends with the
                // client-secrets file name. With none or with several it throws, and the catch
                // below only logs, leaving ClientSecrets and possibly AppTokenCache unset.
                var manifestFilename = asm.GetManifestResourceNames().Single(s => s.EndsWith("GoogleDrive.ClientSecrets.json"));
                using (var stream = asm.GetManifestResourceStream(manifestFilename))
                {
                    ClientSecrets = GoogleClientSecrets.FromStream(stream).Secrets;
                }

                AppTokenCache = new PlaceTokenCache(this);
                // Must follow the line above, because the TokenCache setter calls Deserialize on
                // AppTokenCache.
                TokenCache = tokenCache;
            }
            catch (Exception e)
            {
                ClientLogManager.LogExceptionAsError(e, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(GoogleDrivePlace)}");
            }
        }

        /// <summary>
        /// Returns at once when already initialized, without any request. Otherwise it shows the
        /// login dialog, then loads the user, the My Drive id and the shared drives in that order;
        /// all three need ClientCredential, which the dialog supplies. Any failure resets the
        /// session fields, is logged and is rethrown flattened, so a later call tries the login
        /// again.
        /// </summary>
        public virtual async Task<bool> InitAsync(IRemoteRequestHost host)
        {
            if (!isInitialized)
            {
                bool isValid = false;

                try
                {
                    using (var dlg = new GoogleDriveLoginForm(ClientSecrets, AppScopes, AppName, AppTokenCache, LoginProgressFormVisibilityDelay))
                    {
                        if (dlg.ShowDialog(host?.HostWindow) == DialogResult.OK)
                        {
                            ClientCredential = dlg.ClientCredential;
                        }
                        else
                        {
                            // A dialog closed without a captured error, for example one the user
                            // dismissed, is reported as an OperationCanceledException.
                            throw dlg.LoginException ?? new OperationCanceledException();
                        }
                    }

                    CurrentUser = await GetCurrentUserInfoAsync(host);

                    // One client serves both requests and is disposed before the session is marked
                    // valid.
                    using (var client = GetClient())
                    {
                        CurrentUserDiskId = await GetCurrentUserDiskIdAsync(client, host);
                        m_sharedDrives = await GetSharedDrivesList(client, host);
                    }

                    isValid = true;
                }
                catch (Exception ex)
                {
                    ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(InitAsync)}");
                    ClientCredential = null;
                    CurrentUser = null;
                    CurrentUserDiskId = null;
                    m_sharedDrives = null;
                    throw GoogleDriveErrorInfo.FlattenException(ex);
                }
                
                // Set only after every request above has succeeded. Until now, token writes from
                // the login did not raise SessionChanged, so this one event covers the whole
                // login.
                isInitialized = isValid;
                SessionChanged?.Invoke(this, EventArgs.Empty);
            }
            
            return isInitialized;
        }


        /// <summary>
        /// Password sign-in is not offered; this overload always returns false and never contacts
        /// the service.
        /// </summary>
        public bool Login(string domain, string username, string password, IRemoteRequestHost host)
        {
            // OAuth 2.0 publisher Services doesn't support login/password sign-in
            return false;
        }
        
        /// <summary>
        /// Synchronous wrapper over InitAsync. Application.DoEvents runs every 50 ms while it
        /// waits, so the thread's message loop keeps processing window messages, including the
        /// modal login dialog's. Failures are shown in a message box, not thrown, and the result is
        /// isInitialized.
        /// </summary>
        public bool Login(IRemoteRequestHost host)
        {
            try
            {
                var task = InitAsync(host);
                while (!task.Wait(50))
                {
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(Login)}");
                // Task.Wait wraps the failure in an AggregateException, so ex.Message is the
                // wrapper's message, and that is what GetErrorInfo turns into the shown
                // description.
                var info = GetErrorInfo(ex.Message);
                string msg = Resources.LogInFailed + "\n\n" + string.Format(Resources.ErrorFormat, info.Description);
                MessageBox.Show(msg, Resources.MessageBoxTitle);
            }

            return isInitialized;
        }

        /// <summary>
        /// Ends the session locally: it empties the token store through the TokenCache setter,
        /// clears every session field and raises SessionChanged. It sends no revoke request to the
        /// service.
        /// </summary>
        public virtual void Logout(IRemoteRequestHost host)
        {
            isInitialized = false;
            TokenCache = string.Empty;
            ClientCredential = null;
            CurrentUser = null;
            CurrentUserDiskId = null;
            m_sharedDrives = null;
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the browse dialog from the folder and path where the last successful open ended.
        /// It returns a RemoteFile with an empty id when the user cancels, when the dialog signs
        /// out or when an error occurs. Errors are logged and shown in a message box, never thrown.
        /// </summary>
        public virtual RemoteFile OpenFile(IRemoteRequestHost host, EmjOpenFileMode mode = EmjOpenFileMode.Open, List<string> fileExtensions = default)
        {
            RemoteFile file = new RemoteFile(string.Empty);

            try
            {
                // Converts the requested open mode into the browse dialog's type.
                var browseType = BrowseRemoteFileForm.ConvertToBrowseFormType(mode);

                using (var dlg = new BrowseRemoteFileForm(this, Resources.GoogleDriveServiceName, browseType, fileExtensions, "", "", "0")
                {
                    Icon = System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(Resources.GoogleDriveSmall).GetHicon()),
                    CurrentFolderInfo = m_lastOpenFolder,
                    CurrentPath = m_openPath
                })
                {
                    if (dlg.ShowDialog(host?.HostWindow) == DialogResult.OK)
                    {
                        // The location is stored only on OK, so a cancelled dialog reopens where
                        // the last successful one ended.
                        m_lastOpenFolder = dlg.CurrentFolderInfo;
                        m_openPath = dlg.CurrentPath;
                        file = dlg.SelectedFileInfo;
                    }
                    else if (dlg.IsSignedOut)
                    {
                        m_lastOpenFolder = null;
                        m_lastSaveFolder = null;
                        m_openPath = null;
                        m_savePath = null;
                        UiLoggedOut?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.BrowseFile");
                var info = GetErrorInfo(ex.Message);
                string msg = Resources.BrowseFailed + "\n\n" + string.Format(Resources.ErrorFormat, info.Description);
                MessageBox.Show(msg, Resources.MessageBoxTitle);
            }

            return file;
        }

        /// <summary>
        /// filename is both the suggested name and, on OK, the name the user chose. When
        /// selectedExistingFile is true the returned item is the file to replace. Otherwise it is
        /// the target folder, which the caller passes to CreateFileAsync with the name. On cancel
        /// or error it returns an item with an empty id.
        /// </summary>
        public virtual RemoteItem SaveFile(ref string filename, out bool selectedExistingFile, IRemoteRequestHost host = default, List<string> fileExtensions = default)
        {
            RemoteItem file = new RemoteItem(string.Empty);
            selectedExistingFile = false;

            try
            {
                // Unlike OpenFile, the save dialog is given the service's web address and the
                // suggested name.
                using (var dlg = new BrowseRemoteFileForm(this, Resources.GoogleDriveServiceName, BrowseRemoteFileForm.EmjBrowseFormType.Save, fileExtensions, filename, c_serviceDisplayUrl, "0")
                {
                    Icon = System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(Resources.GoogleDriveSmall).GetHicon()),
                    CurrentFolderInfo = m_lastSaveFolder,
                    CurrentPath = m_savePath
                })
                {
                    if (dlg.ShowDialog(host?.HostWindow) == DialogResult.OK)
                    {
                        m_lastSaveFolder = dlg.CurrentFolderInfo;
                        m_savePath = dlg.CurrentPath;
                        selectedExistingFile = dlg.IsReplacingFile;
                        if (selectedExistingFile)
                        {
                            file = dlg.SelectedFileInfo;
                        }
                        else
                        {
                            file = dlg.CurrentFolderInfo;
                        }
                        filename = dlg.Filename;
                    }
                    else if (dlg.IsSignedOut)
                    {
                        m_lastOpenFolder = null;
                        m_lastSaveFolder = null;
                        m_openPath = null;
                        m_savePath = null;
                        UiLoggedOut?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.BrowseSaveFile");
                var info = GetErrorInfo(ex.Message);
                string msg = Resources.BrowseSaveFailed + "\n\n" + string.Format(Resources.ErrorFormat, info.Description);
                MessageBox.Show(msg, Resources.MessageBoxTitle);
            }
            return file;
        }

        /// <summary>
        /// Sharing is not done here; the method returns without doing anything.
        /// </summary>
        public virtual void ShareFile(string fileId, IRemoteRequestHost host) { }

        //// IGoogleDriverRemoteFilePlace methods
        public void ManagePermissions(string fileId, IRemoteRequestHost host)
        {
            Process.Start(c_serviceDisplayUrl);

        }

        /// <summary>
        /// Asks the About endpoint for the user fields only. The permission id becomes the
        /// RemoteUser id, the email its Login and the display name its Name. It returns null when
        /// there is no credential, and host must not be null because its cancellation token is
        /// read.
        /// </summary>
        public virtual async Task<RemoteUser> GetCurrentUserInfoAsync(IRemoteRequestHost host)
        {
            RemoteUser remoteUser = null;
            try
            {
                using (var client = GetClient())
                {
                    if (client != null)
                    {
                        var request = client.About.Get();
                        request.Fields = "user";
                        var response = await request.ExecuteAsync(host.GetCancellationToken());
                        remoteUser = new RemoteUser(response.User.PermissionId) { Login = response.User.EmailAddress, Name = response.User.DisplayName };
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                // Cancellation is not logged. ThrowHttpClientTimeoutIfRequired receives the
                // exception and the host token, and if it returns, the original exception is
                // rethrown unchanged. Every async method below handles cancellation this way.
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(GetCurrentUserInfoAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }

            return remoteUser;
        }

        /// <summary>
        /// Resolves the "root" alias to the concrete id of the user's My Drive folder by requesting
        /// only the id field. It returns null when client is null or the response is null.
        /// </summary>
        public virtual async Task<string> GetCurrentUserDiskIdAsync(GoogleDriveService client, IRemoteRequestHost host)
        {
            string diskId = null;
            try
            {
                if (client != null)
                {
                    var request = client.Files.Get(RootFolder);
                    request.Fields = "id";
                    var response = await request.ExecuteAsync(host.GetCancellationToken());
                    if (response != null)
                    {
                        diskId = response.Id;
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(GetCurrentUserDiskIdAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }

            return diskId;
        }

        /// <summary>
        /// Lists one folder as fully mapped items, with folders first and then files, each in
        /// service order. folderId chooses one of four sources: the top level ("0" or empty) gives
        /// virtual entries; "2" gives the shared drives; "1" gives items shared with the user;
        /// anything else gives the non-trashed children of that raw id. It returns an empty list
        /// when InitAsync reports false.
        /// </summary>
        public virtual async Task<List<RemoteItem>> GetFolderItemsAsync(string folderId, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host)
        {
            var res = new List<RemoteItem>();
            try
            {
                if (await InitAsync(host))
                {
                    // Every data method awaits this after InitAsync, so the login dialog has
                    // already run before the Drive requests that follow.
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    using (var client = GetClient())
                    {
                        var folders = new List<RemoteItem>();
                        var files = new List<RemoteItem>();

                        var parentItem = new RemoteBriefItem(folderId);

                        // Example: folderId "0" yields up to three folders and no request for
                        // children. They are My Drive (fetched by CurrentUserDiskId), "Shared
                        // drives" (only when at least one drive is cached) and "Shared with me".
                        if (IsRoot(parentItem))
                        {
                            //=== User Root
                            var rootRemote = await GetItemInfoAsync(client, new RemoteBriefItem(CurrentUserDiskId),
                                requiredFields,
                                host.GetCancellationToken());

                            // My Drive is shown as a fixed entry: edit, rename and delete are
                            // switched off here whatever its Drive capabilities allow.
                            if (rootRemote.Item.Permissions != null)
                            {
                                rootRemote.Item.Permissions.CanEdit = false;
                                rootRemote.Item.Permissions.CanRename = false;
                                rootRemote.Item.Permissions.CanDelete = false;
                            }

                            folders.Add(rootRemote.Item);

                            //=== Shared Drives
                            if ((m_sharedDrives?.Count ?? 0) > 0)
                            {
                                var rootSharedDrives = await GetItemInfoAsync(client, SharedDrivesId,
                                    requiredFields,
                                    host.GetCancellationToken());
                                folders.Add(rootSharedDrives.Item);
                            }

                            //=== Shared With Me
                            var rootSharedWithMe = await GetItemInfoAsync(client, "1", 
                                requiredFields, 
                                host.GetCancellationToken());
                            folders.Add(rootSharedWithMe.Item);
                        }
                        else
                        {
                            //=== Root Shared Drives
                            if (IsSharedDrive(parentItem))
                            {
                                // The list is fetched again on every visit. If any fetched drive
                                // is missing from the cached list, the cache is replaced by this
                                // list, so IsSharedDriveRoot also recognises drives added since
                                // login.
                                var sharedDrives = await GetSharedDrivesList(client, host);
                                foreach (var info in sharedDrives)
                                {
                                    // обновляем информацию рутовых SharedDrives 
                                    if (m_sharedDrives.Find(drive => drive.Id == info.Id) is null)
                                    {
                                        m_sharedDrives = sharedDrives;
                                    }

                                    // Each drive is mapped from its Drive object. That overload
                                    // also requests the drive's root folder metadata, and its
                                    // capabilities when the list did not include them.
                                    var item = await GetItemInfoAsync(client, info,
                                        new RemoteBriefItem(info.Id), 
                                        requiredFields, 
                                        host.GetCancellationToken());
                                    folders.Add(item.Item);
                                }
                            }
                            else
                            {
                                //=== User Folder
                                FilesResource.ListRequest request;
                                FileList list;

                                if (IsSharedWithMe(parentItem))
                                {
                                    request = client.Files.List();
                                    request.Fields = $"nextPageToken, files({ItemFields})";
                                    // Items shared with the user have no common parent, so they
                                    // are found with the sharedWithMe query. Their brief items
                                    // carry only the item's own id, not a parent chain.
                                    request.Q = "(sharedWithMe=true) and (trashed=false)";

                                    list = await request.ExecuteAsync(host.GetCancellationToken());
                                    while (list != null)
                                    {
                                        foreach (var info in list.Files)
                                        {
                                            var item = await GetItemInfoAsync(client, info, new RemoteBriefItem(info.Id),
                                                requiredFields,
                                                host.GetCancellationToken());
                                            if (item.Item is RemoteFile)
                                                files.Add(item.Item);
                                            else
                                                folders.Add(item.Item);
                                        }

                                        // Paging: while the response carries NextPageToken, the
                                        // same request is sent again with that token; a response
                                        // without one ends the loop.
                                        if (list.NextPageToken != null)
                                        {
                                            request.PageToken = list.NextPageToken;
                                            list = await request.ExecuteAsync(host.GetCancellationToken());
                                        }
                                        else
                                        {
                                            list = null;
                                        }
                                    }
                                }
                                else
                                {
                                    //=== Internal Folder
                                    request = client.Files.List();
                                    request.Fields = $"nextPageToken, files({ItemFields})";
                                    // The parent id is escaped before it goes between the single
                                    // quotes of the query. Trashed children are left out.
                                    request.Q = $"('{EscapeQueryValue(parentItem.RawItemId)}' in parents) and (trashed=false)";
                                    // Both flags are needed for children of folders inside shared
                                    // drives to appear in the results.
                                    request.SupportsAllDrives = true;
                                    request.IncludeItemsFromAllDrives = true;

                                    list = await request.ExecuteAsync(host.GetCancellationToken());
                                    while (list != null)
                                    {
                                        foreach (var info in list.Files)
                                        {
                                            // The child's brief item is built from the parent's id
                                            // chain plus the child's id. For example, a parent
                                            // with Ids [A, B] and a child C give the URL for [A,
                                            // B, C].
                                            var ids = parentItem.Ids.ToList();
                                            ids.Add(info.Id);
                                            var url = RemoteFileUtils.CreateUrl(ids, SchemeName);
                                            var item = await GetItemInfoAsync(client, info, new RemoteBriefItem(url), 
                                                requiredFields,
                                                host.GetCancellationToken());
                                            if (item.Item is RemoteFile)
                                                files.Add(item.Item);
                                            else
                                                folders.Add(item.Item);
                                        }

                                        if (list.NextPageToken != null)
                                        {
                                            request.PageToken = list.NextPageToken;
                                            list = await request.ExecuteAsync(host.GetCancellationToken());
                                        }
                                        else
                                        {
                                            list = null;
                                        }
                                    }
                                }
                            }
                        }

                        // Folders are placed before files whatever order the service returned them
                        // in.
                        res.AddRange(folders);
                        res.AddRange(files);
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(GetFolderItemsAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }

            return res;
        }
        
        /// <summary>
        /// Walks the same four folder sources as GetFolderItemsAsync, but first maps each item with
        /// only Owner and Permissions. filterAction (null accepts all) selects items, and
        /// processAction receives each accepted item. When requiredFields asks for more than
        /// BriefInfo, items from Drive objects are completed afterwards in parallel, and
        /// processAction is called only after each one is completed.
        /// </summary>
        public virtual async Task<List<RemoteItem>> GetFolderBriefItemsAsync(RemoteItem folder, 
                RemoteItem.EmjFields requiredFields, 
                Func<RemoteBriefItem, bool> filterAction, 
                Action<RemoteItem> processAction, 
                IRemoteRequestHost host)
        {
            var res = new List<RemoteItem>();
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    // The using declaration keeps the client alive until the method ends. That is
                    // after the parallel loop, which still sends requests through it.
                    using var client = GetClient();
                    var folders = new List<RemoteItem>();
                    var files = new List<RemoteItem>();
                    var subTasks = new List<RemotePair>();

                    // additor
                    var additor = new Action<RemotePair>((item) =>
                    {
                        if (filterAction?.Invoke(item.Item) ?? true)
                        {
                            if (item.Item.Type == RemoteBriefItem.EmjType.Folder)
                                folders.Add(item.Item);
                            else if (item.Item.Type == RemoteBriefItem.EmjType.File)
                                files.Add(item.Item);

                            // An item is deferred only when fields beyond BriefInfo are wanted and
                            // it has a Drive object in Extra. Virtual folders have none, so they
                            // are always processed at once. Example: with BriefInfo alone, nothing
                            // is deferred and processAction runs inside the listing loop.
                            if (((requiredFields & ~RemoteItem.EmjFields.BriefInfo) != 0) && (item.Extra != null))
                            {
                                subTasks.Add(item);
                            }
                            else
                            {
                                processAction?.Invoke(item.Item);
                            }
                        }
                    });

                    if (IsRoot(folder))
                    {
                        //=== User Root
                        var rootRemote = await GetItemInfoAsync(client, new RemoteBriefItem(CurrentUserDiskId),
                            RemoteItem.EmjFields.Owner | RemoteItem.EmjFields.Permissions,
                            host.GetCancellationToken());
                        // Here only rename and delete are switched off for My Drive; unlike in
                        // GetFolderItemsAsync, its edit right is kept.
                        if (rootRemote.Item.Permissions != null)
                        {
                            rootRemote.Item.Permissions.CanRename = false;
                            rootRemote.Item.Permissions.CanDelete = false;
                        }
                        additor(rootRemote);

                        //=== Shared Drives
                        if ((m_sharedDrives?.Count ?? 0) > 0)
                        {
                            var rootSharedDrives = await GetItemInfoAsync(client, SharedDrivesId,
                                RemoteItem.EmjFields.Owner | RemoteItem.EmjFields.Permissions,
                                host.GetCancellationToken());
                            additor(rootSharedDrives);
                        }

                        //=== Shared With Me
                        var rootSharedWithMe = await GetItemInfoAsync(client, "1",
                            RemoteItem.EmjFields.Owner | RemoteItem.EmjFields.Permissions,
                            host.GetCancellationToken());
                        additor(rootSharedWithMe);
                    }
                    else
                    {
                        //=== Root Shared Drives
                        if (IsSharedDrive(folder))
                        {
                            var sharedDrives = await GetSharedDrivesList(client, host);
                            foreach (var info in sharedDrives)
                            {
                                // обновляем информацию рутовых SharedDrives 
                                if (m_sharedDrives.Find(drive => drive.Id == info.Id) is null)
                                {
                                    m_sharedDrives = sharedDrives;
                                }

                                var item = await GetItemInfoAsync(client, info,
                                    new RemoteBriefItem(info.Id),
                                    RemoteItem.EmjFields.Owner | RemoteItem.EmjFields.Permissions,
                                    host.GetCancellationToken());
                                additor(item);
                            }
                        }
                        else
                        {
                            //=== User Folder
                            FilesResource.ListRequest request;
                            FileList list;

                            if (IsSharedWithMe(folder))
                            {
                                request = client.Files.List();
                                request.Fields = $"nextPageToken, files({ItemFields})";
                                request.Q = "(sharedWithMe=true) and (trashed=false)";

                                list = await request.ExecuteAsync(host.GetCancellationToken());
                                while (list != null)
                                {
                                    foreach (var info in list.Files)
                                    {
                                        var item = await GetItemInfoAsync(client, info, new RemoteBriefItem(info.Id),
                                            RemoteItem.EmjFields.Owner | RemoteItem.EmjFields.Permissions,
                                            host.GetCancellationToken());
                                        additor(item);
                                    }

                                    if (list.NextPageToken != null)
                                    {
                                        request.PageToken = list.NextPageToken;
                                        list = await request.ExecuteAsync(host.GetCancellationToken());
                                    }
                                    else
                                    {
                                        list = null;
                                    }
                                }
                            }
                            else
                            {
                                //=== Internal Folder
                                request = client.Files.List();
                                request.Fields = $"nextPageToken, files({ItemFields})";
                                request.Q = $"('{EscapeQueryValue(folder.RawItemId)}' in parents) and (trashed=false)";
                                request.SupportsAllDrives = true;
                                request.IncludeItemsFromAllDrives = true;

                                list = await request.ExecuteAsync(host.GetCancellationToken());

                                while (list != null)
                                {
                                    foreach (var info in list.Files)
                                    {
                                        var ids = folder.Ids.ToList();
                                        ids.Add(info.Id);
                                        var url = RemoteFileUtils.CreateUrl(ids, SchemeName);
                                        var item = await GetItemInfoAsync(client, info, new RemoteBriefItem(url),
                                            RemoteItem.EmjFields.Owner | RemoteItem.EmjFields.Permissions,
                                            host.GetCancellationToken());
                                        additor(item);
                                    }

                                    if (list.NextPageToken != null)
                                    {
                                        request.PageToken = list.NextPageToken;
                                        list = await request.ExecuteAsync(host.GetCancellationToken());
                                    }
                                    else
                                    {
                                        list = null;
                                    }
                                }
                            }
                        }
                    }
                    // The result is built before the deferred work. FillItemInfoAsync fills the
                    // same objects in place, so once the method returns, the listed items already
                    // carry their paths.
                    res.AddRange(folders);
                    res.AddRange(files);

                    // Deferred items go to ExtremeParallel.Parallel.ForEachAsync with
                    // MaxConcurrencyCount (2) as the concurrency argument. processAction may
                    // therefore be called from these tasks rather than from the listing loop.
                    await ExtremeParallel.Parallel.ForEachAsync(
                        subTasks,
                        MaxConcurrencyCount,
                        host.GetCancellationToken(),
                        async taskData =>
                        {
                            var item = await FillItemInfoAsync(
                                client, 
                                taskData, 
                                requiredFields, 
                                host.GetCancellationToken());
                            processAction?.Invoke(item.Item);
                        }
                    );
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(GetFolderBriefItemsAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }

            return res;
        }

        /// <summary>
        /// Maps one item with the requested fields. The result is null when the id or URL names a
        /// folder, because the mapped item is cast to RemoteFile. Each retry creates and disposes
        /// its own client.
        /// </summary>
        public virtual async Task<RemoteFile> GetFileInfoAsync(string fileIdOrUrl, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host)
        {
            RemoteFile res = null;
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    res = await RetryPolicy.BuildDefault<Exception>(ex => GoogleDriveErrorInfo.IsTransientFault(ex))
                                    .ExecuteAsync(async () =>
                                    {
                                        RemoteFile fileInfo = null;
                                        using (var client = GetClient())
                                        {
                                            fileInfo = (await GetItemInfoAsync(client, fileIdOrUrl, requiredFields, host.GetCancellationToken())).Item as RemoteFile;
                                        }
                                        return fileInfo;
                                    }, host.GetCancellationToken());
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(GetFileInfoAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }

            return res;
        }

        /// <summary>
        /// Counterpart of GetFileInfoAsync for folders. A file id gives null through the cast,
        /// while "0", "1" and "2" give the virtual folders without any request.
        /// </summary>
        public virtual async Task<RemoteFolder> GetFolderInfoAsync(string folderIdOrUrl, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host)
        {
            RemoteFolder res = null;
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    res = await RetryPolicy.BuildDefault<Exception>(ex => GoogleDriveErrorInfo.IsTransientFault(ex))
                        .ExecuteAsync(async () =>
                        {
                            RemoteFolder folderInfo = null;
                            using (var client = GetClient())
                            {
                                folderInfo = (await GetItemInfoAsync(client, folderIdOrUrl, requiredFields, host.GetCancellationToken())).Item as RemoteFolder;
                            }
                            return folderInfo;
                        }, host.GetCancellationToken());
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(GetFolderInfoAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }

            return res;
        }

        /// <summary>
        /// Creates a folder under a real Drive folder. It returns null for the virtual folders "0",
        /// "1" and "2", because IsItem rejects them. The name is checked before the create call, so
        /// a clash throws RemoteNameConflictException and nothing is created.
        /// </summary>
        public virtual async Task<RemoteFolder> CreateFolderAsync(string name, string folderIdOrUrl, IRemoteRequestHost host)
        {
            RemoteFolder res = null;
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    var parentItem = new RemoteBriefItem(folderIdOrUrl);
                    if (IsItem(parentItem))
                    {
                        res = await RetryPolicy.BuildDefault<Exception>(ex => GoogleDriveErrorInfo.IsTransientFault(ex))
                            .ExecuteAsync(async () =>
                            {
                                RemoteFolder folderInfo = null;
                                using (var client = GetClient())
                                {
                                    if (await HasDriveItemAsync(client, name, parentItem.RawItemId, host.GetCancellationToken()))
                                    {
                                        // Folder {0} already exists in a conflicting state. (like google web client has implemented)
                                        throw new RemoteNameConflictException(GoogleDriveErrorInfo.ErrorCode.Conflict.ToString(), null);
                                    }
                                    
                                    // A Drive folder is a file with the folder MIME type and one
                                    // parent, the raw id of the target folder.
                                    var body = new Google.Apis.Drive.v3.Data.File
                                    {
                                        Name = name,
                                        MimeType = FolderMIME,
                                        Parents = new List<string>() { parentItem.RawItemId }
                                    };
                                    var request = client.Files.Create(body);
                                    request.Fields = ItemFields;
                                    request.SupportsAllDrives = true;
                                    var result = await request.ExecuteAsync(host.GetCancellationToken());
                                    
                                    var ids = parentItem.Ids.ToList();
                                    ids.Add(result.Id);
                                    var url = RemoteFileUtils.CreateUrl(ids, SchemeName);
                                    // Maps the new folder with all fields. No host cancellation
                                    // token is passed to this read, so a created folder is still
                                    // returned even if cancellation is requested during it.
                                    folderInfo = (await GetItemInfoAsync(client, result, new RemoteBriefItem(url), RemoteItem.EmjFields.All, CancellationToken.None)).Item as RemoteFolder;
                                }
                                return folderInfo;
                            }, host.GetCancellationToken());
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(CreateFolderAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }

            return res;
        }

        /// <summary>
        /// Drive handles folders as files, so trashing a folder uses the same request as trashing a
        /// file.
        /// </summary>
        public virtual Task<bool> DeleteFolderAsync(string itemId, string name, IRemoteRequestHost host)
        {
            return DeleteFileAsync(itemId, name, host);
        }

        /// <summary>
        /// Renaming a folder also goes through the file rename, including its name-clash check.
        /// </summary>
        public virtual Task<bool> RenameFolderAsync(string itemId, string newName, string oldName, IRemoteRequestHost host)
        {
            return RenameFileAsync(itemId, newName, oldName, host);
        }

        /// <summary>
        /// Uploads the local file at path as a new file named filename in a real Drive folder and
        /// returns it mapped with all fields. The file is opened again on each retry, so a retried
        /// upload starts from the first byte. The result is null for virtual parents or when the
        /// upload ends neither failed nor completed.
        /// </summary>
        public virtual async Task<RemoteFile> CreateFileAsync(string path, string folderIdOrUrl, string filename, IRemoteRequestHost host)
        {
            RemoteFile res = null;
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    var parentItem = new RemoteBriefItem(folderIdOrUrl);
                    if (IsItem(parentItem))
                    {
                        res = await RetryPolicy.BuildDefault<Exception>(ex => GoogleDriveErrorInfo.IsTransientFault(ex))
                            .ExecuteAsync(async () =>
                            {
                                RemoteFile fileInfo = null;
                                using (var client = GetClient())
                                {
                                    using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, RemoteConstants.FileBufferSize, useAsync: true))
                                    {
                                        Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File
                                        {
                                            Name = filename,
                                            Parents = new List<string>() { parentItem.RawItemId }
                                        };

                                        host.GetCancellationToken().ThrowIfCancellationRequested();

                                        // The content type comes from the registry entry for the
                                        // extension of filename, not of path.
                                        FilesResource.CreateMediaUpload request = client.Files.Create(body, stream, GetMimeType(filename));
                                        // Upload chunks are 512 * 1024 = 524288 bytes.
                                        request.ChunkSize = 512 * 1024;
                                        request.Fields = ItemFields;
                                        request.SupportsAllDrives = true;
                                        var upload = await request.UploadAsync(host.GetCancellationToken());

                                        // A failed upload throws its exception, for the retry
                                        // policy and then the caller.
                                        if (upload.Status == UploadStatus.Failed)
                                            throw upload.Exception;
                                        if (upload.Status == UploadStatus.Completed)
                                        {
                                            // ResponseBody holds the metadata of the created file,
                                            // with the fields requested through ItemFields. Its id
                                            // is added to the parent's id chain to form the new
                                            // item's URL.
                                            body = request.ResponseBody;

                                            var ids = parentItem.Ids.ToList();
                                            ids.Add(body.Id);
                                            var url = RemoteFileUtils.CreateUrl(ids, SchemeName);
                                            var fileData = await GetItemInfoAsync(client, body, new RemoteBriefItem(url), RemoteItem.EmjFields.All, host.GetCancellationToken());
                                            fileInfo = fileData.Item as RemoteFile;
                                        }
                                    }
                                }
                                return fileInfo;
                            }, host.GetCancellationToken());
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(CreateFileAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }
            return res;
        }

        /// <summary>
        /// Replaces the content of an existing Drive file with the local file at path. The metadata
        /// body is empty, so name and parents stay as they are. The content type here comes from
        /// the extension of path, and the returned item keeps the brief item that was passed in.
        /// </summary>
        public virtual async Task<RemoteFile> UploadFileAsync(string path, string fileId, IRemoteRequestHost host)
        {
            RemoteFile res = null;
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    var briefItem = new RemoteBriefItem(fileId);
                    if (IsItem(briefItem))
                    {
                        res = await RetryPolicy.BuildDefault<Exception>(ex => GoogleDriveErrorInfo.IsTransientFault(ex))
                            .ExecuteAsync(async () =>
                            {
                                RemoteFile fileInfo = null;
                                host.GetCancellationToken().ThrowIfCancellationRequested();
                                using (var client = GetClient())
                                {
                                    using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, RemoteConstants.FileBufferSize, useAsync: true))
                                    {
                                        var body = new Google.Apis.Drive.v3.Data.File();

                                        FilesResource.UpdateMediaUpload request = client.Files.Update(body, briefItem.RawItemId, stream, GetMimeType(path));
                                        // Uses the same 524288-byte chunks as CreateFileAsync.
                                        request.ChunkSize = 512 * 1024;
                                        request.Fields = ItemFields;
                                        request.SupportsAllDrives = true;
                                        var upload = await request.UploadAsync(host.GetCancellationToken());

                                        // A failed upload throws its exception, for the retry
                                        // policy and then the caller.
                                        if (upload.Status == UploadStatus.Failed)
                                            throw upload.Exception;
                                        if (upload.Status == UploadStatus.Completed)
                                        {
                                            body = request.ResponseBody;
                                            var fileData = await GetItemInfoAsync(client, body, briefItem, RemoteItem.EmjFields.All, host.GetCancellationToken());
                                            fileInfo = fileData.Item as RemoteFile;
                                        }
                                    }
                                }
                                return fileInfo;
                            }, host.GetCancellationToken());
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(UploadFileAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }
            return res;
        }

        /// <summary>
        /// Writes the Drive file's content to path. FileMode.Create truncates an existing local
        /// file, and each retry opens it again, so a partial earlier attempt is overwritten. It
        /// returns true only after the copy has finished.
        /// </summary>
        public virtual async Task<bool> DownloadFileAsync(string path, string fileIdOrUrl, IRemoteRequestHost host)
        {
            bool res = false;
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    var briefItem = new RemoteBriefItem(fileIdOrUrl);
                    if (IsItem(briefItem))
                    {
                        res = await RetryPolicy.BuildDefault<Exception>(ex => GoogleDriveErrorInfo.IsTransientFault(ex))
                            .ExecuteAsync(async () =>
                            {
                                bool ret = false;
                                using (var client = GetClient())
                                {
                                    using (Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, RemoteConstants.FileBufferSize, useAsync: true))
                                    {
                                        var request = client.Files.Get(briefItem.RawItemId);
                                        request.SupportsAllDrives = true;

                                        // The request gets the file's content.
                                        // EnsureSuccessStatusCode turns any non-success HTTP
                                        // status into an HttpRequestException, which the retry
                                        // policy then tests as a possible transient fault.
                                        using (HttpResponseMessage responce = await client.DownloadFileResponseMessageAsync(request, host.GetCancellationToken()))
                                        {
                                            responce.EnsureSuccessStatusCode();

                                            using (Stream dataStream = await responce.Content.ReadAsStreamAsync())
                                            {
                                                // The copy uses the chunk size, chunk timeout and
                                                // timeout method from RemoteConstants, together with
                                                // the host token.
                                                await dataStream.CopyToAsync(stream, RemoteConstants.DownloadChunkSize,
                                                    RemoteConstants.DownloadChunkTimeout, RemoteConstants.DownloadChunkTimeoutMethod,
                                                    host.GetCancellationToken());
                                                ret = true;
                                            }
                                        }
                                    }
                                }
                                return ret;
                            }, host.GetCancellationToken());
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(DownloadFileAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }
            return res;
        }

        /// <summary>
        /// "Deletion" moves the item to the trash by setting Trashed; it is not a permanent delete.
        /// It returns true when the service echoes back the same raw id. Virtual folders are
        /// rejected by IsItem and give false.
        /// </summary>
        public virtual async Task<bool> DeleteFileAsync(string itemIdOrUrl, string name, IRemoteRequestHost host)
        {
            bool res = false;
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    var briefItem = new RemoteBriefItem(itemIdOrUrl);
                    if (IsItem(briefItem))
                    {
                        res = await RetryPolicy.BuildDefault<Exception>(ex => GoogleDriveErrorInfo.IsTransientFault(ex))
                            .ExecuteAsync(async () =>
                            {
                                bool ret = false;
                                using (var client = GetClient())
                                {
                                    var body = new Google.Apis.Drive.v3.Data.File
                                    {
                                        Trashed = true
                                    };
                                    var request = client.Files.Update(body, briefItem.RawItemId);
                                    request.SupportsAllDrives = true;

                                    body = await request.ExecuteAsync(host.GetCancellationToken());
                                    ret = body.Id == briefItem.RawItemId;
                                }
                                return ret;
                            }, host.GetCancellationToken());
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(DeleteFileAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }
            return res;
        }

        /// <summary>
        /// Renames an item only if no non-trashed item with newName exists in any of its current
        /// parents. The parents are read first and each one is queried, so an item with two parents
        /// costs three requests before the update. It returns true when the response has the same
        /// raw id.
        /// </summary>
        public virtual async Task<bool> RenameFileAsync(string itemIdOrUrl, string newName, string oldName, IRemoteRequestHost host)
        {
            bool res = false;
            try
            {
                if (await InitAsync(host))
                {
                    await new SynchronizationContextRemover();

                    host.GetCancellationToken().ThrowIfCancellationRequested();

                    var briefItem = new RemoteBriefItem(itemIdOrUrl);
                    if (IsItem(briefItem))
                    {
                        res = await RetryPolicy.BuildDefault<Exception>(ex => GoogleDriveErrorInfo.IsTransientFault(ex))
                            .ExecuteAsync(async () =>
                            {
                                bool ret = false;
                                using (var client = GetClient())
                                {
                                    var parents = await GetParentIdsAsync(client, briefItem.RawItemId, host.GetCancellationToken());
                                    foreach (var parentId in parents)
                                    {
                                        if (await HasDriveItemAsync(client, newName, parentId, host.GetCancellationToken()))
                                        {
                                            // Folder {0} already exists in a conflicting state. (like google web client has implemented)
                                            throw new RemoteNameConflictException(GoogleDriveErrorInfo.ErrorCode.Conflict.ToString(), null);
                                        }
                                    }
                                    
                                    var body = new Google.Apis.Drive.v3.Data.File
                                    {
                                        Name = newName
                                    };
                                    var request = client.Files.Update(body, briefItem.RawItemId);
                                    request.SupportsAllDrives = true;

                                    body = await request.ExecuteAsync(host.GetCancellationToken());
                                    ret = body.Id == briefItem.RawItemId;
                                }
                                return ret;
                            }, host.GetCancellationToken());
                    }
                }
            }
            catch (OperationCanceledException operCanceled)
            {
                operCanceled.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken(), GoogleDriveErrorInfo.FlattenException);
                throw;
            }
            catch (Exception ex)
            {
                ClientLogManager.LogExceptionAsError(ex, "REST", $"{nameof(GoogleDrivePlace)}.{nameof(RenameFileAsync)}");
                throw GoogleDriveErrorInfo.FlattenException(ex);
            }
            return res;
        }

        /// <summary>
        /// Replaces every character the OS forbids, and every reserved symbol, with '-', and
        /// returns whether anything changed. Example: "Q1/Q2?" becomes "Q1-Q2-" and the result is
        /// true. With isFileName false the smaller set of invalid path characters is used, plus the
        /// reserved symbols.
        /// </summary>
        public bool ValidatePathName(ref string pathName, bool isFileName = true)
        {
            char[] invalidChars = (isFileName ? Path.GetInvalidFileNameChars() : Path.GetInvalidPathChars()).Union(c_reservedSymbols).ToArray();
            var curPathName = pathName;
            foreach (char ch in invalidChars)
            {
                pathName = pathName.Replace(ch, c_replacementSymbol);
            }

            return curPathName != pathName;
        }

        /// <summary>
        /// The lock and check-out operations below match the capability flags: none reach the
        /// service, and each returns false, or null for check-in.
        /// </summary>
        public virtual async Task<bool> LockFileAsync(string fileId, IRemoteRequestHost host)
        {
            return false;
        }

        public virtual async Task<bool> UnlockFileAsync(string fileId, IRemoteRequestHost host)
        {
            return false;
        }

        public virtual async Task<RemoteFile> CheckInFileAsync(string fileId, string comment, IRemoteRequestHost host)
        {
            return null;
        }

        public virtual async Task<bool> CheckOutFileAsync(string fileId, IRemoteRequestHost host)
        {
            return false;
        }

        public virtual async Task<bool> DiscardCheckOutAsync(string fileId, IRemoteRequestHost host)
        {
            return false;
        }

        /// <summary>
        /// Wraps an error code, or message text as Login and the browse methods pass it, in a
        /// GoogleDriveErrorInfo for display.
        /// </summary>
        public IRemoteErrorInfo GetErrorInfo(object code)
        {
            return new GoogleDriveErrorInfo(code);
        }

        #region Helpers
        /// <summary>
        /// Builds a new DriveService on each call, and callers dispose it with using. It returns
        /// null without a credential. A non-empty GoogleDriveApiBase setting replaces the default
        /// API base address.
        /// </summary>
        private GoogleDriveService GetClient()
        {
            if (ClientCredential == null)
            {
                return null;
            }
            else
            {
                return new GoogleDriveService(new BaseClientService.Initializer() { HttpClientInitializer = ClientCredential, 
                    ApplicationName = AppName, BaseUri = string.IsNullOrEmpty(Settings.Default.GoogleDriveApiBase) ? null : Settings.Default.GoogleDriveApiBase });
            }
        }

        /// <summary>
        /// Asks for at most one shared drive with only its id, so the answer needs the smallest
        /// possible response.
        /// </summary>
        private async Task<bool> IsSharedDrivesExists(GoogleDriveService client, IRemoteRequestHost host)
        {
            var request = client.Drives.List();
            request.Fields = "drives(id)";
            request.PageSize = 1;
            var drives = await request.ExecuteAsync(host.GetCancellationToken());

            return drives != null && drives.Drives.Count > 0;
        }

        /// <summary>
        /// Collects every shared drive visible to the user, page by page. fields replaces
        /// SharedDriveFields when it is given, and nextPageToken is always added so paging keeps
        /// working.
        /// </summary>
        private async Task<List<Google.Apis.Drive.v3.Data.Drive>> GetSharedDrivesList(GoogleDriveService client, IRemoteRequestHost host, string fields = default)
        {
            var sharedDrives = new List<Google.Apis.Drive.v3.Data.Drive>();

            var request = client.Drives.List();
            var sdFields = string.IsNullOrEmpty(fields) ?  SharedDriveFields : fields;
            request.Fields = $"nextPageToken, drives({sdFields})";

            var response = await request.ExecuteAsync(host.GetCancellationToken());
            while (response != null)
            {
                foreach (var info in response.Drives)
                {
                    sharedDrives.Add(info);
                }

                if (response.NextPageToken != null)
                {
                    request.PageToken = response.NextPageToken;
                    response = await request.ExecuteAsync(host.GetCancellationToken());
                }
                else
                {
                    response = null;
                }
            }
            return sharedDrives;
        }

        /// <summary>
        /// Convenience overload: wraps an id or URL in a RemoteBriefItem.
        /// </summary>
        private Task<RemotePair> GetItemInfoAsync(GoogleDriveService client, string url,
            RemoteItem.EmjFields requiredFields, CancellationToken? cancellationToken)
        {
            return GetItemInfoAsync(client, new RemoteBriefItem(url), requiredFields, cancellationToken);
        }

        /// <summary>
        /// Central resolver. The virtual ids "0", "2" and "1" are answered locally with fixed
        /// RemoteFolder objects, so no request is made. A raw id found in the cached shared drives
        /// is fetched as a Drive; anything else is fetched as a File. Both are then mapped by the
        /// matching overload.
        /// </summary>
        private async Task<RemotePair> GetItemInfoAsync(GoogleDriveService client, RemoteBriefItem briefItem,
            RemoteItem.EmjFields requiredFields, CancellationToken? cancellationToken)
        {
            RemotePair ret = null;
            if (IsRoot(briefItem))
            {
                // The top level has an empty path and is owned by the current user. It can be
                // opened, but cannot be edited, renamed or deleted.
                ret = new RemotePair
                {
                    Item = new RemoteFolder("0")
                    {
                        Name = RootFolderName,
                        FolderType = RemoteFolder.EmjFolderType.Root,
                        Permissions = new RemotePermissions()
                        {
                            CanOpen = true,
                            CanEdit = false,
                            CanRename = false,
                            CanDelete = false
                        },
                        PathCollection = new List<RemoteBase>(),
                        Owner = CurrentUser
                    }
                };
            }
            else if (IsSharedDrive(briefItem))
            {
                ret = new RemotePair
                {
                    Item = new RemoteFolder(briefItem.Id)
                    {
                        ParentId = "0",
                        Name = SharedDrivesName,
                        FolderType = RemoteFolder.EmjFolderType.Drive,
                        Permissions = new RemotePermissions()
                        {
                            CanOpen = true,
                            CanEdit = false,
                            CanRename = false,
                            CanDelete = false
                        },
                        PathCollection = new List<RemoteBase>(),
                        Owner = CurrentUser
                    }
                };
                // Virtual folders under the top level list only the top level in their path.
                // Example: "2" gives the path [("0", all-files label)].
                ret.Item.PathCollection.Add(new RemoteBase("0")
                {
                    Name = RootFolderName
                });
            }
            else if (IsSharedWithMe(briefItem))
            {
                ret = new RemotePair
                {
                    Item = new RemoteFolder(briefItem.Id)
                    {
                        ParentId = "0",
                        Name = SharedWithMeName,
                        FolderType = RemoteFolder.EmjFolderType.SharedWithMe,
                        Permissions = new RemotePermissions()
                        {
                            CanOpen = true,
                            CanEdit = false,
                            CanRename = false,
                            CanDelete = false
                        },
                        PathCollection = new List<RemoteBase>(),
                        Owner = CurrentUser
                    }
                };
                ret.Item.PathCollection.Add(new RemoteBase("0")
                {
                    Name = RootFolderName
                });
            }
            else
            {
                var itemId = briefItem.RawItemId;

                if (IsSharedDriveRoot(briefItem))
                {
                    var request = client.Drives.Get(itemId);
                    request.Fields = SharedDriveFields;
                    var info = await request.ExecuteAsync(cancellationToken ?? CancellationToken.None);
                    ret = await GetItemInfoAsync(client, info, briefItem, requiredFields, cancellationToken);
                }
                else
                {
                    var request = client.Files.Get(itemId);
                    request.Fields = ItemFields;
                    request.SupportsAllDrives = true;
                    var info = await request.ExecuteAsync(cancellationToken ?? CancellationToken.None);

                    // The service may answer with an id other than the one asked for, for example
                    // the real folder id when the "root" alias is requested. The last occurrence
                    // of the requested id in briefItem.Id, compared without regard to case, is
                    // then replaced by the returned id. If it does not occur there, the brief item
                    // stays as it was.
                    if (itemId != info.Id)
                    {
                        var index = briefItem.Id.LastIndexOf(itemId, StringComparison.InvariantCultureIgnoreCase);
                        if (index >= 0)
                        {
                            briefItem = new RemoteBriefItem(briefItem.Id.Substring(0, index) + info.Id);
                        }
                    }

                    ret = await GetItemInfoAsync(client, info, briefItem, requiredFields, cancellationToken);
                }
            }

            return ret;
        }

        /// <summary>
        /// Maps a shared drive to a RemoteFolder. Dates, size and owner come from the file metadata
        /// requested under the drive's id, while the rights come from the drive's own capabilities.
        /// The path is always [top level, shared drives], so FillItemInfoAsync leaves it unchanged.
        /// </summary>
        private async Task<RemotePair> GetItemInfoAsync(GoogleDriveService client, Google.Apis.Drive.v3.Data.Drive item, RemoteBriefItem briefItem,
            RemoteItem.EmjFields requiredFields, CancellationToken? cancellationToken)
        {

            RemotePair ret = null;

            var request = client.Files.Get(item.Id);
            request.Fields = ItemFields;
            request.SupportsAllDrives = true;
            var info = await request.ExecuteAsync(cancellationToken ?? CancellationToken.None);

            // Owner rule, also used for files: the current user when ownedByMe is true, else the
            // first listed owner, else the last modifying user. If none of these is present, the
            // owner stays null.
            RemoteUser owner = info.OwnedByMe.GetValueOrDefault(false) ? CurrentUser : default;
            if (owner == null)
            {
                var own = info.Owners?.FirstOrDefault();
                if (own == null)
                    own = info.LastModifyingUser;
                if (own != null)
                {
                    owner = new RemoteUser(own?.PermissionId ?? string.Empty) { Login = own?.EmailAddress ?? string.Empty, Name = own?.DisplayName ?? string.Empty };
                }
            }

            // Only drives fetched without capabilities need this second request. Drives from
            // GetSharedDrivesList with the default fields already carry them.
            if (item.Capabilities == null)
            {
                var capabilitiesRequest = client.Drives.Get(item.Id);
                capabilitiesRequest.Fields = "capabilities";
                var drv = await capabilitiesRequest.ExecuteAsync(cancellationToken ?? CancellationToken.None);
                item.Capabilities = drv.Capabilities;
            }

            // Opening follows CanListChildren, while renaming and deleting follow the drive-level
            // capabilities rather than the per-file ones.
            var permissions = new RemotePermissions()
            {
                CanOpen = item.Capabilities.CanListChildren.GetValueOrDefault(false),
                CanEdit = item.Capabilities.CanEdit.GetValueOrDefault(false),
                CanRename = item.Capabilities.CanRenameDrive.GetValueOrDefault(false),
                CanDelete = item.Capabilities.CanDeleteDrive.GetValueOrDefault(false),
            };

            ret = new RemotePair
            {
                Item = new RemoteFolder(RemoteFileUtils.CreateUrl(briefItem.Ids, SchemeName))
                {
                    Name = item.Name,
                    Permissions = permissions,
                    CreatedAt = info.CreatedTime,
                    ModifiedAt = info.ModifiedTime,
                    Size = (ulong)info.Size.GetValueOrDefault(0),
                    PathCollection = new List<RemoteBase>(),
                    Owner = owner
                },
                Extra = item
            };

            ret.Item.PathCollection.AddRange(new RemoteBase[] 
            {
                new RemoteBase("0")
                {
                    Name = RootFolderName
                },
                new RemoteBase(SharedDrivesId)
                {
                    Name = SharedDrivesName
                }
            });

            return ret;
        }

        /// <summary>
        /// Maps a Drive File to a RemoteFolder or RemoteFile by its MIME type, then calls
        /// FillItemInfoAsync. PathCollection is left null here so that FillItemInfoAsync can build
        /// it when requiredFields asks for it. The item URL is built from the raw id only.
        /// </summary>
        private async Task<RemotePair> GetItemInfoAsync(GoogleDriveService client, Google.Apis.Drive.v3.Data.File item,
            RemoteBriefItem briefItem, RemoteItem.EmjFields requiredFields, CancellationToken? cancellationToken)
        {
            RemotePair ret = null;

            // Records the file's id and name on this client before mapping.
            client.SetCachedFileName(item.Id, item.Name);
            RemoteUser owner = item.OwnedByMe.GetValueOrDefault(false) ? CurrentUser : default;
            if (owner == null)
            {
                var own = item.Owners?.FirstOrDefault();
                if (own == null)
                    own = item.LastModifyingUser;
                if (own != null)
                {
                    owner = new RemoteUser(own?.PermissionId ?? string.Empty) { Login = own?.EmailAddress ?? string.Empty, Name = own?.DisplayName ?? string.Empty };
                }
            }

            if (item.MimeType == FolderMIME)
            {
                // A folder can be opened when its children can be listed; a file, in the branch
                // below, when it can be downloaded.
                var permissions = new RemotePermissions()
                {
                    CanOpen = item.Capabilities.CanListChildren.GetValueOrDefault(false),
                    CanEdit = item.Capabilities.CanEdit.GetValueOrDefault(false),
                    CanRename = item.Capabilities.CanRename.GetValueOrDefault(false),
                    CanDelete = item.Capabilities.CanDelete.GetValueOrDefault(false),
                };

                ret = new RemotePair
                {
                    Item = new RemoteFolder(RemoteFileUtils.CreateUrl(briefItem.RawItemId, SchemeName))
                    {
                        Name = item.Name,
                        Permissions = permissions,
                        CreatedAt = item.CreatedTime,
                        ModifiedAt = item.ModifiedTime,
                        Size = (ulong)item.Size.GetValueOrDefault(0),
                        Owner = owner,
                    },
                    Extra = item
                };
            }
            else
            {
                var permissions = new RemotePermissions()
                {
                    CanOpen = item.Capabilities.CanDownload.GetValueOrDefault(false),
                    CanEdit = item.Capabilities.CanEdit.GetValueOrDefault(false),
                    CanRename = item.Capabilities.CanRename.GetValueOrDefault(false),
                    CanDelete = item.Capabilities.CanDelete.GetValueOrDefault(false),
                };

                ret = new RemotePair
                {
                    Item = new RemoteFile(RemoteFileUtils.CreateUrl(briefItem.RawItemId, SchemeName))
                    {
                        Name = item.Name,
                        Permissions = permissions,
                        CreatedAt = item.CreatedTime,
                        ModifiedAt = item.ModifiedTime,
                        CTag = item.Md5Checksum,
                        Size = (ulong)item.Size.GetValueOrDefault(0),
                        Owner = owner,
                        Lock = new RemoteLock
                        {
                            IsLocked = false,
                            IsLockedByCurrentUser = false,
                            Owner = owner,
                        },
                    },
                    Extra = item                        
                };
            }

            return await FillItemInfoAsync(client, ret, requiredFields, cancellationToken);
        }

        /// <summary>
        /// Builds the breadcrumb path of an item, and only when PathCollection is still null and
        /// requested. Starting from [top level], it fetches each single parent and inserts it at
        /// index 1, so the order ends up top level first and nearest parent last, without the item
        /// itself. Each ancestor costs one request. Example: file F in folder "Docs" (B) in My
        /// Drive (M): [0], then [0, B], then [0, M, B], and the walk stops because M has no
        /// parents.
        /// </summary>
        private async Task<RemotePair> FillItemInfoAsync(GoogleDriveService client, RemotePair item,
            RemoteItem.EmjFields requiredFields, CancellationToken? cancellationToken)
        {
            if ((item.Item.PathCollection == null) && ((requiredFields & RemoteItem.EmjFields.PathCollection) != 0))
            {
                var pathCollection = new List<RemoteBase>();

                pathCollection.Add(new RemoteBase("0") { Name = RootFolderName });

                if (item.Extra is Google.Apis.Drive.v3.Data.File info)
                {
                    // The walk continues only while there is exactly one parent. Note that info is
                    // reused for each fetched ancestor, so the loop tests the parents of the
                    // latest one.
                    while ((info?.Parents?.Count ?? 0) == 1)
                    {
                        var id = info.Parents[0];
                        // Reaching a shared drive's root ends the walk. "Shared drives" and the
                        // drive's cached name go in at indexes 1 and 2, ahead of the folders
                        // already collected. Example: [0, X] becomes [0, shared drives, drive D,
                        // X].
                        if (IsSharedDriveRoot(id))
                        {
                            pathCollection.Insert(1, new RemoteBase(SharedDrivesId) { Name = SharedDrivesName });
                            var rootName = m_sharedDrives.Find(drive => drive.Id == id)?.Name ?? string.Empty;
                            pathCollection.Insert(2, new RemoteBase(id) { Name = rootName });
                            break;
                        }
                        else
                        {
                            var request = client.Files.Get(id);
                            request.Fields = "name, parents";
                            request.SupportsAllDrives = true;

                            info = await request.ExecuteAsync(cancellationToken ?? CancellationToken.None);
                            // An ancestor without a name is left out of the path, but the walk
                            // still goes on through its parents.
                            if (!string.IsNullOrEmpty(info?.Name))
                            {
                                pathCollection.Insert(1, new RemoteBase(id) { Name = info.Name });
                            }
                        }
                    }

                    // An item or ancestor with several parents has no single path, so the path is
                    // cleared to an empty list rather than left null.
                    if ((info?.Parents?.Count ?? 0) > 1)
                    {
                        pathCollection.Clear();
                    }
                    else if ((pathCollection.Find(it => it.Id == CurrentUserDiskId) == null) && IsSharedWithMeItem(item.Item, item.Extra))
                    {
                        pathCollection.Insert(1, new RemoteBase("1") { Name = SharedWithMeName });
                    }
                }

                item.Item.PathCollection = pathCollection;
            }

            return item;
        }

        /// <summary>
        /// Builds a lightweight brief item from file metadata, with no request: only the URL from
        /// the id chain, the name, and a Folder or File type from the MIME type.
        /// </summary>
        private RemoteBriefItem GetItemInfo(GoogleDriveService client, Google.Apis.Drive.v3.Data.File item, RemoteBriefItem briefItem)
        {

            client.SetCachedFileName(item.Id, item.Name);

            return new RemoteBriefItem(RemoteFileUtils.CreateUrl(briefItem.Ids, SchemeName))
            {
                Name = item.Name,
                Type = item.MimeType == FolderMIME
                ? RemoteBriefItem.EmjType.Folder
                : RemoteBriefItem.EmjType.File
            };
        }

        /// <summary>
        /// Reads only the parents field and returns the list as the service gives it.
        /// </summary>
        private static async Task<IList<string>> GetParentIdsAsync(GoogleDriveService client, string itemId, CancellationToken? cancellationToken)
        {
            var request = client.Files.Get(itemId);
            request.Fields = "parents";
            request.SupportsAllDrives = true;
            var info = await request.ExecuteAsync(cancellationToken ?? CancellationToken.None);

            return info.Parents;
        }

        /// <summary>
        /// Queries one parent for non-trashed items with exactly this name, in regular or shared
        /// drives. Both values are escaped for the single-quoted query, and one match is enough for
        /// true. A null response gives false.
        /// </summary>
        private static async Task<bool> HasDriveItemAsync(GoogleDriveService client, string fileName, string parentItemId, CancellationToken? cancellationToken)
        {
            var request = client.Files.List();
            request.Q = $"('{EscapeQueryValue(parentItemId)}' in parents) and (name='{EscapeQueryValue(fileName)}') and (trashed=false)";
            request.SupportsAllDrives = true;
            request.IncludeItemsFromAllDrives = true;
            var info = await request.ExecuteAsync(cancellationToken ?? CancellationToken.None);

            return info?.Files.Any() ?? false;
        }

        private static string EscapeQueryValue(string value)
        {
            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added before each quote would be doubled as well. Example: O'Brien becomes O\'Brien
            // and a\b becomes a\\b. Null stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static string GetMimeType(string fileName)
        {
            // The default when the registry has no entry for the extension or the entry has no
            // "Content Type" value.
            string mimeType = "application/unknown";
            string ext = Path.GetExtension(fileName).ToLower();
            // The lower-cased extension is looked up as a key under HKEY_CLASSES_ROOT, so the
            // result depends on the registrations of the local machine.
            RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(ext);

            if (regKey != null)
            {
                object contentType = regKey.GetValue("Content Type");
                regKey.Dispose();

                if (contentType != null)
                    mimeType = contentType.ToString();
            }

            return mimeType;
        }

        private static bool IsRoot(RemoteBriefItem item)
        {
            // Compares the whole Id, not the raw item id: an empty id or "0" both mean the top
            // level.
            return string.IsNullOrEmpty(item.Id) || item.Id == "0";
        }

        private static bool IsSharedWithMe(RemoteBriefItem item)
        {
            // Matches "1" only when the brief item has no disk part, so a real item whose raw id
            // happens to be "1" under a disk is not taken for the virtual folder.
            return string.IsNullOrEmpty(item.RawDiskId) && item.RawItemId == "1";
        }

        private static bool IsSharedDrive(RemoteBriefItem item)
        {
            return string.IsNullOrEmpty(item.RawDiskId) && item.RawItemId == SharedDrivesId;
        }

        /// <summary>
        /// True only for a brief item without a disk part whose raw id is a cached shared drive. It
        /// is false when no drives are cached.
        /// </summary>
        private bool IsSharedDriveRoot(RemoteBriefItem item)
        {
            if (string.IsNullOrEmpty(item.RawDiskId))
            {
                return m_sharedDrives?.Find(drive => drive.Id == item.RawItemId) != null;
            }
            return false;
        }

        /// <summary>
        /// Same test for a bare id. FillItemInfoAsync uses it to stop the parent walk at a drive
        /// root.
        /// </summary>
        private bool IsSharedDriveRoot(string rawItemId)
        {
            return m_sharedDrives?.Find(drive => drive.Id == rawItemId) != null;
        }

        /// <summary>
        /// An item counts as shared with the user when it is a real item, not in a shared drive,
        /// not My Drive itself, has a Drive File as its object and is not owned by the user.
        /// ownedByMe must be exactly true to exclude it; null does not.
        /// </summary>
        private bool IsSharedWithMeItem(RemoteBriefItem item, object gdriveItem)
        {
            bool ret = IsItem(item)
                && !IsSharedDrivesItem(item, gdriveItem)
                && item.RawItemId != CurrentUserDiskId
                && gdriveItem is Google.Apis.Drive.v3.Data.File;
            if (ret && (gdriveItem as Google.Apis.Drive.v3.Data.File).OwnedByMe == true)
            {
                ret = false;
            }
            return ret;
        }

        private bool IsSharedDrivesItem(RemoteBriefItem item, object gdriveItem)
        {
            // First test: the brief item's disk or raw id names a cached shared drive.
            bool ret = !string.IsNullOrEmpty(item.RawItemId)
                && (m_sharedDrives?.Find(drive => drive.Id == item.RawDiskId) != null || IsSharedDriveRoot(item));
            // Without a cached match it falls back to the API object. A Drive always counts; a
            // File counts when it has a DriveId or no owners list.
            if (!ret)
            {
                if (gdriveItem is Google.Apis.Drive.v3.Data.Drive)
                {
                    ret = true;
                }
                else if (gdriveItem is Google.Apis.Drive.v3.Data.File file)
                {
                    ret = !string.IsNullOrEmpty(file.DriveId) || file.Owners == null;
                }
            }
            return ret;
        }

        /// <summary>
        /// A real Drive item is anything other than the three virtual folders. Create, upload,
        /// download, delete and rename refuse items that fail this test.
        /// </summary>
        private static bool IsItem(RemoteBriefItem item)
        {
            return !IsRoot(item) && !IsSharedWithMe(item) && !IsSharedDrive(item);
        }

        /// <summary>
        /// Implements the client library's IDataStore in memory, so the OAuth flow stores and reads
        /// tokens here instead of on disk. Keys are built with FileDataStore.GenerateStoredKey from
        /// the key and the value type, and values are JSON text. Every actual change raises the
        /// owning place's SessionChanged, except stores made before initialization, so the host can
        /// persist TokenCache.
        /// </summary>
        class PlaceTokenCache : IDataStore
        {
            /// <summary>
            /// Replaced as a whole by Deserialize. Its key layout follows
            /// FileDataStore.GenerateStoredKey, so JSON saved by TokenCache can only be read back
            /// through the same key scheme.
            /// </summary>
            private Dictionary<string, string> Tokens = new Dictionary<string, string>();
            private GoogleDrivePlace Place { get; set; }
            internal PlaceTokenCache(GoogleDrivePlace place) 
            {
                Place = place;
            }

            /// <summary>
            /// Drives LoginProgressFormVisibilityDelay: an empty store means a full sign-in, so the
            /// progress form has no delay.
            /// </summary>
            internal bool IsEmpty
            {
                get => (Tokens?.Count ?? 0) == 0;
            }

            /// <summary>
            /// Raises SessionChanged even when the store was already empty.
            /// </summary>
            public Task ClearAsync()
            {
                Tokens.Clear();
                Place.SessionChanged?.Invoke(Place, EventArgs.Empty);
                return Task.CompletedTask;
            }

            public Task DeleteAsync<T>(string key)
            {
                // Raises SessionChanged only when a key was actually removed.
                if (Tokens.Remove(FileDataStore.GenerateStoredKey(key, typeof(T))))
                {
                    Place.SessionChanged?.Invoke(Place, EventArgs.Empty);
                }
                return Task.CompletedTask;
            }

            public Task<T> GetAsync<T>(string key)
            {
                // A missing key gives default(T), null for the TokenResponse lookups above. The
                // returned task is always already completed.
                T ret = default(T);
                if (Tokens.TryGetValue(FileDataStore.GenerateStoredKey(key, typeof(T)), out string v))
                {
                    ret = NewtonsoftJsonSerializer.Instance.Deserialize<T>(v);
                }
                return Task.FromResult(ret);
            }

            public Task StoreAsync<T>(string key, T value)
            {
                var skey = FileDataStore.GenerateStoredKey(key, typeof(T));
                var sval = NewtonsoftJsonSerializer.Instance.Serialize(value);
                var curVal = String.Empty;
                // An identical value is not rewritten and raises no event. A new or changed value
                // is stored either way, but SessionChanged is raised only after initialization;
                // InitAsync raises it once when the login has finished.
                if (!Tokens.TryGetValue(skey, out curVal) || curVal != sval)
                {
                    Tokens[skey] = sval;
                    if (Place.isInitialized)  // Для предотвращения кэширования перед инициализацией
                    {
                        Place.SessionChanged?.Invoke(Place, EventArgs.Empty);
                    }
                }
                return Task.CompletedTask;
            }
            
            internal string Serialize()
            {
                // Serialises the dictionary of serialised values, so the resulting string is JSON
                // whose values are themselves JSON text.
                return NewtonsoftJsonSerializer.Instance.Serialize(Tokens);
            }

            internal void Deserialize(string steam)
            {
                // A null deserialisation result falls back to an empty dictionary, so Tokens is
                // never left null after this call.
                Tokens = NewtonsoftJsonSerializer.Instance.Deserialize<Dictionary<string, string>>(steam) ?? new Dictionary<string, string>();
            }
        }
        #endregion
    }
}
