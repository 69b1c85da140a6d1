using System;
using System.Collections.Generic;
using System.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// An id and a name. Path entries are plain RemoteBase objects; every remote item derives from it.
    /// </summary>
    public class RemoteBase
    {
        public RemoteBase(string id)
        {
            Id = id;
        }

        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Reference to an item by a plain id or by an address of its parent chain made by
    /// RemoteFileUtils.CreateUrl. Id keeps the string as given; Ids holds the chain, parent first.
    /// </summary>
    public class RemoteBriefItem : RemoteBase
    {
        public enum EmjType
        {
            Unknown = 0,
            Folder,
            File
        }

        public RemoteBriefItem(string id) : base(id)
        {
            Ids = RemoteFileUtils.ParseUrl(id);
            RawItemId = Ids.LastOrDefault() ?? string.Empty;
            // Only a chain of more than one id names its disk; a single id, and so the virtual
            // ids "0", "1" and "2", has none.
            RawDiskId = Ids.Count > 1 ? Ids[0] : string.Empty;
        }

        public EmjType Type { get; set; }
        public List<string> Ids { get; }
        public string RawItemId { get; }
        public string RawDiskId { get; }
    }

    public class RemoteItem : RemoteBriefItem
    {
        [Flags]
        public enum EmjFields
        {
            None = 0,
            BriefInfo = 1,
            Owner = 2,
            Permissions = 4,
            PathCollection = 8,
            All = BriefInfo | Owner | Permissions | PathCollection
        }

        public RemoteItem(string id) : base(id)
        {
        }

        public string ParentId { get; set; }
        public RemotePermissions Permissions { get; set; }
        /// <summary>
        /// Folders from the root down to the item's parent.
        /// </summary>
        public List<RemoteBase> PathCollection { get; set; }
        public RemoteUser Owner { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public ulong Size { get; set; }
    }

    public class RemoteFile : RemoteItem
    {
        public RemoteFile(string id) : base(id)
        {
            Type = EmjType.File;
        }

        public string CTag { get; set; }
        public RemoteLock Lock { get; set; }
        public RemoteCheckOut CheckedOut { get; set; }
    }

    public class RemoteFolder : RemoteItem
    {
        public enum EmjFolderType
        {
            Folder = 0,
            Root,
            Drive,
            SharedWithMe
        }

        public RemoteFolder(string id) : base(id)
        {
            Type = EmjType.Folder;
        }

        public EmjFolderType FolderType { get; set; }
    }

    public class SharePointRemoteFile : RemoteFile
    {
        public SharePointRemoteFile(string address) : base(address)
        {
        }

        public bool RequireExplicitCheckout { get; set; }
    }

    public class SharePointRemoteFolder : RemoteFolder
    {
        public SharePointRemoteFolder(string address) : base(address)
        {
        }
    }

    public class RemoteUser
    {
        public RemoteUser(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string Login { get; set; }
        public string Name { get; set; }
    }

    public class RemotePermissions
    {
        public bool CanOpen { get; set; }
        public bool CanEdit { get; set; }
        public bool CanRename { get; set; }
        public bool CanDelete { get; set; }
    }

    public class RemoteLock
    {
        public bool IsLocked { get; set; }
        public bool IsLockedByCurrentUser { get; set; }
        public RemoteUser Owner { get; set; }
    }

    public class RemoteCheckOut
    {
        public bool IsCheckedOut { get; set; }
        public bool IsCheckedOutByCurrentUser { get; set; }
        public RemoteUser Owner { get; set; }
    }
}
