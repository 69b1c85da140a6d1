using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web;
using System.Windows.Forms;
using O365Comm.Columns;
using O365Comm.Connectors;
using O365Comm.REST;
using O365Comm.Utilities;
using Elnerex.IO.Log;
using Elnerex.IO.Utilities;
using Elnerex.Wildcat.RestClient.Properties;
using Elnerex.UI.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Identity.Client;
using System.Xml.XPath;
using System.Xml;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// One instance serves one site address; the connector site, the current user, the capability
    /// flags and the remembered browse locations are instance state shared by every operation
    /// below, and nothing here serializes concurrent calls against them.
    /// </summary>
    public class SharePointPlace : ISharePointRemoteFilePlace, IRemoteFilePlace, IRemoteFilePlaceErrorHandling
    {
        /// <summary>
        /// Raised only by RefreshAccessTokenAsync, and only when the token refresh reports success,
        /// so listeners can pick up the new AccessToken or RefreshToken values.
        /// </summary>
        public event EventHandler SessionChanged;
        /// <summary>
        /// Raised through OnUiLoggedOut when an open or save dialog closes because the user signed
        /// out, after the remembered browse locations have been cleared.
        /// </summary>
        public event EventHandler UiLoggedOut;

        /// <summary>
        /// Token getters pass the raw token through EncodeField, so callers never get the plain
        /// token; with no site, no authorization or an empty token they return an empty string.
        /// </summary>
        public string AccessToken
        {
            get
            {
                return EncodeField(_twssSite?.Authorization?.AccessToken);
            }
        }

        public string GraphAccessToken
        {
            get
            {
                return EncodeField(_twssSite?.Authorization?.GraphAccessToken);
            }
        }

        public string RefreshToken
        {
            get
            {
                return EncodeField(_twssSite?.Authorization?.RefreshToken);
            }
        }

        /// <summary>
        /// Unlike the token properties, these values are returned as stored on the authorization,
        /// with an empty string when there is no site or no authorization.
        /// </summary>
        public string ClientId
        {
            get
            {
                return _twssSite?.Authorization?.ClientId ?? string.Empty;
            }
        }
            
        public string TokenCache
        {
            get
            {
                return _twssSite?.Authorization?.TokenCache ?? string.Empty;
            }
        }

        public string TokenUri
        {
            get
            {
                return _twssSite?.Authorization?.TokenUri ?? string.Empty;
            }
        }

        public string RedirectUri
        {
            get
            {
                return _twssSite?.Authorization?.RedirectUri ?? string.Empty;
            }
        }

        /// <summary>
        /// A fixed scope string, independent of the site or login state.
        /// </summary>
        public string GraphScopes
        {
            get
            {
                return ".default";
            }
        }

        #region RemoteFilePlace members
        /// <summary>
        /// Always ends with '/', because both the constructor and Login set it from examineAddress,
        /// which appends the slash; IsSiteAddress relies on this for its prefix and length checks.
        /// </summary>
        public string Address { get; private set; }
        public bool TryWindowsCredentialsFirst { get; private set; }
        public RemoteUser CurrentUser { get; private set; }
        #endregion

        #region ISharePointRemoteFilePlace members
        /// <summary>
        /// Checkout is reported as supported and required and locking as unsupported;
        /// IsVersionSupported starts true and is overwritten by getList with the versioning setting
        /// of the last list it matched.
        /// </summary>
        public bool IsCheckOutSupported { get; } = true;
        public bool IsCheckOutRequired { get; } = true;
        public bool IsDiscardCheckOutSupported { get; } = true;
        public bool IsLockSupported { get; }
        public bool IsManualLockSupported { get; }
        public bool IsVersionSupported { get; private set; } = true;
        public bool IsOverrideSupported { get => false; }

        /// <summary>
        /// Set by CheckInFileAsync: true when a check-in fails with the specific SharePoint error
        /// code tested there, false after a check-in attempt that ends without exception.
        /// </summary>
        public bool CheckinFailedDueToRequiredFields { get; set; }
        #endregion

        /// <summary>
        /// Browse state remembered separately for the open and save dialogs and fed back to the
        /// next dialog of the same kind; all four fields are reset when a dialog reports sign-out.
        /// </summary>
        private RemoteItem m_lastOpenFolder;
        private RemoteItem m_lastSaveFolder;
        private List<Tuple<string, RemoteBase>> m_openPath;
        private List<Tuple<string, RemoteBase>> m_savePath;

        private const string cFileSizeField = "File_x0020_Size";
        private const string cPermissionMask = "PermMask";
        /// <summary>
        /// Attribute key read to decide whether an item is checked out; CheckOutFileAsync also
        /// writes an "id;name" value under it locally, and cleanCheckoutInformation removes it.
        /// </summary>
        private const string cCheckoutUserIdKey = "CheckoutUserId";
        private const string cCheckoutUserKey = "CheckoutUser";
        /// <summary>
        /// Tried in this order by findItemByPath when decoding a URL path; the null entry means the
        /// one-argument HttpUtility.UrlDecode overload.
        /// </summary>
        private static readonly System.Text.Encoding[] cItemPathEncodings = { null, Encoding.UTF8, Encoding.UTF32, Encoding.UTF7, Encoding.Unicode, Encoding.ASCII, Encoding.BigEndianUnicode, Encoding.Default };
        /// <summary>
        /// Extra view fields passed to every list read and item refresh here, so loaded items carry
        /// the fields named in this FieldRef list.
        /// </summary>
        private static readonly string cViewFields = "<FieldRef Name=\"File_x0020_Size\"/><FieldRef Name=\"FileLeafRef\"/><FieldRef Name=\"FileRef\"/><FieldRef Name=\"Modified\"/><FieldRef Name=\"PermMask\"/>";

        /// <summary>
        /// Characters replaced in folder names by ValidatePathName; file names use a different set
        /// built from Path.GetInvalidFileNameChars.
        /// </summary>
        private static readonly char[] c_invalidFolderSymbols = new char[] { '\"', '#', '%', '*', ':', '<', '>', '?', '/', '|', '\\' };
        private const char c_replacementSymbol = '-';

        /// <summary>
        /// Encoding AccessToken base64 string with Windows protected bytes with entropy 
        /// </summary>
        /// <param name="field">Base64 string field</param>
        /// <returns>A string with base64 format, or empty string when the parameter is null or empty</returns>
        private string EncodeField(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return string.Empty;
            }

            return Elnerex.IO.Utilities.MmRegistryUtilities.EncodeSecureMmRegistryValue(field, RemoteConstants.Entropy);
        }


        private string examineAddress(string address, bool ensureExternalAddress)
        {
            string adr = address?.ToLowerInvariant() ?? string.Empty;
            if (Uri.IsWellFormedUriString(adr, UriKind.Absolute))
            {
                // NOTE: Apply Normalization
                adr = new Uri(adr).ToString();
            }
            // When requested and SPRemoteAddress does not report the address as external, the
            // address is replaced by the Url that SPRemoteAddress reports for it.
            if (ensureExternalAddress)
            {
                SPRemoteAddress spAdr = new SPRemoteAddress(adr);
                if (!spAdr.IsExternal)
                {
                    adr = spAdr.Url;
                }
            }
            // The trailing slash keeps Address a clean prefix for StartsWith checks and lets
            // _twssSite be built from it as a directory-like URI.
            if (!adr.EndsWith("/"))
            {
                adr = adr + '/';
            }
            return adr;
        }

        /// <summary>
        /// The live connection to the site; null before the first successful Login and after
        /// Logout, which is exactly the condition InitAsync tests to decide whether to log in
        /// again.
        /// </summary>
        private O365Comm.Connectors.Site _twssSite;

        /// <summary>
        /// Only normalizes and stores the address; no connection is made until Login or InitAsync
        /// runs.
        /// </summary>
        public SharePointPlace(string address, bool tryWindowsCredentialsFirst)
        {
            string origAddress = O365Comm.Utilities.General.NormalizeSiteUrl(address);
            string adr = examineAddress(origAddress, true);
            if (!string.IsNullOrEmpty(adr))
            {
                Address = adr;
            }
            else
            {
                Address = origAddress;
            }
            TryWindowsCredentialsFirst = tryWindowsCredentialsFirst;
        }

        /// <summary>
        /// Connects to the site by creating a new connector Site and testing the connection, which
        /// may show UI owned by the host window. On success it adopts the site's final URI as
        /// Address and loads members and the current user; on any failure or cancellation it ends
        /// in Logout, so a false result always leaves _twssSite null. Errors other than
        /// cancellation are shown in a message box and logged, never thrown to the caller.
        /// </summary>
        public bool Login(IRemoteRequestHost host)
        {
            bool ret = false;
            try
            {
                // don't login again if already logged in
                if (_twssSite != null && _twssSite.IsLoggedIn && _twssSite.IsAuthorized)
                    return true;

                // The handler is declared before it is assigned so the lambda can unsubscribe
                // itself, making it a one-shot callback for this Site object.
                O365Comm.Connectors.BaseConnector.O365CommSharePointCallback connectionCompletedHandler = null;
                connectionCompletedHandler = new O365Comm.Connectors.BaseConnector.O365CommSharePointCallback(sender =>
                {
                    var site = sender as O365Comm.Connectors.Site;
                    if (site != null)
                    {
                        site.TestConnectionCompleted -= connectionCompletedHandler;
                    }
                    // The completion work is posted to RestSyncronizationContext rather than run
                    // on the thread that raised the event.
                    RestSyncronizationContext.Post(o => this.OnTestConnectionCompleted(host), null);
                });
                // Any previous site object is replaced here; UseUtcTime is set before the
                // connection test so later date values come from this mode.
                _twssSite = new O365Comm.Connectors.Site(null, new Uri(Address), TryWindowsCredentialsFirst) { UseUtcTime = true };
                _twssSite.TestConnectionCompleted += connectionCompletedHandler;
                _twssSite.TestConnection(host?.HostWindow);

                // Getting this inside the if block instead of the calling method signature
                //  is required to ensure the Uri property is valid - the actual address 
                //  may be different from the value given to the TestConnection method.
                ret = _twssSite.IsLoggedIn;

                // A failed login that was not cancelled is turned into an exception carrying the
                // site's message, so it reaches the catch below and is shown, logged and followed
                // by Logout; a cancelled login skips the message and only logs out.
                if (!ret)
                {
                    if (!_twssSite.Cancelled)
                    {
                        throw new Exception(_twssSite.Message);
                    }
                    Logout(host);
                }
                else
                {
                    // The connection may end on a different URI than the one requested, so Address
                    // follows the site's URI, normalized without the external-address step.
                    if (!this.Address.Equals(_twssSite.Uri.AbsoluteUri, System.StringComparison.OrdinalIgnoreCase))
                    {
                        string externalAdress = examineAddress(_twssSite.Uri.AbsoluteUri, false);
                        Address = externalAdress;
                    }
                    // Members are loaded here because buildCheckoutOwner later looks checkout
                    // owners up in _twssSite.Members.
                    _twssSite.GetMembersFromSiteCollection();
                    updateCurrentUserInfo();
                }
            }
            catch (Exception e)
            {
                // Cancellations are logged and followed by Logout like other errors, but no
                // message box is shown for them.
                if (!(e is OperationCanceledException))
                {
                    System.Windows.Forms.MessageBox.Show(
                        string.Format(
                        Resources.BrowseError,
                        Resources.SharePointServiceName,
                        e.Message),
                    Resources.MessageBoxTitle);
                }
                ClientLogManager.LogExceptionAsError(e, "REST", "SharePointManager.Login");

                Logout(host);
            }

            return ret;
        }

        public bool Login(string domain, string username, string password, IRemoteRequestHost host)
        {
            return false;
        }

        /// <summary>
        /// Runs through RestSyncronizationContext after the connection test; it does nothing once
        /// the site is gone or not logged in, and reports a failure to read the user with a message
        /// box and a log entry instead of throwing.
        /// </summary>
        private void OnTestConnectionCompleted(IRemoteRequestHost host)
        {
            if (_twssSite == null || !_twssSite.IsLoggedIn)
                return;

            try
            {
                updateCurrentUserInfo();
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(
                    string.Format(
                    Resources.BrowseError,
                    Resources.SharePointServiceName,
                    e.Message),
                    Resources.MessageBoxTitle);
                ClientLogManager.LogExceptionAsError(e, "REST", "SharePointManager.Login");
            }
        }

        /// <summary>
        /// Re-points the existing site object to another URL and tests the connection again without
        /// an owner window; it does nothing when no site object exists.
        /// </summary>
        private void rebuildTWSS(string url)
        {
            if (_twssSite != null)
            {
                _twssSite.Uri = new Uri(url);
                _twssSite.TestConnection(null);
            }
        }

        /// <summary>
        /// Removes the stored authorizations for the site's URI, or for Address when there is no
        /// site object, then drops the site and the current user so the next InitAsync logs in
        /// again.
        /// </summary>
        public void Logout(IRemoteRequestHost host)
        {
            // Removing all client app authorizations
            AuthorizationsManager.RemoveAuthorization(_twssSite?.Uri ?? new Uri(Address), true);
            _twssSite = null;
            CurrentUser = null;
        }

        /// <summary>
        /// Refreshes the access token through the site's authorization and raises SessionChanged
        /// only when the refresh returns true; with no site or no authorization it returns false
        /// without raising anything. Failures are logged and rethrown.
        /// </summary>
        public async Task<bool> RefreshAccessTokenAsync()
        {
            bool res = false;
            CancellationToken ct = CancellationToken.None;
            try
            {
                if (_twssSite?.Authorization != null)
                {
                    res = await _twssSite.Authorization.RefreshAccessTokenAsync(ct)
                        .ConfigureAwait(false)
                        ;
                    if (res)
                    { 
                        SessionChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (OperationCanceledException cxe)
            {
                // The extension may raise its own exception for a client timeout; otherwise the
                // original cancellation is rethrown unchanged.
                cxe.ThrowHttpClientTimeoutIfRequired(ct);
                throw;
            }
            catch (Exception e)
            {
                ClientLogManager.LogExceptionAsError(e, "REST", "RefreshAccessTokenAsync");
                throw;
            }

            return res;
        }

        /// <summary>
        /// Builds a new Uri from Address on every read and passes the authorization state as a hint
        /// to the connector's check.
        /// </summary>
        public bool IsSharepointOnline
        {
            get
            {
                return O365Comm.Utilities.General.IsSharepointOnlineUri(
                    new Uri(this.Address),
                    //If already authorized, and we have a valid CI, don't need to check again, it is sharepoint online.
                    _twssSite?.IsAuthorized ?? false ? FinalResult.IsSharepointOnline : FinalResult.None
                    );
            }
        }

        /// <summary>
        /// Empty while no site object exists; GraphSiteId embeds this value.
        /// </summary>
        public string SiteId
        {
            get
            {
                return _twssSite != null ? _twssSite.ID : string.Empty;
            }
        }

        public string SiteCollectionId
        {
            get
            {
                return _twssSite?.SiteCollectionId ?? string.Empty;
            }
        }

        /// <summary>
        /// Joins host, site collection id and site id with commas, the site key used in the Graph
        /// upload path; with host H, collection C and site S this yields "H,C,S", and with no site
        /// object the two ids are empty, giving "H,,".
        /// </summary>
        public string GraphSiteId
        {
            get
            {
                return new Uri(Address).Host + "," + this.SiteCollectionId + "," + this.SiteId;
            }
        }

        #region RemoteFilePlace Methods
        /// <summary>
        /// Shows the browse dialog in open mode, seeded with the last open location; on OK the
        /// chosen file is returned and the location remembered, otherwise a file with an empty id
        /// is returned.
        /// </summary>
        public RemoteFile OpenFile(IRemoteRequestHost host, EmjOpenFileMode mode = EmjOpenFileMode.Open, List<string> fileExtensions = null )
        {
            RemoteFile file = new SharePointRemoteFile(String.Empty);

            BrowseRemoteFileForm.EmjBrowseFormType browseType = BrowseRemoteFileForm.ConvertToBrowseFormType(mode);

            // inject last browsed state
            using (var dialog = new BrowseRemoteFileForm(this, Resources.SharePointServiceName, browseType, fileExtensions))
            {
                // The dialog icon is created from the small SharePoint bitmap resource on every
                // call.
                dialog.Icon = Icon.FromHandle(new Bitmap(Resources.SharePointSmall).GetHicon());
                // The remembered folder and path are restored before ShowDialog so the dialog
                // starts where the last open ended; both are null on first use or after sign-out.
                dialog.CurrentFolderInfo = m_lastOpenFolder;
                dialog.CurrentPath = m_openPath;
                if (dialog.ShowDialog(host?.HostWindow) == DialogResult.OK)
                {
                    // store last browsed location into rest save state
                    m_lastOpenFolder = dialog.CurrentFolderInfo;
                    m_openPath = dialog.CurrentPath;

                    file = dialog.SelectedFileInfo;
                }
                else if (dialog.IsSignedOut)
                {
                    // Sign-out clears both the open and the save state, not just the open state,
                    // before UiLoggedOut is raised.
                    m_lastOpenFolder = null;
                    m_lastSaveFolder = null;
                    m_openPath = null;
                    m_savePath = null;
                    OnUiLoggedOut();
                }
            }

            return file;
        }

        /// <summary>
        /// Shows the browse dialog in save mode, seeded with the last save location and the
        /// proposed file name. On OK it returns the selected existing file when the user chose to
        /// replace one, otherwise the current folder, and updates filename; on cancel it returns an
        /// item with an empty id and leaves filename unchanged.
        /// </summary>
        public RemoteItem SaveFile(ref string filename, out bool selectedExistingFile, IRemoteRequestHost host, List<string> fileExtensions = null)
        {
            RemoteItem folder = new RemoteItem(String.Empty);
            selectedExistingFile = false;
            using (var dialog = new BrowseRemoteFileForm(this, Resources.SharePointServiceName, BrowseRemoteFileForm.EmjBrowseFormType.Save, fileExtensions, filename))
            {
                dialog.Icon = Icon.FromHandle(new Bitmap(Resources.SharePointSmall).GetHicon());
                dialog.CurrentFolderInfo = m_lastSaveFolder;
                dialog.CurrentPath = m_savePath;

                if (dialog.ShowDialog(host?.HostWindow) == DialogResult.OK)
                {
                    m_lastSaveFolder = dialog.CurrentFolderInfo;
                    m_savePath = dialog.CurrentPath;
                    // selectedExistingFile tells the caller whether the returned item is a file to
                    // overwrite or a folder to create in.
                    selectedExistingFile = dialog.IsReplacingFile;
                    if (selectedExistingFile)
                    { 
                        folder = dialog.SelectedFileInfo;
                    }
                    else
                    {
                        folder = dialog.CurrentFolderInfo;

                    }
                    filename = dialog.Filename;
                }
                else if (dialog.IsSignedOut)
                {
                    m_lastOpenFolder = null;
                    m_lastSaveFolder = null;
                    m_openPath = null;
                    m_savePath = null;
                    OnUiLoggedOut();
                }
            }
            return folder;
        }

        /// <summary>
        /// Builds the internal address form site URI + {list guid}/item id/name, where any missing
        /// part is a '#' placeholder and an item or name is only used when the part before it is
        /// present; for list "ABC" with no item and a site URI ending in "/s/", this gives
        /// ".../s/{abc}/%23/%23".
        /// </summary>
        private string buildFileAddress(string listId, string fileId, string fileName = null)
        {
            string listAddr = "#";
            string fileAddr = "#";
            string nameAddr = "#";
            if (!string.IsNullOrEmpty(listId))
            {
                listAddr = ensureGuid(listId);
                if (!string.IsNullOrEmpty(fileId))
                {
                    fileAddr = fileId.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        nameAddr = fileName;
                    }
                }
            }

            // The replace runs over the whole formatted string, so a '#' inside the file name or
            // site URI is escaped to %23 as well as the placeholders.
            return string.Format("{0}{1}/{2}/{3}", _twssSite.Uri, listAddr, fileAddr, nameAddr).Replace("#", "%23");
        }

        /// <summary>
        /// With no list this is just the site URI; with a list but no item it is the list address
        /// with placeholders; otherwise it includes the item id and file name.
        /// </summary>
        private string buildFileAddress(O365Comm.Connectors.List list, O365Comm.Connectors.Item item)
        {
            if (list != null)
            {
                if (item != null)
                {
                    return buildFileAddress(list.ID, item.ID, item.FileName);
                }
                return buildFileAddress(list.ID, null, null);
            }
            return _twssSite.Uri.ToString();
        }

        public void ShareFile(string fileId, IRemoteRequestHost host)
        {
        }

        /// <summary>
        /// Login returns at once when already connected; the site's display URI is then opened
        /// through Process.Start, which hands it to the shell's default handler.
        /// </summary>
        public void ManagePermissions(string fileId, IRemoteRequestHost host)
        {
            if (Login(host))
            {
                Process.Start(_twssSite.DisplayUri.ToString());
            }
        }

        /// <summary>
        /// Reads the current user from the site and replaces CurrentUser; when the site returns no
        /// user, CurrentUser keeps its previous value.
        /// </summary>
        private void updateCurrentUserInfo()
        {
            var userInfo = _twssSite.GetCurrentUser();
            if (userInfo != null)
            {
                CurrentUser = new RemoteUser(userInfo.ID)
                {
                    Login = userInfo.AccountName,
                    Name = userInfo.DisplayName,
                };
            }
        }

        /// <summary>
        /// Asks the site for the current user on every call, not only on login, and returns null
        /// when InitAsync fails.
        /// </summary>
        public async Task<RemoteUser> GetCurrentUserInfoAsync(IRemoteRequestHost host)
        {
            if (!await InitAsync(host))
            {
                return null;
            }

            updateCurrentUserInfo();
            return CurrentUser;
        }

        /// <summary>
        /// Maps an external file URL to the internal address form. The site is first pointed at the
        /// URL's folder, its members and lists are reloaded when the site changed or they are
        /// empty, and the first document library whose root path prefixes the URL path is searched
        /// for the item. Returns null when the site is not authorized, the URL has no usable slash,
        /// no library matches or the item cannot be found.
        /// </summary>
        private string externalFileUrlToUDM(string originalUrl, IRemoteRequestHost host)
        {
            string res = null;
            if (_twssSite.IsAuthorized)
            {
                // The folder URL keeps everything up to and including the last slash, so a URL
                // ending in "/lib/a.docx" is reduced to the part ending in "/lib/".
                int lastIndex = originalUrl.LastIndexOf('/');
                if (lastIndex <= 0)
                {
                    return res;
                }
                Uri originalUri = new Uri(originalUrl);
                Uri siteUri = _twssSite.Uri;
                Uri adjustedUri = new Uri(originalUrl.Substring(0, lastIndex + 1));
                if (_twssSite.EnsureSiteEndpoint(adjustedUri, false))
                {
                    Uri newSiteUri = _twssSite.Uri;
                    // Members and the current user are reloaded when EnsureSiteEndpoint moved the
                    // site or no members are cached, so checkout owners are resolved against the
                    // right site.
                    if (siteUri != newSiteUri ||
                        (_twssSite.Members == null || _twssSite.Members.Count == 0))
                    {
                        _twssSite.GetMembersFromSiteCollection();
                        updateCurrentUserInfo();
                    }

                    // populate the adjusted site's state if it is different than current site or empty
                    if (siteUri != newSiteUri || (_twssSite.Lists == null || _twssSite.Lists.Count == 0))
                    {
                        _twssSite.GetLists();
                    }

                    // find list and id from url
                    string adjustedPath = originalUri.AbsolutePath.ToLowerInvariant();
                    O365Comm.Connectors.List spList = null;
                    // Only document libraries are considered and the first match wins, so the
                    // order of _twssSite.Lists decides which library is used when several roots
                    // match.
                    foreach (O365Comm.Connectors.List list in _twssSite.Lists)
                    {
                        if (list.ListType == O365Comm.Connectors.List.ListTypes.DocumentLibrary)
                        {
                            // Uri.EscapeUriString is take into account for OneDrive case
                            string listUri = Uri.EscapeUriString(list.RootPath).ToLowerInvariant();
                            if (!string.IsNullOrEmpty(listUri))
                            {
                                // The appended slash stops a library rooted at "/sites/t/doc" from
                                // matching a path such as "/sites/t/docs/a.docx", because
                                // "/sites/t/doc/" is not a prefix of it.
                                if (!listUri.EndsWith("/"))
                                {
                                    listUri = listUri + "/";                                
                                }
                                if (adjustedPath.StartsWith(listUri))
                                {
                                    spList = list;
                                    break;
                                }
                            }
                        }
                    }
                    if (spList != null)
                    {
                        // These list options are set before every read in this class, here before
                        // querying for the file.
                        spList.NoView = true;
                        spList.EnablePruneEmptyFolders = false;

                        var query = new O365Comm.Connectors.Query();
                        // A single-predicate query on FileRef, compared against the unescaped,
                        // lowercased path, loads just the wanted item instead of the whole
                        // library.
                        query.AddPredicate(O365Comm.Connectors.Query.Conjunctions.Or, new O365Comm.Connectors.Predicate(new O365Comm.Columns.Lookup("FileRef"), O365Comm.Connectors.Predicate.Comparisons.Equals, Uri.UnescapeDataString(adjustedPath)));
                        spList.RefreshItems(query, null, true, cViewFields);

                        // The lowercased path is decoded with each encoding in cItemPathEncodings
                        // until one matches an item's file reference.
                        O365Comm.Connectors.Item item = findItemByPath(spList, adjustedPath, cItemPathEncodings);
                        if (item == null)
                        {
                            // ensure all items are present if item not found
                            spList.ReadSerially(null, true, cViewFields, null, true);
                            // This second lookup runs after ReadSerially has loaded the whole
                            // library, for items the FileRef query did not return.
                            item = findItemByPath(spList, adjustedPath, cItemPathEncodings);
                        }

                        // this will be null if the document reference is pointing to another site (i.e. internal)
                        if (item != null)
                        {

                            // The result is the internal address of the found item, built from the
                            // list id, item id and file name.
                            res = buildFileAddress(spList, item);
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Same flow as externalFileUrlToUDM but for folder URLs: the whole URL, not its parent,
        /// selects the site, libraries are matched with IsBaseUriPath, and a URL equal to a library
        /// root maps to the library address itself without any item lookup.
        /// </summary>
        private string externalFolderUrlToUDM(string originalUrl, IRemoteRequestHost host)
        {
            string res = null;
            if (_twssSite.IsAuthorized)
            {
                Uri originalUri = new Uri(originalUrl);
                Uri siteUri = _twssSite.Uri;
                if (_twssSite.EnsureSiteEndpoint(originalUri, false))
                {
                    Uri newSiteUri = _twssSite.Uri;
                    if (siteUri != newSiteUri ||
                        (_twssSite.Members == null || _twssSite.Members.Count == 0))
                    {
                        _twssSite.GetMembersFromSiteCollection();
                        updateCurrentUserInfo();
                    }

                    // populate the adjusted site's state if it is different than current site or empty
                    if (siteUri != newSiteUri || (_twssSite.Lists == null || _twssSite.Lists.Count == 0))
                    {
                        _twssSite.GetLists();
                    }

                    // find list and id from url
                    string adjustedPath = originalUri.AbsolutePath.ToLowerInvariant();
                    bool isRootPath = false;
                    O365Comm.Connectors.List listItem = null;
                    foreach (O365Comm.Connectors.List list in _twssSite.Lists)
                    {
                        if (list.ListType == O365Comm.Connectors.List.ListTypes.DocumentLibrary)
                        {
                            // Uri.EscapeUriString is take into account for OneDrive
                            string listUri = Uri.EscapeUriString(list.RootPath).ToLowerInvariant();
                            if (!string.IsNullOrEmpty(listUri) && O365Comm.Utilities.General.IsBaseUriPath(listUri, adjustedPath))
                            {
                                listItem = list;
                                // When the URL is the library root, isRootPath skips the item
                                // query and the address names only the list.
                                isRootPath = listUri.Equals(adjustedPath, StringComparison.OrdinalIgnoreCase);
                                break;
                            }
                        }
                    }
                    if (listItem != null)
                    {
                        listItem.NoView = true;
                        listItem.EnablePruneEmptyFolders = false;

                        if (!isRootPath)
                        {
                            var query = new O365Comm.Connectors.Query();
                            query.AddPredicate(O365Comm.Connectors.Query.Conjunctions.Or, new O365Comm.Connectors.Predicate(new O365Comm.Columns.Lookup("FileRef"), O365Comm.Connectors.Predicate.Comparisons.Equals, Uri.UnescapeDataString(adjustedPath)));
                            listItem.RefreshItems(query, null, true, cViewFields);

                            O365Comm.Connectors.Item item = findItemByPath(listItem, adjustedPath, cItemPathEncodings);
                            if (item == null)
                            {
                                // ensure all items are present if item not found
                                listItem.ReadSerially(null, true, cViewFields, null, true);
                                item = findItemByPath(listItem, adjustedPath, cItemPathEncodings);
                            }

                            // this will be null if the document reference is pointing to another site (i.e. internal)
                            if (item != null)
                            {

                                res = buildFileAddress(listItem, item);
                            }
                        }
                        else
                        {
                            // The list-only address carries '#' placeholders for item and name,
                            // escaped to %23 by buildFileAddress.
                            res = buildFileAddress(listItem.ID, null, null);
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the first item whose file reference matches the path as decoded by one of the
        /// given encodings, trying them in order; returns null when none matches.
        /// </summary>
        private O365Comm.Connectors.Item findItemByPath(O365Comm.Connectors.List list, string path, IEnumerable<Encoding> encodings)
        {
            O365Comm.Connectors.Item foundItem = null;
            foreach (Encoding encoding in encodings)
            {
                // A null entry selects the HttpUtility overload that takes no encoding argument.
                string subPath = encoding == null ?
                                HttpUtility.UrlDecode(path) :
                                HttpUtility.UrlDecode(path, encoding);
                foundItem = list.FindItemByFileReference(subPath);
                if (foundItem != null)
                {
                    break;
                }
            }
            return foundItem;
        }

        /// <summary>
        /// Resolves a file address to a RemoteFile with checkout information, mapping external URLs
        /// to the internal form first. Returns null when login fails, when an external URL cannot
        /// be mapped, or when the item cannot be found.
        /// </summary>
        public async Task<RemoteFile> GetFileInfoAsync(string fileAddress, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host)
        {
            RemoteFile rf = null;
            if (!await InitAsync(host))
            {
                return rf;
            }

            await new ExtremeParallel.SynchronizationContextRemover();

            // ensure we're on the correct site
            SPRemoteAddress spFileAddress = new SPRemoteAddress(fileAddress);
            // Only use this method if fileAddress is an external link
            if (spFileAddress.IsExternal)
            {
                // If the mapping fails, fileAddress becomes null and the method returns null
                // without any further lookup.
                fileAddress = externalFileUrlToUDM(fileAddress, host);
            }

            if (!string.IsNullOrEmpty(fileAddress))
            {
                O365Comm.Connectors.Item item = null;
                // spFileAddress still describes the original address, so an external URL that was
                // mapped above skips getItemInfoAsync and relies on the fallback lookup below.
                if (!spFileAddress.IsExternal)
                {
                    item = await getItemInfoAsync(fileAddress);
                }
                // fallback for cases where getItemInfoAsync doesn't work
                if (item == null)
                {
                    item = await fileAddressToItemAsync(fileAddress);
                }
                if (item != null)
                {
                    // createRemoteFileAsync looks the item up again from the address to build the
                    // file, while checkout state is taken from the item found here.
                    rf = await createRemoteFileAsync(fileAddress, requiredFields: requiredFields);
                    buildCheckoutInformation(item, rf);
                }
            }

            return rf;
        }

        /// <summary>
        /// Decides whether an address belongs to this site. After normalization it must start with
        /// Address; with checkHostOnly that is enough. Otherwise an internal address compares its
        /// site Url, and an external one is compared as a whole, then by its parent folder, and
        /// finally by HTTP probes of "_api/web" that walk up the path until a compare succeeds or
        /// another web answers. Any exception gives false.
        /// </summary>
        public bool IsSiteAddress(string fileAddress, bool checkHostOnly)
        {
            bool res = false;

            // site address normalization
            if (Uri.IsWellFormedUriString(fileAddress, UriKind.Absolute))
            {
                // NOTE: Apply Normalization
                fileAddress = new Uri(fileAddress).ToString();
            }

            // The prefix test ignores case, so a mixed-case URL still matches the Address built by
            // examineAddress.
            if (fileAddress.StartsWith(Address, System.StringComparison.OrdinalIgnoreCase))
            {
                // With checkHostOnly, a prefix match is enough and no URI comparison or network
                // request is made.
                if (checkHostOnly)
                {
                    return true;
                }

                try
                {
                    Uri thisSiteAddress = new Uri(this.Address);
                    Uri fileSiteAddress;

                    SPRemoteAddress spFileAddress = new SPRemoteAddress(fileAddress);
                    // For internal addresses the site Url reported by SPRemoteAddress is compared
                    // with Address on scheme, host, port and path only.
                    if (!spFileAddress.IsExternal)
                    {
                        Uri spFileSiteAddress = new Uri(spFileAddress.Url);
                        res = Uri.Compare(
                            spFileSiteAddress,
                            thisSiteAddress,
                            UriComponents.HttpRequestUrl,
                            UriFormat.SafeUnescaped,
                            StringComparison.OrdinalIgnoreCase) == 0;
                    }
                    else
                    {
                        // Step a: for an external URL the whole URL is compared first, then, if it
                        // does not end with '/', its parent folder; a file directly in the site
                        // folder matches here without any request.
                        fileSiteAddress = new Uri(fileAddress);
                        res = Uri.Compare(
                            fileSiteAddress,
                            thisSiteAddress,
                            UriComponents.HttpRequestUrl,
                            UriFormat.SafeUnescaped,
                            StringComparison.OrdinalIgnoreCase) == 0;

                        if (!res)
                        {
                            if (!fileAddress.EndsWith("/"))
                            {
                                // a. Test path(-1)
                                int pathIndex = fileAddress.LastIndexOf("/");
                                if (pathIndex > 0)
                                {
                                    fileAddress = fileAddress.Substring(0, pathIndex + 1);
                                    fileSiteAddress = new Uri(fileAddress);
                                    res = Uri.Compare(
                                        fileSiteAddress,
                                        thisSiteAddress,
                                        UriComponents.HttpRequestUrl,
                                        UriFormat.SafeUnescaped,
                                        StringComparison.OrdinalIgnoreCase) == 0;
                                }
                            }
                        }

                        if (!res)
                        {
                            // The probes run on a background task while the ProgressForm's modal
                            // loop keeps this thread pumping messages; the form is closed through
                            // RestSyncronizationContext, which is set up here first.
                            RestSyncronizationContext.SetSynchronizationContext();
                            using (ProgressForm pForm = new ProgressForm(string.Empty))
                            {
                                pForm.Visible = false;

                                var isAuthorized = _twssSite?.IsAuthorized ?? false;

                                // An authorized client is used when the site is authorized;
                                // otherwise the probes go out without credentials.
                                var httpClient = isAuthorized ?
                                    O365Comm.REST.IO.GetHttpClient(_twssSite.Authorization) :
                                    O365Comm.REST.IO.GetNonAuthorizedHttpClient();

                                Task.Run(async () =>
                                {
                                    // b. Test for sharepoint/onedrive presence: check current path does not trigger a 404 error.
                                    bool canCheckPath = isAuthorized;
                                    // Step b: without authorization the server is first asked for
                                    // a web at a random GUID path under the address; the path walk
                                    // only runs if that request comes back as not found, meaning
                                    // missing webs answer with a not-found status there.
                                    if (!canCheckPath)
                                    {
                                        Uri webUri = new Uri(
                                         fileSiteAddress,
                                         string.Format("{0}/_api/web", Guid.NewGuid()));
                                        using (HttpResponseMessage resp = await httpClient.GetAsync(
                                                webUri,
                                                r => r.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/atom+xml")),
                                                CancellationToken.None))
                                        {
                                            canCheckPath = O365Comm.Utilities.General.IsNotFoundStatusCode(resp.StatusCode);
                                        }
                                    }

                                    // c. Check path-depth+1 loop
                                    int thisSiteAddresLength = this.Address.TrimEnd('/').Length;
                                    // Step c, with Address "/sites/t/" and a file under
                                    // "/sites/t/sub/lib/": the request for
                                    // "/sites/t/sub/lib/_api/web" returns not found, so the walk
                                    // moves up to "/sites/t/sub/"; if a web answers there, the
                                    // loop stops with false, otherwise it moves up to "/sites/t/"
                                    // and the comparison gives true.
                                    while (canCheckPath && !res && (fileAddress.Length >= this.Address.Length))
                                    {
                                        fileAddress = fileAddress.TrimEnd('/');
                                        // Once the trimmed address is as long as Address without
                                        // its slash, the walk has reached the site itself and the
                                        // result is true.
                                        if (fileAddress.Length == thisSiteAddresLength)
                                        {
                                            res = true;
                                        }
                                        else
                                        {
                                            Uri webUri = new Uri(
                                                fileSiteAddress,
                                                "_api/web");
                                            using (HttpResponseMessage resp = await httpClient.GetAsync(
                                                    webUri,
                                                    r => r.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/atom+xml")),
                                                    CancellationToken.None))
                                            {
                                                // A success or not-authorized answer means a web
                                                // exists at this level, so the address belongs to
                                                // that web and the loop stops with res still false.
                                                if (resp.IsSuccessStatusCode || O365Comm.Utilities.General.IsNotAuthorizedStatusCode(resp.StatusCode))
                                                {
                                                    break;
                                                }
                                                // A URL without any slash past the first character
                                                // cannot be shortened, so the loop ends without a
                                                // match.
                                                int pathIndex = fileAddress.LastIndexOf("/");
                                                if (pathIndex > 0)
                                                {
                                                    fileAddress = fileAddress.Substring(0, pathIndex + 1);
                                                    fileSiteAddress = new Uri(fileAddress);
                                                    res = Uri.Compare(
                                                        fileSiteAddress,
                                                        thisSiteAddress,
                                                        UriComponents.HttpRequestUrl,
                                                        UriFormat.SafeUnescaped,
                                                        StringComparison.OrdinalIgnoreCase) == 0;
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }).ContinueWith(t =>
                                {
                                    // The continuation runs however the probe task ends, so the
                                    // close request is posted even if a probe throws; the lambda's
                                    // writes to the captured res and fileAddress are read after
                                    // ShowDialog returns.
                                    RestSyncronizationContext.Post(state => pForm.Close(), null);
                                });


                                // ShowDialog blocks here until the posted Close runs, which is how
                                // this synchronous method waits for the asynchronous probes.
                                pForm.ShowDialog();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // something wrong happened
                    res = false;
                }
            }

            return res;
        }

        /// <summary>
        /// Returns a one-element path holding only the site as a folder that can be opened and
        /// edited but not deleted or renamed; the list itself is not part of the path.
        /// </summary>
        private List<RemoteBase> buildPathCollection(O365Comm.Connectors.List list)
        {
            List<RemoteBase> col = new List<RemoteBase>();

            var site = new SharePointRemoteFolder(_twssSite.ID)
            {
                Name = _twssSite.DisplayName,
                ParentId = null,
                Permissions = new RemotePermissions()
                {
                    CanEdit = true,
                    CanOpen = true,
                    CanDelete = false,
                    CanRename = false,
                },
                CreatedAt = _twssSite.CreatedOn,
                ModifiedAt = _twssSite.ModifiedOn,
            };
            col.Insert(0, site);

            return col;
        }

        /// <summary>
        /// The item's file URI is unescaped before its folder part is taken.
        /// </summary>
        private List<RemoteBase> buildPathCollection(O365Comm.Connectors.Item item)
        {
            return buildPathCollection(Uri.UnescapeDataString(item.FileUri.ToString()));
        }

        /// <summary>
        /// Returns a one-element path whose only entry carries the site id and, as its name, the
        /// URL up to and including the last '/'.
        /// </summary>
        private List<RemoteBase> buildPathCollection(string url)
        {
            List<RemoteBase> col = new List<RemoteBase>();

            var site = new RemoteItem(_twssSite.ID);
            string fileName = url;
            int pathIndex = fileName.LastIndexOf("/");

            // because of LinkFile, fileName can contain the whole path, not just the file name
            if (pathIndex >= 0)
            {
                // For "/sites/t/lib/a.docx" the name becomes "/sites/t/lib/"; a string without a
                // slash is kept whole.
                fileName = fileName.Substring(0, pathIndex + 1);
            }
            site.Name = fileName;
            site.ParentId = null;
            col.Insert(0, site);

            return col;
        }

        /// <summary>
        /// Describes a folder address as a RemoteFolder: an address with neither list nor item id
        /// becomes the synthetic root "0" listing the libraries, a list-only address becomes the
        /// library, and an item address becomes that folder item. Returns null when login fails or
        /// the list or item is not found.
        /// </summary>
        public async Task<RemoteFolder> GetFolderInfoAsync(string folderAddress, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host)
        {
            if (!await InitAsync(host))
            {
                return null;
            }

            // ensure list (and its items) are loaded
            await getFolderItems_fillListAsync(folderAddress);

            // The list cache is filled first so getList and the item lookup below see the
            // libraries and the folder's items.
            SPRemoteAddress spFolderAddress = new SPRemoteAddress(folderAddress);
            // root site addresses go to list all of the sharepoint's document libraries
            if (spFolderAddress.ListId == null && spFolderAddress.ItemId == null)
            {
                // The root folder uses id "0", the same value GetFolderItemsAsync treats as the
                // library listing, and cannot be edited, deleted or renamed.
                return new SharePointRemoteFolder("0")
                {
                    PathCollection = new List<RemoteBase>(),
                    Permissions = new RemotePermissions()
                    {
                        CanOpen = true,
                        CanEdit = false,
                        CanDelete = false,
                        CanRename = false,
                    },
                    CreatedAt = _twssSite.CreatedOn,
                    ModifiedAt = _twssSite.ModifiedOn,
                    Name = _twssSite.DisplayUri.ToString(),
                };
            }

            // before fetching item, check to see if the item needed is a list
            // if it is just set this as the item info
            
            if (spFolderAddress.ItemId == null)
            {
                // getList also sets IsVersionSupported from this library's versioning setting.
                O365Comm.Connectors.List spList = getList(spFolderAddress.ListId);
                if (spList == null)
                {
                    return null;
                }

                SharePointRemoteFolder rf = new SharePointRemoteFolder(folderAddress)
                {
                    Permissions = new RemotePermissions()
                    {
                        CanEdit = true,
                        CanOpen = true,
                        CanDelete = false,
                        CanRename = false,
                    },
                    CreatedAt = spList.CreatedOn,
                    ModifiedAt = spList.ModifiedOn,
                    Name = spList.DisplayName,
                };

                // The path collection is only built when the caller asks for it in requiredFields.
                if (requiredFields.HasFlag(RemoteItem.EmjFields.PathCollection))
                    rf.PathCollection = buildPathCollection(spList);

                return rf;
            }
            else
            {
                // otherwise continue to see if it is an item

                O365Comm.Connectors.Item item = await fileAddressToItemAsync(folderAddress);
                if (item == null)
                {
                    return null;
                }

                // Rename permission mirrors edit permission, as for every item converted in this
                // class.
                SharePointRemoteFolder rf = new SharePointRemoteFolder(folderAddress)
                {
                    Permissions = new RemotePermissions()
                    {
                        CanEdit = item.CanEdit,
                        CanOpen = item.CanOpen,
                        CanDelete = item.CanDelete,
                        CanRename = item.CanEdit,
                    },
                    CreatedAt = item.CreatedOn,
                    ModifiedAt = item.ModifiedOn,
                    Name = item.FileName 
                };

                if (requiredFields.HasFlag(RemoteItem.EmjFields.PathCollection))
                    rf.PathCollection = buildPathCollection(item);

                return rf;
            }
        }


        /// <summary>
        /// ID can come with the delimiter from watermark
        /// websever is always expecting an ID with this delimiters
        /// User give ID without the delimiter
        /// </summary>
        /// <param name="id">Id to adjust if necesary</param>
        /// <returns></returns>
        private string ensureGuid(string id)
        {
            // Lowercases and wraps the id in braces when they are missing: "ABC" and "{ABC}" both
            // become "{abc}", so ids from either source compare equal in getList.
            id = id.ToLowerInvariant();
            if (!id.StartsWith("{"))
            {
                id = "{" + id;
            }

            if (!id.EndsWith("}"))
            {
                id += "}";
            }

            return id;
        }

        /// <summary>
        /// Reloads the site's lists and returns each visible document library as a folder addressed
        /// by its list id alone, with an empty path, the site as parent, and open and edit but no
        /// delete or rename rights.
        /// </summary>
        private List<RemoteItem> getFolderItems_root()
        {
            List<RemoteItem> rfList = new List<RemoteItem>();

            _twssSite.GetLists();
            foreach (O365Comm.Connectors.List list in _twssSite.Lists)
            {
                if (list.ListType == O365Comm.Connectors.List.ListTypes.DocumentLibrary)
                {
                    // Hidden document libraries are left out of the listing.
                    if (list.Hidden)
                    {
                        continue;
                    }

                    // reference list by delimited guid
                    string listId = ensureGuid(list.ID);

                    // buildFileAddress applies ensureGuid again, which leaves an already braced,
                    // lowercased id unchanged.
                    rfList.Add(new SharePointRemoteFolder(buildFileAddress(listId, null, null))
                                   {
                                       PathCollection = new List<RemoteBase>(),
                                       Name = list.DisplayName,
                                       ParentId = _twssSite.ID,
                                       Permissions = new RemotePermissions() 
                                       { 
                                           CanOpen = true, 
                                           CanEdit = true,
                                           CanDelete = false, 
                                           CanRename = false,
                                       },
                                       CreatedAt = list.CreatedOn,
                                       ModifiedAt = list.ModifiedOn
                                   });
                }
            }

            return rfList;
        }

        /// <summary>
        /// Finds a cached list by id, comparing both sides after ensureGuid so case and braces do
        /// not matter; returns null for an empty id or no match. It only searches lists already
        /// loaded on the site.
        /// </summary>
        private O365Comm.Connectors.List getList(string listId)
        {
            if (string.IsNullOrEmpty(listId))
            {
                return null;
            }

            // ensure working with delimited guid
            listId = ensureGuid(listId);

            O365Comm.Connectors.List spList = null;
            try
            {
                foreach (O365Comm.Connectors.List list in _twssSite.Lists)
                {
                    if (ensureGuid(list.ID) == listId)
                    {
                        spList = list;
                        // Side effect: the matched list's versioning setting becomes the value of
                        // IsVersionSupported.
                        IsVersionSupported = spList.EnableVersioning;
                        break;
                    }
                }
            }
            catch(Exception e)
            {
                // An exception during the scan is only written to the console, and the method
                // returns whatever was matched before it, usually null.
                Console.WriteLine(e.Message);
            }

            return spList;
        }

        /// <summary>
        /// Makes sure the site, its lists and the items of the addressed folder are loaded, then
        /// returns the list or null. The work runs on a thread-pool thread, and the list's cached
        /// items are replaced by the folder's items, or cleared when the addressed item cannot be
        /// found.
        /// </summary>
        private async Task<O365Comm.Connectors.List> getFolderItems_fillListAsync(string folderAddress)
        {
            SPRemoteAddress spFolderAddress = new SPRemoteAddress(folderAddress);
            O365Comm.Connectors.List spList = null;
            await Task.Run(() =>
            {
                // need to check address again here (in case the address got reassigned)
                if (spFolderAddress.Url != null
                    && Uri.Compare(_twssSite.Uri,
                            new Uri(spFolderAddress.Url),
                            UriComponents.AbsoluteUri,
                            UriFormat.SafeUnescaped,
                            StringComparison.OrdinalIgnoreCase)
                        != 0)
                {
                    // The site is re-pointed when the address belongs to a different site URL than
                    // the one currently loaded.
                    rebuildTWSS(spFolderAddress.Url);
                }
                
                // populate local site->list cache
                if (_twssSite.Lists.Count == 0 || folderAddress == "0")
                {
                    // Lists are reloaded when none are cached or when the root "0" is requested;
                    // the folders built by getFolderItems_root are discarded here.
                    getFolderItems_root();
                }

                spList = getList(spFolderAddress.ListId);
                if (spList != null)
                {
                    spList.NoView = true;
                    spList.EnablePruneEmptyFolders = false;

                    // ensure list items are loaded
                    bool result = true;

                    // Without an item id, the library root is the folder whose contents are read.
                    string fileDirRef = spList.ServerRelativeUrl;

                    if (!string.IsNullOrEmpty(spFolderAddress.ItemId))
                    {
                        O365Comm.Connectors.Item res = spList.FindOrQueryItem(spFolderAddress.ItemId, cViewFields, null);
                        if (res != null)
                        {
                            // A folder item is read by its own URL, while a file item leads to its
                            // parent folder, so addressing a file loads its siblings.
                            fileDirRef = res.CanContainSubItems ? res.ServerRelativeUrl : res.ParentFileReference;
                        }
                        else
                        {
                            result = false;
                        }
                    }

                    if (result)
                    {
                        // Query faster by using location
                        O365Comm.Connectors.Query query = null;
                        // When the list has a FileDirRef column, the read is limited to items
                        // directly in that folder; without it the query stays null and
                        // ReadSerially runs without this filter.
                        var fileDirRefColumn = spList.FindSchemaColumn("FileDirRef", true);
                        if (fileDirRefColumn != null)
                        {
                            query = new O365Comm.Connectors.Query(
                                new List<O365Comm.Connectors.Predicate>()
                                {
                                    new O365Comm.Connectors.Predicate(fileDirRefColumn, O365Comm.Connectors.Predicate.Comparisons.Equals, fileDirRef)
                                }
                            );
                        }
                        spList.ReadSerially(null, true, cViewFields, query, true);
                    }
                    else
                    {
                        // Clearing the items when the addressed item is missing keeps callers from
                        // listing another folder's stale contents.
                        spList.Items.Clear();
                    }
                }
            });
            return spList;
        }


        /// <summary>
        /// Returns null without any request when the id is null or empty, for example for a
        /// list-only address; otherwise runs FindOrQueryItem on a thread-pool thread.
        /// </summary>
        private async Task<O365Comm.Connectors.Item> findOrQueryItemAsync(O365Comm.Connectors.List list, string id, string extraViewFields)
        {
            O365Comm.Connectors.Item result = null;
            if (!string.IsNullOrEmpty(id))
            { 
                {
                    await Task.Run(() =>
                    {
                        result = list.FindOrQueryItem(id, extraViewFields, null);
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Re-points the site when the address names another site URL, loads lists if none are
        /// cached, then refreshes the addressed item with cViewFields on a thread-pool thread.
        /// Several callers await it only for these side effects and look the item up again
        /// afterwards.
        /// </summary>
        private async Task<O365Comm.Connectors.Item> getItemInfoAsync(string itemAddress)
        {
            O365Comm.Connectors.Item result = null;
            await Task.Run(() =>
            {
                SPRemoteAddress spFileAddress = new SPRemoteAddress(itemAddress);

                // need to check address again here (in case the address got reassigned)
                if (spFileAddress.Url != null
                    && Uri.Compare(_twssSite.Uri,
                            new Uri(spFileAddress.Url),
                            UriComponents.AbsoluteUri,
                            UriFormat.SafeUnescaped,
                            StringComparison.OrdinalIgnoreCase)
                        != 0)
                {
                    rebuildTWSS(spFileAddress.Url);
                }

                // populate local site->list cache
                if (_twssSite.Lists.Count == 0 || itemAddress == "0")
                {
                    getFolderItems_root();
                }

                O365Comm.Connectors.List spList = getList(spFileAddress.ListId);
                if (spList != null)
                {
                    spList.NoView = true;
                    spList.EnablePruneEmptyFolders = false;

                    // Returns null when the list is not found, leaving result at its default.
                    result = spList.RefreshItem(spFileAddress.ItemId,
                                                      viewFields: cViewFields);
                }
            });
            return result;
        }

        /// <summary>
        /// Compares the id part of a checkout attribute with CurrentUser.Id; false when no current
        /// user is known.
        /// </summary>
        private bool isCurrentUser(string checkoutUser)
        {
            string userId = this.TrimUserIdFromAttribute(checkoutUser);
            return this.CurrentUser != null && this.CurrentUser.Id == userId;
        }

        /// <summary>
        /// Resolves the checkout owner from the site's loaded members by id, falling back to a user
        /// built from the attribute's own id and name parts when no member matches.
        /// </summary>
        private RemoteUser buildCheckoutOwner(string checkoutUser)
        {
            RemoteUser owner = null;
            string userId = this.TrimUserIdFromAttribute(checkoutUser);
            O365Comm.Connectors.Member member = _twssSite.Members.FirstOrDefault(m => m.ID == userId);
            if (member != null)
            {
                owner = new RemoteUser(member.ID)
                {
                    Login = member.AccountName,
                    Name = member.DisplayName,
                };
            }
            else
            {
                // The fallback has no login, only the id and the display name taken from the
                // attribute.
                owner = new RemoteUser(userId)
                {
                    Name = this.TrimUserNameFromAttribute(checkoutUser)
                };
            }
            return owner;
        }

        /// <summary>
        /// An item counts as checked out when its CheckoutUserId attribute is non-empty; otherwise
        /// the file gets a default RemoteCheckOut.
        /// </summary>
        private void buildCheckoutInformation(O365Comm.Connectors.Item item, RemoteFile rf)
        {
            string checkoutUserValue = item.GetAttributeValue(cCheckoutUserIdKey, true);
            if (!string.IsNullOrEmpty(checkoutUserValue))
            {
                rf.CheckedOut = new RemoteCheckOut
                {
                    IsCheckedOut = true,
                    IsCheckedOutByCurrentUser = this.isCurrentUser(checkoutUserValue),
                    Owner = this.buildCheckoutOwner(checkoutUserValue),
                };
            }
            else
            {
                rf.CheckedOut = new RemoteCheckOut();
            }
        }

        private bool isCheckedOut(O365Comm.Connectors.Item item)
        {
            string checkoutUserValue = item.GetAttributeValue(cCheckoutUserIdKey, true);
            return !string.IsNullOrEmpty(checkoutUserValue);
        }

        private bool isCheckedOutByMe(O365Comm.Connectors.Item item)
        {
            string checkoutUserValue = item.GetAttributeValue(cCheckoutUserIdKey, true);
            return !string.IsNullOrEmpty(checkoutUserValue) && this.isCurrentUser(checkoutUserValue);
        }

        /// <summary>
        /// Removes the checkout keys from the item's local values, so isCheckedOut and
        /// buildCheckoutInformation report the item as not checked out until it is read again.
        /// </summary>
        private void cleanCheckoutInformation(O365Comm.Connectors.Item item)
        {
            if (item.KeyValuePairs.ContainsKey(cCheckoutUserKey))
            {
                item.KeyValuePairs.Remove(cCheckoutUserKey);
            }
            if (item.KeyValuePairs.ContainsKey(cCheckoutUserIdKey))
            {
                item.KeyValuePairs.Remove(cCheckoutUserIdKey);
            }
        }

        /// <summary>
        /// Lists a folder: the root "0" or the exact site URI string returns the document
        /// libraries; any other address fills the list for that folder and converts every loaded
        /// item into a folder or file entry. Returns an empty list when login fails or the list is
        /// not found.
        /// </summary>
        public async Task<List<RemoteItem>> GetFolderItemsAsync(string folderAddress, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host)
        {
            if (!await InitAsync(host))
            {
                return new List<RemoteItem>();
            }

            // For first open dialog it should retrieve the list of available libraries
            if (folderAddress == "0" || folderAddress == _twssSite.Uri.ToString())
            {
                return getFolderItems_root();
            }

            // The items enumerated below are whatever this fill left in the list, limited to the
            // folder when the FileDirRef query could be used.
            O365Comm.Connectors.List spList = await getFolderItems_fillListAsync(folderAddress);

            // clean and repopulate descendants
            List<RemoteItem> ret = new List<RemoteItem>();
            if (spList != null)
            {
                foreach (O365Comm.Connectors.Item item in spList.Items)
                {
                    RemoteItem remoteItem = null;
                    if (item.CanContainSubItems)
                    {
                        remoteItem = new SharePointRemoteFolder(buildFileAddress(spList, item));
                    }
                    else
                    {
                        // Files record whether the library requires checkout and get their current
                        // checkout state.
                        remoteItem = new SharePointRemoteFile(buildFileAddress(spList, item))
                        {
                            RequireExplicitCheckout = spList.RequireCheckout
                        };
                        this.buildCheckoutInformation(item, (RemoteFile)remoteItem);
                    }
                    if (requiredFields.HasFlag(RemoteItem.EmjFields.PathCollection))
                        remoteItem.PathCollection = buildPathCollection(item);
                    // CreatedBy is split into id and name, so a value like "7;#Display Name" gives
                    // owner id "7" and name "Display Name".
                    remoteItem.Owner = new RemoteUser(this.TrimUserIdFromAttribute(item.CreatedBy));
                    remoteItem.Owner.Name = this.TrimUserNameFromAttribute(item.CreatedBy);
                    if (item.CanContainSubItems)
                    {
                        remoteItem.Name = item.FileName;
                    }
                    else
                    {
                        remoteItem.Name = item.FileName;
                        remoteItem.Size = item.FileSize;
                    }
                    remoteItem.CreatedAt = item.CreatedOn;
                    remoteItem.ModifiedAt = item.ModifiedOn;
                    // Every entry's parent is the address as given by the caller, not a rebuilt
                    // address.
                    remoteItem.ParentId = folderAddress;
                    remoteItem.Permissions = new RemotePermissions()
                    {
                        CanOpen = item.CanOpen,
                        CanEdit = item.CanEdit,
                        CanDelete = item.CanDelete,
                        CanRename = item.CanEdit
                    };
                    ret.Add(remoteItem);
                }
            }

            return ret;
        }

        /// <summary>
        /// Creates a file from a local path in the given folder, mapping an external folder URL
        /// first. The new file is reread from the server, and if the library left it checked out it
        /// is checked in at once with an empty comment. Returns null when login, mapping or the
        /// list lookup fails; a name clash becomes RemoteNameConflictException.
        /// </summary>
        public async Task<RemoteFile> CreateFileAsync(string path, string folderAddress, string filename, IRemoteRequestHost host)
        {
            RemoteFile res = null;

            if (!await InitAsync(host))
            {
                return res;
            }

            try
            {
                SPRemoteAddress spFolderAddress = new SPRemoteAddress(folderAddress);
                if (spFolderAddress.IsExternal)
                {
                    folderAddress = externalFolderUrlToUDM(folderAddress, host);
                }

                if (!string.IsNullOrEmpty(folderAddress))
                {
                    O365Comm.Connectors.List list = await getFolderItems_fillListAsync(folderAddress);
                    // The root "0" is not a library, so no file is created there.
                    if (list != null && folderAddress != "0")
                    {
                        spFolderAddress = new SPRemoteAddress(folderAddress);

                        // The token is fetched from the host before each step, so a cancellation
                        // requested mid-way stops the next step.
                        CancellationToken ct = host.GetCancellationToken();
                        ct.ThrowIfCancellationRequested();
                        
                        // does the item exist already?
                        O365Comm.Connectors.Folder folder = await findOrQueryItemAsync(list, spFolderAddress.ItemId, cViewFields) as O365Comm.Connectors.Folder;

                        // The folder is null when the address names the library itself or the item
                        // found is not a folder; that value is passed to CreateAsync as is.
                        O365Comm.Connectors.File item = await O365Comm.Connectors.File.CreateAsync(path, filename, list, folder);

                        ct = host.GetCancellationToken();
                        ct.ThrowIfCancellationRequested();

                        if (item != null)
                        {
                            // createRemoteFile is asked to refresh, so the returned file reflects
                            // server values after the upload.
                            res = createRemoteFile(list, item, true);

                            ct = host.GetCancellationToken();
                            ct.ThrowIfCancellationRequested();

                            // A new file that reports as checked out is checked in straight away;
                            // if that check-in returns null, the checked-out result is kept.
                            this.buildCheckoutInformation(item, res);

                            if (res.CheckedOut?.IsCheckedOut ?? false)
                            {
                                // check in file if files are forced to be checked out
                                RemoteFile resCI = await this.CheckInFileAsync(res.Id, string.Empty, host);
                                if (resCI != null)
                                {
                                    res = resCI;
                                }
                            }
                            // The parent is the folder address after any external mapping.
                            res.ParentId = folderAddress;
                        }
                    }
                }
            }
            // Test: OneDrive with 3 levels
            //  Save Dialog: File with the same name does exist
            catch (SPException spx) when (spx.SPCode == SharePointErrorInfo.c_nameExistsCode)
            {
                throw new RemoteNameConflictException(spx.Message, spx);
            }
            return res;
        }

        /// <summary>
        /// Checks in a file and returns it rebuilt from the server, or null when login fails, the
        /// list is missing, the item is not a file, or the check-in reports false. The check-in
        /// type depends on whether the library requires checkout and whether versioning is on.
        /// </summary>
        public async Task<RemoteFile> CheckInFileAsync(string fileAddress, string comment, IRemoteRequestHost host)
        {
            bool res = false;
            RemoteFile fileResult = null;
            if (!await InitAsync(host))
            {
                return fileResult;
            }
            // Called to refresh the item and make sure the site and lists are loaded before the
            // lookups below.
            await getItemInfoAsync(fileAddress);

            SPRemoteAddress spFileAddress = new SPRemoteAddress(fileAddress);
            O365Comm.Connectors.List list = getList(spFileAddress.ListId);
            if (list != null)
            {
                O365Comm.Connectors.Item item = await fileAddressToItemAsync(fileAddress);
                O365Comm.Connectors.File file = item as O365Comm.Connectors.File;
                if (file != null)
                {
                    try
                    {
                        try
                        {
                            if (list.RequireCheckout)
                            {
                                if (list.EnableVersioning)
                                {
                                    res = (await file.CheckinAsync(comment, "1"/*Major Version (0.1->1.0)*/));
                                }
                                else
                                {
                                    res = (await file.CheckinAsync(comment, "2"/*New version is published (1.0->1.0)*/));
                                }
                            }
                            else
                            {
                                res = (await file.CheckinAsync(comment, "0"/*Create a new version of the file (1.0->1.0)*/));
                            }
                        }
                        catch (Exception)
                        {
                            // safe ignore unless we need to
                            res = !isCheckedOut(file);
                            // A failing check-in is ignored when the refreshed item no longer
                            // shows a checkout, otherwise the exception is rethrown to the outer
                            // handler.
                            if (!res)
                            {
                                throw;
                            }
                        }

                        // if checkin was successful we need to reload the data and update checkout values
                        if (res)
                        {
                            // The local checkout keys are cleared before the file is rebuilt, so
                            // the checkout information built afterwards reports it as checked in.
                            this.cleanCheckoutInformation(file);
                            fileResult = createRemoteFile(list, file, true);
                            this.buildCheckoutInformation(file, fileResult);
                        }

                        // Reached whenever the check-in path ends without exception, including
                        // when it returned false.
                        CheckinFailedDueToRequiredFields = false;
                    }
                    catch (SPException spx)
                    {
                        // Only this one code sets the flag; the exception is rethrown either way,
                        // and exceptions that are not SPException leave the flag unchanged.
                        if (spx.SPCode == -2146232832)
                        {
                            CheckinFailedDueToRequiredFields = true;
                        }
                        throw;
                    }
                }
            }

            return fileResult;
        }

        /// <summary>
        /// Checks out a file and returns whether it is now checked out by the current user; a
        /// failing call is accepted when the refreshed item already shows the current user as the
        /// one holding the checkout.
        /// </summary>
        public async Task<bool> CheckOutFileAsync(string fileAddress, IRemoteRequestHost host)
        {
            bool res = false;

            if (!await InitAsync(host))
            {
                return res;
            }
            await getItemInfoAsync(fileAddress);

            O365Comm.Connectors.Item item = await fileAddressToItemAsync(fileAddress);
            O365Comm.Connectors.File file = item as O365Comm.Connectors.File;

            if (file != null)
            {
                try
                {
                    res = (await file.CheckoutAsync());
                }
                catch (Exception)
                {
                    res = this.isCheckedOutByMe(file);
                    if (!res)
                    {
                        throw;
                    }
                }
                if (res)
                {
                    // The local marker uses the same "id;name" shape that TrimUserIdFromAttribute
                    // reads, so with user id "7" and name "Display Name" it stores "7;Display
                    // Name" and isCurrentUser then matches "7".
                    ColumnData data = new ColumnData(this.CurrentUser.Id + ";" + this.CurrentUser.Name, null);
                    file.KeyValuePairs[cCheckoutUserIdKey] = data;
                }
            }

            return res;
        }

        /// <summary>
        /// Discards a checkout; a failing call is accepted when the refreshed item no longer shows
        /// a checkout, and on success the local checkout keys are cleared.
        /// </summary>
        public async Task<bool> DiscardCheckOutAsync(string fileAddress, IRemoteRequestHost host)
        {
            bool res = false;
            if (!await InitAsync(host))
            {
                return res;
            }
            await getItemInfoAsync(fileAddress);

            O365Comm.Connectors.Item item = await fileAddressToItemAsync(fileAddress);
            O365Comm.Connectors.File file = item as O365Comm.Connectors.File;

            if (file != null)
            {
                try
                { 
                    res = (await file.CancelCheckoutAsync());
                }
                catch (Exception)
                {
                    res = !isCheckedOut(file);
                    if (!res)
                    {
                        throw;
                    }
                }
                if (res)
                {
                    this.cleanCheckoutInformation(file);
                }
            }

            return res;
        }

        /// <summary>
        /// Replaces the content of an existing file item with a local file, through Microsoft Graph
        /// for SharePoint Online when Graph is enabled, otherwise through the connector's REST
        /// upload. Returns the reread file with checkout state, or null when login, the list or the
        /// file item is missing; errors are logged and rethrown.
        /// </summary>
        public async Task<RemoteFile> UploadFileAsync(string path, string fileAddress, IRemoteRequestHost host)
        {
            RemoteFile res = null;
            try
            {
                if (!await InitAsync(host))
                {
                    return res;
                }

                O365Comm.Connectors.List list = await getFolderItems_fillListAsync(fileAddress);
                // only allow uploading after we've refreshed the folder list
                // if this isn't done first, any uploaded items may wipe out
                //  existing list items
                if (list != null)
                {
                    SPRemoteAddress spFileAddress = new SPRemoteAddress(fileAddress);
                    // The file item must already exist in the loaded folder; an address of a
                    // folder or an unknown item yields null without uploading.
                    O365Comm.Connectors.File spFile = list.FindItem(spFileAddress.ItemId) as O365Comm.Connectors.File;
                    if (spFile != null)
                    {
                        bool pResult = false;

                        // Ms Graph API allows Private Firewall Infrastructura but not in a private Sharepoint On Premises Network.
                        if (IsSharepointOnline && AuthorizationsManager.IsUseMsGraph())
                        {
                            #region Graph API Upload.
                            ClientLogManager.LogDebug("Upload by MsGraph API: Start.", "REST", "SharePointPlace.UploadFileAsync");
                            Microsoft.Graph.GraphServiceClient graphClient = new Microsoft.Graph.GraphServiceClient("https://graph.microsoft.com/v1.0", new Microsoft.Graph.DelegateAuthenticationProvider(async (requestMessage) =>
                            {
                                // The bearer header is only set for work or school authorization
                                // with a token provider; otherwise the Graph request is sent
                                // without it.
                                if (_twssSite.Authorization.Method == EmjAuthorizationMethod.WorkOrSchool && _twssSite.Authorization.AccessTokenProvider != null)
                                {
                                    await _twssSite.Authorization.AccessTokenProvider.GetAccessTokenAsync(host.CancellationToken, 5);
                                    var tk = _twssSite.Authorization.GraphAccessToken;
                                    requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tk);
                                }
                            }));

                            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, RemoteConstants.FileBufferSize, true))
                            {
                                // The upload session targets the item's drive item, addressed
                                // through GraphSiteId, the list id and the item id.
                                Microsoft.Graph.UploadSession uploadSession = await graphClient
                                    .Sites[this.GraphSiteId]
                                    .Lists[list.ID]
                                    .Items[spFile.ID]
                                    .DriveItem
                                    .CreateUploadSession()
                                    .Request()
                                    .PostAsync(host.CancellationToken);

                                // The upload counts as successful when the chunked provider
                                // returns a non-null result.
                                pResult = await (new Microsoft.Graph.ChunkedUploadProvider(uploadSession, graphClient, fileStream, 327680)
                                                 .UploadAsync(host.CancellationToken)) != null;
                            }
                            ClientLogManager.LogDebug("Upload by MsGraph API: End.", "REST", "SharePointPlace.UploadFileAsync");
                            #endregion
                        }
                        else
                        {
                            #region Rest API Upload.
                            pResult = await spFile.UploadAsync(path, host.GetCancellationToken());
                            #endregion
                        }
                        if (pResult)
                        {
                            // The file is reread from the server so its size and dates reflect the
                            // new content.
                            res = createRemoteFile(list, spFile, true);
                            this.buildCheckoutInformation(spFile, res);
                        }
                    }
                }
            }
            catch (OperationCanceledException cxe)
            {
                cxe.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken());
                throw;
            }
            catch (Exception e)
            {
                ClientLogManager.LogExceptionAsError(e, "REST", "SharePointPlace.UploadFileAsync");
                throw;
            }

            return res;
        }

        /// <summary>
        /// Streams an external URL into the given path with the site's authorized client. Returns
        /// false for non-success status, empty content or other errors; cancellations and timeouts
        /// are rethrown.
        /// </summary>
        private async Task<bool> DownloadExternalFileAsync(string path, SPRemoteAddress spRemoteAddress, IRemoteRequestHost host)
        {
            bool res = false;
            try
            {
                var ct = host.GetCancellationToken();
                // Headers-only completion lets the body be copied as a stream instead of being
                // buffered first.
                using (HttpResponseMessage response = await (await O365Comm.REST.IO.GetHttpClientAsync(_twssSite.Authorization, ct)).GetAsync(spRemoteAddress.OriginalUrl, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    // A non-success status throws here and is turned into false by the general
                    // catch below.
                    response.EnsureSuccessStatusCode();
                    using (Stream dataStream = await response.Content.ReadAsStreamAsync())
                    {
                        if (dataStream != null)
                        {
                            // A seekable stream of length 0 is skipped, so no local file is
                            // created and false is returned; a non-seekable stream is always
                            // copied.
                            if (!dataStream.CanSeek || dataStream.Length != 0)
                            {
                                using (FileStream fileStream = new FileStream(path, FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, RemoteConstants.FileBufferSize, true))
                                {
                                    await dataStream.CopyToAsync(
                                        fileStream, 
                                        RemoteConstants.DownloadChunkSize, 
                                        RemoteConstants.DownloadChunkTimeout, 
                                        RemoteConstants.DownloadChunkTimeoutMethod,
                                        host.GetCancellationToken());
                                    res = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException cxe)
            {
                cxe.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken());
                throw;
            }
            catch (TimeoutException)
            {
                // Timeouts from the chunked copy are rethrown, while any other error only makes
                // the result false.
                throw;
            }
            catch (Exception)
            {
                res = false;
            }            
            return res;
        }

        /// <summary>
        /// Downloads a file to a local path, streaming external URLs directly and internal
        /// addresses through the refreshed file item. Returns false when login fails, the item is
        /// not a file, the content is empty or a non-cancellation error occurs; cancellations and
        /// timeouts are rethrown.
        /// </summary>
        public async Task<bool> DownloadFileAsync(string path, string fileAddress, IRemoteRequestHost host)
        {
            bool res = false;
            if (!await InitAsync(host) )
            {
                return res;
            }

            try
            {
                await new ExtremeParallel.SynchronizationContextRemover();

                SPRemoteAddress spFileAddress = new SPRemoteAddress(fileAddress);

                if (spFileAddress.IsExternal)
                {
                    res = await DownloadExternalFileAsync(path, spFileAddress, host);
                }
                else
                {
                    // ensure item is loaded
                    O365Comm.Connectors.File item = await getItemInfoAsync(fileAddress) as O365Comm.Connectors.File;
                    // The item is null when the address does not resolve or names a folder, and
                    // the method then returns false.
                    if (item != null)
                    {
                        using (Stream dataStream = await item.DownloadStreamAsync(host.GetCancellationToken()))
                        {
                            if (dataStream != null)
                            {
                                // As for external downloads, empty seekable content creates no
                                // local file and returns false.
                                if (!dataStream.CanSeek || dataStream.Length != 0)
                                {
                                    using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                                    {
                                        await dataStream.CopyToAsync(
                                                fileStream,
                                                RemoteConstants.DownloadChunkSize,
                                                RemoteConstants.DownloadChunkTimeout, 
                                                RemoteConstants.DownloadChunkTimeoutMethod,
                                                host.GetCancellationToken());
                                        res = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException cxe)
            {
                cxe.ThrowHttpClientTimeoutIfRequired(host.GetCancellationToken());
                throw;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception)
            {
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Locking is reported as unsupported: both lock calls complete with false, matching
        /// IsLockSupported.
        /// </summary>
        public Task<bool> LockFileAsync(string fileAddress, IRemoteRequestHost host)
        {
            return Task.FromResult(false);
        }

        public Task<bool> UnlockFileAsync(string fileAddress, IRemoteRequestHost host)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Deletes a file item after refreshing it; returns false when login fails, the list is
        /// missing or the item is not a file.
        /// </summary>
        public async Task<bool> DeleteFileAsync(string fileAddress, string name, IRemoteRequestHost host)
        {
            bool res = false;
            if (!await InitAsync(host))
            {
                return res;
            }
            await getItemInfoAsync(fileAddress);
            SPRemoteAddress spAddress = new SPRemoteAddress(fileAddress);
            O365Comm.Connectors.List list = getList(spAddress.ListId);
            if (list != null)
            {
                O365Comm.Connectors.Item item = await findOrQueryItemAsync(list, spAddress.ItemId, cViewFields);
                O365Comm.Connectors.File file = item as O365Comm.Connectors.File;
                if (file != null)
                {
                    res = (await file.DeleteAsync(host.GetCancellationToken()));
                }
            }

            return res;
        }

        /// <summary>
        /// Deletes a folder item after filling its list; returns false when the address has no item
        /// id, the item is not a folder, or the list is missing.
        /// </summary>
        public async Task<bool> DeleteFolderAsync(string folderAddress, string name, IRemoteRequestHost host)
        {
            bool res = false;
            if (!await InitAsync(host))
            {
                return res;
            }

            O365Comm.Connectors.List list = await getFolderItems_fillListAsync(folderAddress);
            if (list != null)
            {
                SPRemoteAddress spFileAddress = new SPRemoteAddress(folderAddress);
                O365Comm.Connectors.Folder folder = await findOrQueryItemAsync(list, spFileAddress.ItemId, cViewFields) as O365Comm.Connectors.Folder;
                if (folder != null)
                {
                    res = (await folder.DeleteAsync(host.GetCancellationToken()));
                }
            }

            return res;
        }

        /// <summary>
        /// Creates a folder under a parent address, which may be a library or a folder; a name
        /// clash becomes RemoteNameConflictException. Returns null when login fails, the list is
        /// not found or creation returns null.
        /// </summary>
        public async Task<RemoteFolder> CreateFolderAsync(string name, string parentId, IRemoteRequestHost host)
        {
            RemoteFolder result = null;

            if (!await InitAsync(host))
            {
                return result;
            }

            try
            {
                O365Comm.Connectors.List list = await getFolderItems_fillListAsync(parentId);

                // only allow creation after we've refreshed the folder list
                if (list != null)
                {
                    // obtain parent info
                    SPRemoteAddress spParentAddress = new SPRemoteAddress(parentId);

                    // does the parent exist already?
                    O365Comm.Connectors.Item parent = await findOrQueryItemAsync(list, spParentAddress.ItemId, cViewFields);

                    // create item and add it
                    O365Comm.Connectors.Folder folder = await O365Comm.Connectors.Folder.CreateAsync(name, list, parent, host.GetCancellationToken());
                    if (folder != null)
                    {
                        // The new folder's address reuses the parent's list id with the new
                        // folder's id and no name part.
                        string fAddress = buildFileAddress(spParentAddress.ListId, folder.ID, null);

                        result = new SharePointRemoteFolder(fAddress)
                        {
                            Name = folder.FileName,
                            ParentId = parentId,
                            Permissions = new RemotePermissions()
                            {
                                CanEdit = folder.CanEdit,
                                CanOpen = folder.CanOpen,
                                CanDelete = folder.CanDelete,
                                CanRename = folder.CanEdit,
                            },
                            CreatedAt = folder.CreatedOn,
                            ModifiedAt = folder.ModifiedOn
                        };
                    }
                }
            }
            catch (SPException spx) when (spx.SPCode == SharePointErrorInfo.c_nameExistsCode)
            {
                throw new RemoteNameConflictException(spx.Message, spx);
            }

            return result;
        }

        /// <summary>
        /// Renames an item by writing BaseName, Title and FileLeafRef together; FileLeafRef gets
        /// the full name when one is given, otherwise goodName. Returns false when the list or item
        /// cannot be found.
        /// </summary>
        private async Task<bool> renameItemAsync(string fileAddress, string goodName, CancellationToken cancellationToken, string fileNameWithExtansion = null)
        {
            bool res = false;

            try
            {
                // Filling the list first makes sure the site and lists are loaded before getList
                // runs.
                await getFolderItems_fillListAsync(fileAddress);
                SPRemoteAddress spAddress = new SPRemoteAddress(fileAddress);
                O365Comm.Connectors.List list = getList(spAddress.ListId);
                if (list == null)
                {
                    // this happens when the network address is no longer available
                    return false;
                }
                O365Comm.Connectors.Item item = await findOrQueryItemAsync(list, spAddress.ItemId, cViewFields);

                if (item == null)
                {
                    return false;
                }

                var columns = new SortedList<string, object>();
                columns["BaseName"] = goodName; // For: PowerPoint, Word, Excel, 
                columns["Title"] = goodName; // For: PowerPoint, Word, Excel, 
                columns["FileLeafRef"] = string.IsNullOrEmpty(fileNameWithExtansion) ? goodName : fileNameWithExtansion; // for others?
                res = (await item.WriteAsync(columns, cancellationToken));
            }
            catch (SPException spx) when (spx.SPCode == SharePointErrorInfo.c_nameExistsCode)
            {
                throw new RemoteNameConflictException(spx.Message, spx);
            }
            return res;
        }

        /// <summary>
        /// Splits off the last extension for the bare name: "report.v2.docx" gives "report.v2" for
        /// BaseName and Title while FileLeafRef receives "report.v2.docx"; a name without a dot is
        /// used whole.
        /// </summary>
        public async Task<bool> RenameFileAsync(string fileAddress, string newName, string oldName, IRemoteRequestHost host)
        {
            if (!await InitAsync(host))
            {
                return false;
            }

            string bareName = null; // name without extension for rename
            int nameDotIndex = newName.LastIndexOf('.');
            if (nameDotIndex >= 0)
            {
                bareName = newName.Substring(0, nameDotIndex);
            }
            else
            {
                bareName = newName;
            }

            return await this.renameItemAsync(fileAddress, bareName, host.GetCancellationToken(), newName);                
        }

        /// <summary>
        /// Folders are renamed with the full new name in all three columns, since no extension is
        /// split off.
        /// </summary>
        public async Task<bool> RenameFolderAsync(string folderAddress, string newName, string oldName, IRemoteRequestHost host)
        {
            if (!await InitAsync(host))
            {
                return false;
            }

            return await this.renameItemAsync(folderAddress, newName, host.GetCancellationToken());
        }

        /// <summary>
        /// Logs in only when no site object exists, which after any failed Login is the case again;
        /// the returned task is already completed, and Login runs synchronously on the calling
        /// thread.
        /// </summary>
        public Task<bool> InitAsync(IRemoteRequestHost host)
        {
            // attempt login if session not started yet, this will happen on app open/restore from map file, and once per map after expiry of a web socket session
            if (_twssSite == null && !Login(host))
            {
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Replaces characters that are not allowed in names with '-' and returns true when
        /// anything changed; for files "Q1#draft.docx" becomes "Q1-draft.docx", for folders "a:b/c"
        /// becomes "a-b-c".
        /// </summary>
        public bool ValidatePathName(ref string pathName, bool isFileName = true)
        {
            var origPathName = pathName;
            if (isFileName)
            {
                // SharePoint/OneDrive File name constraints
                List<char> invalidFileSymbols = new List<char>(Path.GetInvalidFileNameChars());
                // File names also reject '#' and '%' on top of the platform's invalid file name
                // characters.
                invalidFileSymbols.Add('#');
                invalidFileSymbols.Add('%');
                foreach (char c in invalidFileSymbols)
                {
                    pathName = pathName.Replace(c, c_replacementSymbol);
                }
            }
            else
            {
                // SharePoint/OneDrive Path constraints
                foreach (char c in c_invalidFolderSymbols)
                {
                    pathName = pathName.Replace(c, c_replacementSymbol);
                }
            }

            return origPathName != pathName;
        }

        /// <summary>
        /// Takes the part before the first ';' and strips '#' and ';' from its ends: "7;#Display
        /// Name" gives "7"; null gives an empty string.
        /// </summary>
        private string TrimUserIdFromAttribute(string attribute)
        { 
            string attr = attribute ?? string.Empty;
            int indexToTrim = attr.IndexOf(';');
            if (indexToTrim >= 0)
            {
                attr = attr.Substring(0, indexToTrim);
            }
            attr = attr.Trim('#');
            attr = attr.Trim(';');
            return attr;
        }

        /// <summary>
        /// Takes the part after the first ';' only when that ';' is not at the start, then strips
        /// '#' and ';' from its ends: "7;#Display Name" gives "Display Name"; a value without ';'
        /// is kept apart from that stripping.
        /// </summary>
        private string TrimUserNameFromAttribute(string attribute)
        {
            string attr = attribute ?? string.Empty;
            int indexToTrim = attr.IndexOf(';');
            if (indexToTrim > 0)
            {
                attr = attr.Substring(indexToTrim + 1, attr.Length - (indexToTrim + 1)); 
            }
            attr = attr.Trim('#');
            attr = attr.Trim(';');
            return attr;
        }

        /// <summary>
        /// Raises UiLoggedOut with empty arguments when anyone is subscribed.
        /// </summary>
        private void OnUiLoggedOut()
        {
            if (UiLoggedOut != null)
            {
                UiLoggedOut(this, EventArgs.Empty);
            }
        }

        #region SharePoint XML REST Helper methods
        /// <summary>
        /// Runs an XPath query over a rowset XML document with the prefixes "rs" and "z" bound, so
        /// queries can use those prefixes.
        /// </summary>
        private XPathNodeIterator SharePointSelect(XPathDocument input, string xPathQuery)
        {
            XPathNavigator navigator = input.CreateNavigator();    // create a navigator object

            // create namespace manager
            XmlNamespaceManager manager = new XmlNamespaceManager(navigator.NameTable);
            manager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            manager.AddNamespace("z", "#RowsetSchema");

            // select and display the value of all the ItemName elements
            return navigator.Select(xPathQuery, manager);
        }

        /// <summary>
        /// Expects e.UserState to be a TaskCompletionSource&lt;T&gt;; it faults or cancels that
        /// source from the event and returns true only on success, leaving the caller to set the
        /// result.
        /// </summary>
        private bool ConvertAsyncEventToTaskCompletion<T>(AsyncCompletedEventArgs e)
        {
            bool completed = false;
            TaskCompletionSource<T> tcs = (TaskCompletionSource<T>)e.UserState;

            if (e.Error != null)
            {
                tcs.TrySetException(e.Error);
            }
            else if (e.Cancelled)
            {
                tcs.TrySetCanceled();
            }
            else
            {
                completed = true;
            }

            return completed;
        }
        #endregion

        /// <summary>
        /// Looks the item up in the cached list named by the address; null when the list is not
        /// loaded or the address has no item id.
        /// </summary>
        private async Task<O365Comm.Connectors.Item> fileAddressToItemAsync(string fileAddress)
        {
            SPRemoteAddress spFileAddress = new SPRemoteAddress(fileAddress);
            O365Comm.Connectors.List list = getList(spFileAddress.ListId);
            return list == null ? null : await findOrQueryItemAsync(list, spFileAddress.ItemId, cViewFields);
        }

        /// <summary>
        /// Looks the item up from the address and converts it; null when the list or item is not
        /// found.
        /// </summary>
        private async Task<RemoteFile> createRemoteFileAsync(string fileAddress, bool updateItemInfo = false, RemoteItem.EmjFields requiredFields = RemoteItem.EmjFields.All)
        {
            RemoteFile res = null;
            SPRemoteAddress spFileAddress = new SPRemoteAddress(fileAddress);
            O365Comm.Connectors.List list = getList(spFileAddress.ListId);

            if (list != null)
            {
                O365Comm.Connectors.Item item = await findOrQueryItemAsync(list, spFileAddress.ItemId, cViewFields);
                if (item != null)
                {
                    res = createRemoteFile(list, item, updateItemInfo, requiredFields);
                }
            }

            return res;
        }

        /// <summary>
        /// Converts a list item to a SharePointRemoteFile addressed in the internal form, with
        /// rename permission mirroring edit permission and the library's checkout requirement.
        /// </summary>
        private RemoteFile createRemoteFile(
            O365Comm.Connectors.List list, 
            O365Comm.Connectors.Item item,
            bool updateItemInfo = false,
            RemoteItem.EmjFields fields = RemoteItem.EmjFields.All)
        {
            if (updateItemInfo)
            {
                list.NoView = true;
                list.EnablePruneEmptyFolders = false;
                // With updateItemInfo the item is replaced by the list's refreshed copy before any
                // field is read, so name, size and dates come from that refresh.
                item = list.RefreshItem(item.ID, viewFields: cViewFields);
            }
            string fileAddress = buildFileAddress(list, item);

            SharePointRemoteFile res = new SharePointRemoteFile(fileAddress)
            {
                Name = item.FileName,
                Size = item.FileSize,
                CreatedAt = item.CreatedOn,
                ModifiedAt = item.ModifiedOn,
                Permissions = new RemotePermissions()
                {
                    CanEdit = item.CanEdit,
                    CanOpen = item.CanOpen,
                    CanDelete = item.CanDelete,
                    CanRename = item.CanEdit
                },
                RequireExplicitCheckout = list.RequireCheckout
            };

            if (fields.HasFlag(RemoteItem.EmjFields.PathCollection))
                res.PathCollection = buildPathCollection(item);

            return res;
        }
        #endregion

        #region IRemoteFilePlaceErrorHandling Implementation
        /// <summary>
        /// Wraps the code in a SharePointErrorInfo without checking it here.
        /// </summary>
        public IRemoteErrorInfo GetErrorInfo(object code)
        {
            return new SharePointErrorInfo(code);
        }
        #endregion

    }
}
