/*
 * Defines the contracts for remote file storage places. IRemoteFilePlace covers session events,
 * token access, capability flags, login and logout, open, save, share and permission dialogs, and
 * async file and folder operations. Extensions add provider settings for Google Drive, SharePoint,
 * OneDrive, Box and Dropbox, plus a cloud place with a share URL. IRemoteRequestHost carries an
 * owner window and a cancellation token into operations, which take it as an optional argument
 * that is null by default.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// Supplies a WinForms owner window and a CancellationToken to the place operations that accept
    /// a host.
    /// </summary>
    public interface IRemoteRequestHost
    {
        IWin32Window HostWindow { get; }
        CancellationToken CancellationToken { get; }
    }

    /// <summary>
    /// Describes current open file operation mode of the Remote File Dialog
    /// </summary>
    public enum EmjOpenFileMode
    {
        /// <summary> Open file </summary>
        Open = 0,
        /// <summary> Select file </summary>
        Select,

        /// <summary>
        /// This count sentinel equals 2, the number of real modes, since Open is 0 and Select is 1.
        /// It must stay last.
        /// </summary>
        _Length
    }

    /// <summary>
    /// The common contract every remote file place implements.
    /// </summary>
    public interface IRemoteFilePlace
    {
        RemoteUser CurrentUser { get; }

        event EventHandler SessionChanged;
        event EventHandler UiLoggedOut;
        /// <summary>
        /// These expose the current OAuth tokens of the session.
        /// </summary>
        string AccessToken { get; }
        string RefreshToken { get; }

        /// <summary>
        /// Capability flags that callers can check before using the matching lock, check-out,
        /// override and version operations.
        /// </summary>
        bool IsLockSupported { get; }
        bool IsManualLockSupported { get; }
        bool IsCheckOutSupported { get; }
        bool IsCheckOutRequired { get; }
        bool IsOverrideSupported { get; }
        bool IsDiscardCheckOutSupported { get; }
        bool IsVersionSupported { get; }

        /// <summary>
        /// The first overload takes no credentials, while the second takes domain, user name and
        /// password directly; both return a bool.
        /// </summary>
        bool Login(IRemoteRequestHost host = null);
        bool Login(string domain, string username, string password, IRemoteRequestHost host = null);
        void Logout(IRemoteRequestHost host = null);
        /// <summary>
        /// mode switches between opening and selecting a file; fileExtensions is optional and null
        /// by default.
        /// </summary>
        RemoteFile OpenFile(IRemoteRequestHost host = null, EmjOpenFileMode mode = EmjOpenFileMode.Open,
            List<string> fileExtensions = null);
        /// <summary>
        /// filename is ref, so the implementation can replace the name passed in;
        /// selectedExistingFile is set as an out value.
        /// </summary>
        RemoteItem SaveFile(ref string filename, out bool selectedExistingFile, IRemoteRequestHost host = null,
            List<string> fileExtensions = null);
        void ShareFile(string fileId, IRemoteRequestHost host = null);
        void ManagePermissions(string fileId, IRemoteRequestHost host = null);

        Task<RemoteUser> GetCurrentUserInfoAsync(IRemoteRequestHost host = null);

        /// <summary>
        /// These fetch item info limited to the requested RemoteItem.EmjFields.
        /// </summary>
        Task<RemoteFile> GetFileInfoAsync(string fileId, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host = null);
        Task<RemoteFolder> GetFolderInfoAsync(string folderId, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host = null);
        /// <summary>
        /// Marked Obsolete, so every call site compiles with a warning; IRemoteFilePlaceEx offers
        /// GetFolderBriefItemsAsync as another way to list a folder.
        /// </summary>
        [Obsolete]
        Task<List<RemoteItem>> GetFolderItemsAsync(string folderId, RemoteItem.EmjFields requiredFields, IRemoteRequestHost host = null);

        Task<RemoteFile> CreateFileAsync(string path, string folderId, string filename, IRemoteRequestHost host = null);
        Task<RemoteFile> UploadFileAsync(string path, string fileId, IRemoteRequestHost host = null);
        Task<bool> DownloadFileAsync(string path, string fileId, IRemoteRequestHost host = null);
        Task<bool> LockFileAsync(string fileId, IRemoteRequestHost host = null);
        Task<bool> UnlockFileAsync(string fileId, IRemoteRequestHost host = null);
        /// <summary>
        /// The check-in comment defaults to an empty string rather than null.
        /// </summary>
        Task<RemoteFile> CheckInFileAsync(string fileId, string comment = "", IRemoteRequestHost host = null);
        Task<bool> CheckOutFileAsync(string fileId, IRemoteRequestHost host = null);
        Task<bool> DiscardCheckOutAsync(string fileId, IRemoteRequestHost host = null);

        /// <summary>
        /// Delete and rename take the item ID together with the name, and rename takes both old and
        /// new names.
        /// </summary>
        Task<bool> DeleteFileAsync(string itemId, string name, IRemoteRequestHost host = null);
        Task<bool> DeleteFolderAsync(string itemId, string name, IRemoteRequestHost host = null);
        Task<RemoteFolder> CreateFolderAsync(string name, string parentId, IRemoteRequestHost host = null);
        Task<bool> RenameFileAsync(string itemId, string newName, string oldName, IRemoteRequestHost host = null);
        Task<bool> RenameFolderAsync(string itemId, string newName, string oldName, IRemoteRequestHost host = null);

        Task<bool> InitAsync(IRemoteRequestHost host = null);
        /// <summary>
        /// pathName is ref, so the method can rewrite it; isFileName defaults to true.
        /// </summary>
        bool       ValidatePathName(ref string pathName, bool isFileName = true);
    }

    /// <summary>
    /// An extended place that adds a concurrency limit and a callback-driven folder listing.
    /// </summary>
    public interface IRemoteFilePlaceEx : IRemoteFilePlace
    {
        int MaxConcurrencyCount { get; }

        /// <summary>
        /// filterAction and processAction are optional. The first gets each RemoteBriefItem and
        /// returns a bool; the second gets each RemoteItem.
        /// </summary>
        Task<List<RemoteItem>> GetFolderBriefItemsAsync(RemoteItem folder, RemoteItem.EmjFields requiredFields,
            Func<RemoteBriefItem, bool> filterAction = null, Action<RemoteItem> processAction = null,
            IRemoteRequestHost host = null);
    }

    /// <summary>
    /// Google Drive adds OAuth client ID and secret, a token cache, and token and redirect URIs.
    /// </summary>
    public interface IGoogleDriveRemoteFilePlace : IRemoteFilePlace
    {
        string ClientId { get; }
        string ClientSecret { get; }
        string TokenCache { get; }
        string TokenUri { get; }
        string RedirectUri { get; }
    }

    /// <summary>
    /// SharePoint adds a Graph token and site ID alongside its own address and site IDs.
    /// IsSiteAddress can compare the host only, and the access token can be refreshed
    /// asynchronously.
    /// </summary>
    public interface ISharePointRemoteFilePlace : IRemoteFilePlace
    {
        string GraphAccessToken { get; }
        string GraphSiteId { get; }

        string Address { get; }
        bool IsSharepointOnline { get; }
        string SiteId { get; }
        string SiteCollectionId { get; }
        string ClientId { get; }
        string TokenCache { get; }
        string TokenUri { get; }
        string RedirectUri { get; }
        string GraphScopes { get; }
        bool IsSiteAddress(string fileAddress, bool checkHostOnly);
        Task<bool> RefreshAccessTokenAsync();
    }

    /// <summary>
    /// OneDrive has no client secret, unlike Google Drive, Box and Dropbox.
    /// </summary>
    public interface IOneDriveRemoteFilePlace : IRemoteFilePlace
    {
        string ClientId { get; }
        string TokenCache { get; }
        string TokenUri { get; }
        string RedirectUri { get; }
        Task<bool> RefreshAccessTokenAsync();
    }

    /// <summary>
    /// Box adds an async token refresh and InvalidateSession.
    /// </summary>
    public interface IBoxRemoteFilePlace : IRemoteFilePlace
    {
        string ClientId { get; }
        string ClientSecret { get; }
        string TokenUri { get; }
        string RedirectUri { get; }
        Task<bool> RefreshAccessTokenAsync();
        void InvalidateSession();
    }

    /// <summary>
    /// Dropbox adds mounting and unmounting of shared folders, each returning the affected
    /// RemoteFolder.
    /// </summary>
    public interface IDropboxRemoteFilePlace : IRemoteFilePlace
    {
        string ClientId { get; }
        string ClientSecret { get; }
        string TokenUri { get; }
        string RedirectUri { get; }
        Task<RemoteFolder> MountSharedFolderAsync(string itemId, IRemoteRequestHost host = null);
        Task<RemoteFolder> UnmountSharedFolderAsync(string itemId, IRemoteRequestHost host = null);
    }

    public interface IElnerexCloudRemoteFilePlace : IRemoteFilePlace
    {
        /// <summary>
        /// This is the only settable property among these interfaces.
        /// </summary>
        string ShareUrl { get; set; }
    }
}
