using Elnerex.Wildcat.RestClient.RemoteData;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Represents a remote user account that was imported via the Data Integration Framework.
    /// </summary>
    public interface IRemoteDataClient
    {
        /// <summary>
        /// Event that is triggered when the status of the session was changed.
        /// </summary>
        event EventHandler SessionChanged;

        /// <summary>
        /// Event that is triggered when the user logs out and we plan to close the UI.
        /// </summary>
        event EventHandler UiLoggedOut;

        /// <summary>
        /// Host service for the uploader. This could be the add-in itself,
        /// or something that's wrapping it.
        /// </summary>
        IRemoteDataClientHost Host
        {
            // Host has a setter, so it can be assigned or replaced after the client is created, by
            // the add-in or a wrapper.
            get;
            set;
        }

        /// <summary>
        /// Unique ID of the remote data client.
        /// </summary>
        string Id
        {
            // Id is read-only and distinguishes clients, for example within
            // IRemoteDataClientHost.Clients.
            get;
        }

        /// <summary>
        /// General information about the remote data client derived from the remote server.
        /// Might be null if the query has never been updated, or if the query is no longer
        /// valid.
        /// </summary>
        RemoteDataSiteInformation SiteInformation { get; }

        /// <summary>
        /// Name of the remote account.
        /// </summary>
        string Name
        {
            // Name can be set, unlike Id, so renaming a client leaves its identity unchanged.
            get;
            set;
        }

        /// <summary>
        /// URI that uniquely identifies the extended attributes of the remote account.
        /// </summary>
        string PropertyUri
        {
            // PropertyUri, ResourceUri, TagUri and IconUri are read-only through this interface.
            // They identify attribute sets and are not endpoints for requests.
            get;
        }

        /// <summary>
        /// URI that uniquely identifies the extended attributes of the remote resource.
        /// </summary>
        string ResourceUri { get; }

        /// <summary>
        /// Indicates whether the resource can only have one assigned user.
        /// </summary>
        bool IsResourceSingleAssigneeOnly { get; }

        /// <summary>
        /// URI that uniquely identifies the extended attributes of of tags that appear in the remote account.
        /// </summary>
        string TagUri
        {
            get;
        }

        /// <summary>
        /// URI of the icon at the remote site.
        /// </summary>
        string IconUri
        {
            get;
        }

        /// <summary>
        /// The login of the remote client being used, or 'null' if the user is not logged in.
        /// </summary>
        string AccountName
        {
            // A null AccountName means logged out. Read it together with IsLoggedIn again after
            // SessionChanged, since both describe the session.
            get;
        }

        /// <summary>
        /// Indicates that the user is logged in.
        /// </summary>
        bool IsLoggedIn
        {
            // Read-only; the login state changes only through ShowLoginUi, Logout or the client
            // itself, and SessionChanged reports the change.
            get;
        }

        /// <summary>
        /// Client configuration as a JSON object. It has no setter, so the whole object cannot be
        /// replaced through this interface.
        /// </summary>
        JObject Settings
        {
            get;
        }

        /// <summary>
        /// Image for this particular client as a Stream, separate from the source type's
        /// ImageStream and BigImageStream.
        /// </summary>
        Stream ImageStream
        {
            get;
        }

        /// <summary>
        /// Displays the dialog for entering the authentication credentials for the remote source.
        /// </summary>
        /// <returns>true if the user is logged in, false otherwise</returns>
        bool ShowLoginUi();

        /// <summary>
        /// Logs the current user out of the remote account.
        /// </summary>
        void Logout();

        /// <summary>
        /// Displays the user interface for creating a new query. The method
        /// displays a modal dialog.
        /// </summary>
        /// <returns><c>null</c> if the user cancels the editing,
        /// a JSON object with the data of the new query on OK.</returns>
        JObject AddQuery();

        /// <summary>
        /// Displays the user interface for creating a new query. The method
        /// displays a modal dialog.
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns><c>null</c> if the user cancels the editing,
        /// a JSON object with the changed data of the query on OK.</returns>
        JObject EditQuery(JObject queryData);

        /// <summary>
        /// Executes the operation for editing a remote item according to the provided item data.
        /// The method is called when a user is working with an UI for editing remote items.
        /// </summary>
        /// <param name="itemData">The existing data of the remote item.</param>
        /// <returns></returns>
        Task<JToken> EditItemAsync(JObject itemData);

        /// <summary>
        /// Refreshes remote items related to the provided remote query.
        /// </summary>
        /// <param name="queryObject">The remote query item to refresh the contents.</param>
        /// <returns>Collection of remotes items that were requested from the remote source.</returns>
        Task<JToken> RefreshQueryAsync(JObject queryObject);

        /// <summary>
        /// Refreshes a remote item.
        /// </summary>
        /// <param name="itemId">The ID of the item to refresh</param>
        /// <param name="queryObject">The remote query that was used to import the item.</param>
        /// <returns>Collection of remotes items to refresh.</returns>
        Task<JToken> RefreshItemAsync(string itemId, JObject queryObject);

        /// <summary>
        /// Downloads an icon from the remote source.
        /// </summary>
        /// <param name="iconUrl"></param>
        /// <param name="path"></param>
        /// <returns>Path of the local file the icon was saved to.</returns>
        Task<JToken> DownloadIconAsync(string iconUrl, string path);

        /// <summary>
        /// Retrieves the set of known users.
        /// </summary>
        /// <param name="queryObject">JSON object to the user data that includes a property with 
        /// the query that is used to look for the users, a property with the starting index of the
        /// retrieved range and a property with the maximum number of users to retrieve.</param>
        /// <returns>A JSON object with a property with total number of users, 
        /// a property with the starting index of the retrieved range, 
        /// a property with the retireved range and a property with 
        /// the requested user objects.</returns>
        Task<JToken> GetUsersAsync(JObject queryObject);
    }
}
