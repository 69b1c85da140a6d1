using Elnerex.Wildcat.RestClient.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// The dialog a place opens to open, select or save a file: lists one folder of the place at
    /// a time, starting at CurrentFolderInfo and CurrentPath, and hands back the chosen file, the
    /// folder and the file name.
    /// </summary>
    public class BrowseRemoteFileForm : Form
    {
        public enum EmjBrowseFormType
        {
            Open = 0,
            Select,
            Save
        }

        /// <summary>
        /// Passed with every request of the dialog; its token is the one OnFormClosed cancels.
        /// </summary>
        private class RequestHost : IRemoteRequestHost
        {
            public IWin32Window HostWindow { get; set; }
            public CancellationToken CancellationToken { get; set; }
        }

        /// <summary>
        /// Owner is asked for because it fills the Owner column.
        /// </summary>
        private const RemoteItem.EmjFields c_listedFields = RemoteItem.EmjFields.BriefInfo | RemoteItem.EmjFields.Owner;

        private readonly IRemoteFilePlace m_place;
        private readonly string m_serviceName;
        private readonly EmjBrowseFormType m_type;
        private readonly List<string> m_fileExtensions;
        private readonly string m_serviceUrl;
        private readonly string m_rootFolderId;
        private readonly CancellationTokenSource m_closing = new CancellationTokenSource();
        private readonly RequestHost m_host;
        /// <summary>
        /// Root first, listed folder last; after OnLoad it always holds at least the root.
        /// </summary>
        private List<Tuple<string, RemoteBase>> m_path;
        /// <summary>
        /// Numbers the LoadFolder calls, so a listing that finishes late can tell it is no longer
        /// the latest.
        /// </summary>
        private int m_loadCount;

        private readonly ToolTip toolTip = new ToolTip();
        private readonly Button upButton = new Button { Name = "upButton", Dock = DockStyle.Left, Width = 32, Image = Resources.Up };
        private readonly Label pathLabel = new Label { Name = "pathLabel", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true };
        private readonly ListView itemsListView = new ListView
        {
            Name = "itemsListView",
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            SmallImageList = new ImageList()
        };
        private readonly Label filenameLabel = new Label { Name = "filenameLabel", AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly TextBox filenameTextBox = new TextBox { Name = "filenameTextBox", Dock = DockStyle.Fill };
        private readonly Button okButton = new Button { Name = "okButton", AutoSize = true };
        private readonly Button cancelButton = new Button { Name = "cancelButton", AutoSize = true, DialogResult = DialogResult.Cancel };
        private readonly LinkLabel signOutLinkLabel = new LinkLabel { Name = "signOutLinkLabel", AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Label statusLabel = new Label { Name = "statusLabel", AutoSize = true, MaximumSize = new System.Drawing.Size(400, 0), Anchor = AnchorStyles.Left };
        private readonly LinkLabel serviceLinkLabel = new LinkLabel { Name = "serviceLinkLabel", AutoSize = true, Anchor = AnchorStyles.Right };

        public BrowseRemoteFileForm(IRemoteFilePlace place, string serviceName, EmjBrowseFormType type, List<string> fileExtensions,
            string filename = "", string serviceUrl = "", string rootFolderId = "0")
        {
            m_place = place;
            m_serviceName = serviceName;
            m_type = type;
            // Normalises the extensions, so "*.txt", ".txt" and "txt" all become ".txt". A null
            // list stays null, and then every file is shown.
            m_fileExtensions = fileExtensions?.Select(ext => "." + ext.TrimStart('*', '.')).ToList();
            m_serviceUrl = serviceUrl;
            m_rootFolderId = rootFolderId;
            m_host = new RequestHost { HostWindow = this, CancellationToken = m_closing.Token };
            Filename = filename;

            string title = type == EmjBrowseFormType.Save ? Resources.BrowseSaveTitle
                : type == EmjBrowseFormType.Select ? Resources.BrowseLinkTitle : Resources.BrowseOpenTitle;
            Text = string.Format(title, serviceName);
            okButton.Text = type == EmjBrowseFormType.Save ? Resources.SaveLabel
                : type == EmjBrowseFormType.Select ? Resources.SelectLabel : Resources.OpenLabel;
            cancelButton.Text = Resources.CancelCommand;
            filenameLabel.Text = Resources.FilenameLabel;
            filenameTextBox.Text = filename;
            // The name box is only for Save; Open and Select choose from the list.
            filenameLabel.Visible = filenameTextBox.Visible = type == EmjBrowseFormType.Save;
            signOutLinkLabel.Text = Resources.SignOutLabel;
            serviceLinkLabel.Text = serviceUrl;
            serviceLinkLabel.Visible = !string.IsNullOrEmpty(serviceUrl);
            toolTip.SetToolTip(upButton, Resources.UpTooltip);

            // LoadFolder passes image index 0 for folders and 1 for files, so this order must
            // stay.
            itemsListView.SmallImageList.Images.Add(Resources.Folder);
            itemsListView.SmallImageList.Images.Add(Resources.Document);
            itemsListView.Columns.Add(Resources.NameColumn, 260);
            itemsListView.Columns.Add(Resources.SizeColumn, 80, HorizontalAlignment.Right);
            itemsListView.Columns.Add(Resources.DateColumn, 130);
            itemsListView.Columns.Add(Resources.OwnerColumn, 130);

            var topPanel = new Panel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(4) };
            // Docking runs in reverse order of adding, so the Fill label added first takes what
            // the Left button leaves.
            topPanel.Controls.Add(pathLabel);
            topPanel.Controls.Add(upButton);

            var bottomPanel = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 4, RowCount = 2, Padding = new Padding(4) };
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottomPanel.Controls.Add(filenameLabel, 0, 0);
            bottomPanel.Controls.Add(filenameTextBox, 1, 0);
            bottomPanel.Controls.Add(okButton, 2, 0);
            bottomPanel.Controls.Add(cancelButton, 3, 0);
            bottomPanel.Controls.Add(signOutLinkLabel, 0, 1);
            bottomPanel.Controls.Add(statusLabel, 1, 1);
            bottomPanel.Controls.Add(serviceLinkLabel, 2, 1);
            bottomPanel.SetColumnSpan(serviceLinkLabel, 2);

            // Added before the panels so that, docked last, the Fill list takes the space the Top
            // and Bottom panels leave.
            Controls.Add(itemsListView);
            Controls.Add(topPanel);
            Controls.Add(bottomPanel);

            ClientSize = new System.Drawing.Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AcceptButton = okButton;
            CancelButton = cancelButton;

            upButton.Click += (sender, e) => GoUp();
            okButton.Click += (sender, e) => Accept();
            // Double-click or Enter on a row acts like OK: it enters a folder or picks a file.
            itemsListView.ItemActivate += (sender, e) => Accept();
            itemsListView.SelectedIndexChanged += (sender, e) =>
            {
                // In Save mode, picking a listed file copies its name, so saving over it needs
                // only OK.
                if (m_type == EmjBrowseFormType.Save && SelectedItem is RemoteFile file)
                    filenameTextBox.Text = file.Name;
            };
            signOutLinkLabel.LinkClicked += (sender, e) => SignOut();
            serviceLinkLabel.LinkClicked += (sender, e) => Process.Start(m_serviceUrl);
        }

        public static EmjBrowseFormType ConvertToBrowseFormType(EmjOpenFileMode mode)
        {
            // There is no mode that maps to Save; every mode other than Select opens.
            return mode == EmjOpenFileMode.Select ? EmjBrowseFormType.Select : EmjBrowseFormType.Open;
        }

        /// <summary>
        /// The listed folder: where the dialog starts (the root when null) and where it ended.
        /// </summary>
        public RemoteItem CurrentFolderInfo { get; set; }

        /// <summary>
        /// The folders from the root to CurrentFolderInfo, each with the name shown for it. The
        /// dialog works on its own copy, so a cancelled dialog leaves the given list as it was.
        /// </summary>
        public List<Tuple<string, RemoteBase>> CurrentPath
        {
            get { return m_path; }
            set { m_path = value?.ToList(); }
        }

        public RemoteFile SelectedFileInfo { get; private set; }
        public bool IsSignedOut { get; private set; }
        public bool IsReplacingFile { get; private set; }
        public string Filename { get; private set; }

        private RemoteItem SelectedItem
        {
            get { return itemsListView.SelectedItems.Count > 0 ? itemsListView.SelectedItems[0].Tag as RemoteItem : null; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            var root = new RemoteFolder(m_rootFolderId) { Name = m_serviceName };
            // A given non-empty path is used as it is. Otherwise the path starts at the root,
            // followed by CurrentFolderInfo when that is a different folder.
            if ((m_path?.Count ?? 0) == 0)
            {
                m_path = new List<Tuple<string, RemoteBase>> { Tuple.Create(root.Name, (RemoteBase)root) };
                if (CurrentFolderInfo != null && CurrentFolderInfo.Id != root.Id)
                    m_path.Add(Tuple.Create(CurrentFolderInfo.Name, (RemoteBase)CurrentFolderInfo));
            }
            // With no CurrentFolderInfo, the last entry of the path is listed.
            CurrentFolderInfo = CurrentFolderInfo ?? AsFolder(m_path.Last().Item2);
            LoadFolder();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Ends the listing that may still run.
            m_closing.Cancel();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                toolTip.Dispose();
            base.Dispose(disposing);
        }

        private static RemoteItem AsFolder(RemoteBase entry)
        {
            // A path entry that is only a RemoteBase becomes a RemoteFolder with the same id and
            // name, which is enough to list it.
            return entry as RemoteItem ?? new RemoteFolder(entry.Id) { Name = entry.Name };
        }

        private void EnterFolder(RemoteItem folder)
        {
            m_path.Add(Tuple.Create(folder.Name, (RemoteBase)folder));
            CurrentFolderInfo = folder;
            LoadFolder();
        }

        private void GoUp()
        {
            // The root is never removed, so the path keeps at least one entry.
            if (m_path.Count > 1)
            {
                m_path.RemoveAt(m_path.Count - 1);
                CurrentFolderInfo = AsFolder(m_path.Last().Item2);
                LoadFolder();
            }
        }

        private async void LoadFolder()
        {
            // A listing that a newer one has replaced is dropped when it ends.
            int load = ++m_loadCount;
            // For example, root "Drive" and folder "Docs" show as "Drive / Docs".
            pathLabel.Text = string.Join(" / ", m_path.Select(entry => entry.Item1));
            upButton.Enabled = m_path.Count > 1;
            itemsListView.Items.Clear();
            // The list and OK stay disabled while loading, so Accept cannot act on a half-filled
            // list.
            itemsListView.Enabled = okButton.Enabled = false;
            statusLabel.Text = Resources.LoadingStatus;

            List<RemoteItem> items = null;
            string error = string.Empty;
            try
            {
                items = await GetFolderItemsAsync(CurrentFolderInfo);
            }
            catch (Exception ex)
            {
                // Once the form has closed, the failure comes from the cancelled token, and
                // nothing is shown.
                if (m_closing.IsCancellationRequested)
                    return;
                // Places with error handling turn the message into their description; otherwise
                // the raw message is shown.
                var description = (m_place as IRemoteFilePlaceErrorHandling)?.GetErrorInfo(ex.Message)?.Description;
                error = string.Format(Resources.BrowseError, m_serviceName, description ?? ex.Message);
            }

            // Checked after the await: a newer LoadFolder or a disposed form makes this result
            // stale.
            if (load != m_loadCount || IsDisposed)
                return;

            // After a failure items is null, so the list stays empty and only the error shows.
            foreach (var item in items ?? new List<RemoteItem>())
            {
                bool isFolder = item.Type == RemoteBriefItem.EmjType.Folder;
                itemsListView.Items.Add(new ListViewItem(new[]
                {
                    item.Name,
                    isFolder ? string.Empty : FormatSize(item.Size),
                    item.ModifiedAt?.ToString("g") ?? string.Empty,
                    item.Owner?.Name ?? string.Empty
                }, isFolder ? 0 : 1) { Name = item.Name, Tag = item });
            }
            // Empty on success, which clears the loading status.
            statusLabel.Text = error;
            itemsListView.Enabled = okButton.Enabled = true;
        }

        private async Task<List<RemoteItem>> GetFolderItemsAsync(RemoteItem folder)
        {
            // IsShown is handed to the extended call; the older call's result is filtered here
            // instead.
            if (m_place is IRemoteFilePlaceEx placeEx)
                return await placeEx.GetFolderBriefItemsAsync(folder, c_listedFields, IsShown, null, m_host);

#pragma warning disable 612, 618 // places without IRemoteFilePlaceEx list only this way
            var items = await m_place.GetFolderItemsAsync(folder.Id, c_listedFields, m_host);
#pragma warning restore 612, 618
            return items.Where(IsShown).ToList();
        }

        /// <summary>
        /// Folders, and the files with one of the given extensions (all files when none are given).
        /// </summary>
        private bool IsShown(RemoteBriefItem item)
        {
            // Matching ignores case and looks only at the end of the name. For example, ".txt"
            // shows "Notes.TXT" but not "notes.txt.bak". A file without a name is hidden whenever
            // extensions are given.
            return item.Type == RemoteBriefItem.EmjType.Folder || (m_fileExtensions?.Count ?? 0) == 0
                || m_fileExtensions.Any(ext => item.Name?.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private static string FormatSize(ulong size)
        {
            string[] formats = { Resources.SizeBFormat, Resources.SizeKBFormat, Resources.SizeMBFormat, Resources.SizeGBFormat, Resources.SizeTBFormat };
            double value = size;
            int unit = 0;
            // Divides by 1024 until the value is under 1024 or the TB format is reached. For
            // example, 1536 gives 1.5 in the KB format, and 5 PB stays in TB as 5120.
            while (value >= 1024 && unit < formats.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return string.Format(formats[unit], value);
        }

        private void Accept()
        {
            var selected = SelectedItem;
            // A folder is entered in every mode, so OK on a folder never closes the dialog.
            if (selected?.Type == RemoteBriefItem.EmjType.Folder)
            {
                EnterFolder(selected);
            }
            else if (m_type != EmjBrowseFormType.Save)
            {
                // In Open or Select mode with no file selected, OK does nothing.
                if (selected is RemoteFile file)
                {
                    SelectedFileInfo = file;
                    DialogResult = DialogResult.OK;
                }
            }
            else
            {
                string name = filenameTextBox.Text.Trim();
                if (name.Length == 0)
                    return;
                // The place may rewrite the name, so it is compared with the listed files only
                // afterwards.
                m_place.ValidatePathName(ref name);

                var existing = itemsListView.Items.Cast<ListViewItem>().Select(row => row.Tag).OfType<RemoteFile>()
                    .FirstOrDefault(file => string.Equals(file.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    if (MessageBox.Show(this, string.Format(Resources.SaveConflictWarning, existing.Name), Resources.MessageBoxTitle,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        return;
                    IsReplacingFile = true;
                    SelectedFileInfo = existing;
                    name = existing.Name;
                }
                // For a new name SelectedFileInfo stays unset, and Filename alone names the file.
                Filename = name;
                DialogResult = DialogResult.OK;
            }
        }

        private void SignOut()
        {
            // Closes as Cancel; IsSignedOut tells the caller the reason was sign-out.
            m_place.Logout(m_host);
            IsSignedOut = true;
            DialogResult = DialogResult.Cancel;
        }
    }
}
