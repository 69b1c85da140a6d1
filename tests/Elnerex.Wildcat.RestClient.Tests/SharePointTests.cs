/*
 * Runs SharePointPlace against a local HTTP server that SharePointFixture starts once for the
 * whole class from a "data" folder. Afterwards the tests read the server's item records and
 * content files to check what each call did. Calls that open a dialog run through Drive, which
 * gives them a UI synchronization context and clicks through each form with a timer. All tests in
 * the class share one server, so items that one test creates, renames or checks out are visible to
 * the tests that run after it. Temporary local files go into m_temp and are deleted after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elnerex.Wildcat.RestClient.Properties;
using Elnerex.Wildcat.RestClient.RemoteFiles;
using O365Comm.REST;
using StandInServers;
using Xunit;

namespace Elnerex.Wildcat.RestClient.Tests
{
    public sealed class SharePointFixture : IDisposable
    {
        public StandInServer Server { get; } = StandInServer.Start(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
        public SharePointService Service => Server.GetService<SharePointService>();
        /// <summary>
        /// The tests append relative paths to this address and compare Address and the root
        /// folder's name against it exactly, so the trailing slash matters.
        /// </summary>
        public string SiteUrl => Server.BaseAddress + "sites/team/";

        public void Dispose() => Server.Dispose();
    }

    public class SharePointTests : IClassFixture<SharePointFixture>, IDisposable
    {
        const RemoteItem.EmjFields All = RemoteItem.EmjFields.All;
        readonly SharePointFixture m_site;
        readonly SharePointPlace m_place;
        /// <summary>
        /// Local temporary files made by Temp during the current test.
        /// </summary>
        readonly List<string> m_temp = new List<string>();

        public SharePointTests(SharePointFixture site)
        {
            m_site = site;
            m_place = new SharePointPlace(site.SiteUrl, false);
        }

        /// <summary>
        /// xUnit makes a new instance of this class for each test, so this deletes only the current
        /// test's files.
        /// </summary>
        public void Dispose() => m_temp.ForEach(File.Delete);

        [Fact]
        public void SignsInToTheSiteOfAnAddressAndNotToAnAddressThatIsNoSite()
        {
            // This is a page address inside the site, and signing in must trim it down to the site
            // address itself.
            var place = new SharePointPlace(m_site.SiteUrl + "Shared%20Documents/Forms/AllItems.aspx", false);
            Assert.True(place.Login(null));
            Assert.Equal(m_site.SiteUrl, place.Address);
            Assert.Equal("Ann Lee", place.CurrentUser.Name);
            Assert.Equal("i:0#.f|membership|ann.lee@example.com", place.CurrentUser.Login);
            Assert.Equal("127.0.0.1,9c8e7d6f-5a4b-4c3d-8e2f-1a0b9c8d7e6f,3b1f5c2e-6d0a-4c7e-9a51-1f2d3c4b5a60", place.GraphSiteId);

            var nowhere = new SharePointPlace(m_site.Server.BaseAddress + "sites/nosuch/", false);
            string shown = null;
            // The failed sign-in shows a message box. The step records its text and closes it, and
            // counts as done only once the form really was a message box.
            bool signedIn = Drive(() => nowhere.Login(null), form => (shown = CloseMessageBox(form)) != null);
            Assert.False(signedIn);
            Assert.Contains("does not exist", shown);
            Assert.Null(nowhere.CurrentUser);
            // Managing permissions after a failed sign-in opens nothing.
            Assert.True(Drive(() => { nowhere.ManagePermissions("0", null); return true; }, form => CloseMessageBox(form) != null));
        }

        [Fact]
        public async Task ListsTheVisibleLibrariesAndAFolder()
        {
            // The listing of "0" gives the visible libraries in the order asserted here, and the
            // root info below names it with the site address.
            var libraries = await m_place.GetFolderItemsAsync("0", All, null);
            Assert.Equal(new[] { "Documents", "Contracts" }, libraries.Select(l => l.Name));

            var documents = await m_place.GetFolderItemsAsync(libraries[0].Id, All, null);
            // Names are sorted because the order of a folder's contents is not what is tested.
            Assert.Equal(new[] { "Budget.txt", "Plans" }, documents.Select(i => i.Name).OrderBy(n => n));
            var plans = documents.Single(i => i.Name == "Plans");
            Assert.IsType<SharePointRemoteFolder>(plans);
            Assert.Equal("Ann Lee", plans.Owner.Name);

            var inPlans = await m_place.GetFolderItemsAsync(plans.Id, All, null);
            var roadMap = (RemoteFile)inPlans.Single(i => i.Name == "Road map.txt");
            Assert.Equal(32UL, roadMap.Size);
            Assert.Equal("Bob Kim", roadMap.Owner.Name);
            Assert.False(roadMap.CheckedOut.IsCheckedOut);
            Assert.True(roadMap.Permissions.CanEdit);
            var review = (RemoteFile)inPlans.Single(i => i.Name == "Review.txt");
            // Review.txt is checked out by another member, so it shows as checked out but not by
            // the current user.
            Assert.True(review.CheckedOut.IsCheckedOut);
            Assert.False(review.CheckedOut.IsCheckedOutByCurrentUser);
            Assert.Equal("Bob Kim", review.CheckedOut.Owner.Name);

            var library = await m_place.GetFolderInfoAsync(libraries[1].Id, All, null);
            Assert.Equal("Contracts", library.Name);
            var root = await m_place.GetFolderInfoAsync("0", All, null);
            Assert.Equal(m_site.SiteUrl, root.Name);
        }

        [Fact]
        public async Task OpensAFileThroughTheDialogAndDownloadsIt()
        {
            // Each Pick step waits until the dialog's listing for that level is enabled, then
            // selects the row and presses OK: first the library, then the folder, then the file.
            RemoteFile file = Drive(() => m_place.OpenFile(null), Pick("Documents"), Pick("Plans"), Pick("Road map.txt"));
            Assert.Equal("Road map.txt", file.Name);

            // Over a longer local file, which is replaced whole.
            string local = Temp(new string('x', 100));
            // The local file holds 100 bytes, more than the remote file. Equal content afterwards
            // shows the download truncates instead of overwriting in place.
            Assert.True(await m_place.DownloadFileAsync(local, file.Id, null));
            Assert.Equal(Content("Documents", "Plans/Road map.txt"), File.ReadAllBytes(local));
        }

        [Fact]
        public async Task SavesThroughTheDialogCreatesAndUploads()
        {
            string name = "Notes.txt";
            // existing starts out true, so the assert below shows that SaveFile clears it for a
            // new name.
            bool existing = true;
            RemoteItem folder = Drive(() => m_place.SaveFile(ref name, out existing, null), Pick("Documents"), SaveAs("Minutes.txt"));
            Assert.False(existing);
            Assert.Equal("Minutes.txt", name);

            string local = Temp("first draft");
            // Creating takes the folder chosen in the dialog and the name it returned.
            var created = await m_place.CreateFileAsync(local, folder.Id, name, null);
            Assert.Equal("Minutes.txt", created.Name);
            Assert.Equal(folder.Id, created.ParentId);
            Assert.Equal(File.ReadAllBytes(local), Content("Documents", "Minutes.txt"));
            // A second create with the same name in the same folder must raise a name conflict
            // rather than overwrite the first.
            await Assert.ThrowsAsync<RemoteNameConflictException>(() => m_place.CreateFileAsync(local, folder.Id, name, null));

            string changed = Temp("second draft, longer");
            // Uploading by item id replaces the content, and the returned item reports the new
            // length.
            var uploaded = await m_place.UploadFileAsync(changed, created.Id, null);
            Assert.Equal((ulong)new FileInfo(changed).Length, uploaded.Size);
            string back = Temp();
            Assert.True(await m_place.DownloadFileAsync(back, created.Id, null));
            Assert.Equal(File.ReadAllBytes(changed), File.ReadAllBytes(back));
        }

        [Fact]
        public async Task ChecksOutChecksInAndDiscards()
        {
            string lease = await IdOf("Contracts", "Lease.txt");
            Assert.True(await m_place.CheckOutFileAsync(lease, null));
            var info = await m_place.GetFileInfoAsync(lease, All, null);
            Assert.True(info.CheckedOut.IsCheckedOutByCurrentUser);
            Assert.Equal("Ann Lee", info.CheckedOut.Owner.Name);
            // The comment "signed" goes with the check-in, and the server's record then shows
            // version 4.0.
            var checkedIn = await m_place.CheckInFileAsync(lease, "signed", null);
            Assert.False(checkedIn.CheckedOut.IsCheckedOut);
            Assert.Equal("4.0", Item("Contracts", "Lease.txt").Version);

            string budget = await IdOf("Documents", "Budget.txt");
            Assert.True(await m_place.CheckOutFileAsync(budget, null));
            // An empty check-in comment is accepted; the asserts expect the lock cleared and the
            // version at 1.0.
            Assert.NotNull(await m_place.CheckInFileAsync(budget, string.Empty, null));
            Assert.Null(Item("Documents", "Budget.txt").CheckoutUser);
            Assert.Equal("1.0", Item("Documents", "Budget.txt").Version);

            Assert.True(await m_place.CheckOutFileAsync(budget, null));
            // After the current user's check-out the server records user 7 as holder, while
            // Review.txt below keeps its holder 9.
            Assert.Equal(7, Item("Documents", "Budget.txt").CheckoutUser);
            Assert.True(await m_place.DiscardCheckOutAsync(budget, null));
            Assert.Null(Item("Documents", "Budget.txt").CheckoutUser);

            // Checked out by another member: refused, and it stays his.
            string review = await IdOf("Documents", "Plans/Review.txt");
            // Another member's check-out makes the server's SPException reach the caller
            // unchanged, and the file is not taken over.
            await Assert.ThrowsAsync<SPException>(() => m_place.CheckOutFileAsync(review, null));
            Assert.Equal(9, Item("Documents", "Plans/Review.txt").CheckoutUser);

            // A library that requires check-out gets new files checked in as a first major version.
            string contracts = (await m_place.GetFolderItemsAsync("0", All, null)).Single(l => l.Name == "Contracts").Id;
            var added = await m_place.CreateFileAsync(Temp("new"), contracts, "Offer.txt", null);
            Assert.False(added.CheckedOut.IsCheckedOut);
            Assert.Null(Item("Contracts", "Offer.txt").CheckoutUser);
            Assert.Equal("1.0", Item("Contracts", "Offer.txt").Version);
        }

        [Fact]
        public async Task CreatesRenamesAndDeletesAFolderAndAFile()
        {
            // Taking the first library relies on Documents being listed first, as the listing test
            // asserts.
            string documents = (await m_place.GetFolderItemsAsync("0", All, null))[0].Id;
            var folder = await m_place.CreateFolderAsync("Archive", documents, null);
            Assert.Equal("Archive", folder.Name);
            // Plans already exists in Documents, so creating it again is a conflict.
            await Assert.ThrowsAsync<RemoteNameConflictException>(() => m_place.CreateFolderAsync("Plans", documents, null));
            // Renaming takes the new name first and then the current name.
            Assert.True(await m_place.RenameFolderAsync(folder.Id, "Archive 2023", "Archive", null));

            var file = await m_place.CreateFileAsync(Temp("old"), folder.Id, "Old.txt", null);
            Assert.NotNull(Item("Documents", "Archive 2023/Old.txt"));
            Assert.True(await m_place.RenameFileAsync(file.Id, "Older.txt", "Old.txt", null));
            Assert.NotNull(Item("Documents", "Archive 2023/Older.txt"));
            await m_place.CreateFileAsync(Temp("other"), folder.Id, "Other.txt", null);
            // Renaming onto the name of a file that already exists in the same folder is a
            // conflict, just as creating it would be.
            await Assert.ThrowsAsync<RemoteNameConflictException>(() => m_place.RenameFileAsync(file.Id, "Other.txt", "Older.txt", null));

            Assert.True(await m_place.DeleteFileAsync(file.Id, "Older.txt", null));
            Assert.Null(Item("Documents", "Archive 2023/Older.txt"));
            // Deleting the folder also removes Other.txt, which is still inside it.
            Assert.True(await m_place.DeleteFolderAsync(folder.Id, "Archive 2023", null));
            Assert.Null(Item("Documents", "Archive 2023/Other.txt"));
            Assert.Null(Item("Documents", "Archive 2023"));
        }

        [Fact]
        public void TellsTheSiteAddressesFromOthers()
        {
            // The site is signed in first so that the checks below compare against a known site.
            Assert.True(m_place.Login(null));
            Assert.True(m_place.IsSiteAddress(m_site.SiteUrl, false));
            // With false, the check on a file address is run under Drive, which gives it a UI
            // context, and it needs no dialog steps.
            Assert.True(Drive(() => m_place.IsSiteAddress(m_site.SiteUrl + "Shared%20Documents/Plans/Road%20map.txt", false)));
            Assert.True(m_place.IsSiteAddress(m_site.SiteUrl + "Shared%20Documents/Plans/Road%20map.txt", true));
            // A different site on the same server is not this site's address.
            Assert.False(m_place.IsSiteAddress(m_site.Server.BaseAddress + "sites/other/Shared%20Documents/a.txt", false));
        }

        [Fact]
        public async Task GetsAFileFromItsWebAddress()
        {
            string web = m_site.SiteUrl + "Shared%20Documents/Plans/Review.txt";
            // The web address is accepted in place of an item id, and it resolves to the same Id
            // as the one found by listing.
            var file = await m_place.GetFileInfoAsync(web, All, null);
            Assert.Equal("Review.txt", file.Name);
            Assert.Equal(await IdOf("Documents", "Plans/Review.txt"), file.Id);
            Assert.Equal("Bob Kim", file.CheckedOut.Owner.Name);

            string local = Temp(new string('x', 100));
            // The download also takes the web address and replaces the longer local file whole.
            Assert.True(await m_place.DownloadFileAsync(local, web, null));
            Assert.Equal(Content("Documents", "Plans/Review.txt"), File.ReadAllBytes(local));
        }

        [Fact]
        public async Task LogoutForgetsTheSignIn()
        {
            // After this sign-in, a second place for the same site signs in without the server
            // issuing another token.
            Assert.True(await m_place.InitAsync(null));
            int tokens = m_site.Service.TokensIssued;
            Assert.True(new SharePointPlace(m_site.SiteUrl, false).Login(null));
            Assert.Equal(tokens, m_site.Service.TokensIssued);

            // Logout clears the user, and the next call signs in again by itself, costing exactly
            // one new token.
            m_place.Logout(null);
            Assert.Null(m_place.CurrentUser);
            Assert.NotEmpty(await m_place.GetFolderItemsAsync("0", All, null));
            Assert.Equal(tokens + 1, m_site.Service.TokensIssued);
            Assert.Equal("Ann Lee", m_place.CurrentUser.Name);
        }

        [Fact]
        public void ErrorInfoWordsCodesAndKeepsTheServersTexts()
        {
            // A known service code maps to the localized text. Below, "429" maps to a rate limit,
            // a 503 status maps to a temporary error, and an unknown text is passed through as the
            // description.
            var exists = m_place.GetErrorInfo(SharePointService.NameExistsCode);
            Assert.Equal(Resources.ErrorNameAlreadyExists, exists.Description);
            Assert.Equal(EmjErrorType.StandardError, exists.Type);
            Assert.Equal(EmjErrorType.RateLimitError, m_place.GetErrorInfo("429").Type);
            Assert.Equal(EmjErrorType.TemporaryError, m_place.GetErrorInfo(System.Net.HttpStatusCode.ServiceUnavailable).Type);
            Assert.Equal("The file is checked out.", m_place.GetErrorInfo("The file is checked out.").Description);
        }

        /// <summary>
        /// Looks up the server's record for a path within a library of the "team" site.
        /// </summary>
        SharePointService.ItemData Item(string list, string path) => m_site.Service.FindItem("team", list, path);

        /// <summary>
        /// The server stores each item's content in a file named by the item's numeric Id under
        /// that library's folder.
        /// </summary>
        byte[] Content(string list, string path) =>
            File.ReadAllBytes(Path.Combine(m_site.Server.DataFolder, "sites", "team", "files", list, Item(list, path).Id.ToString()));

        // The address SharePointPlace gives an item, found by listing its folder.
        async Task<string> IdOf(string library, string path)
        {
            string id = (await m_place.GetFolderItemsAsync("0", All, null)).Single(l => l.Name == library).Id;
            foreach (string name in path.Split('/'))
                id = (await m_place.GetFolderItemsAsync(id, All, null)).Single(i => i.Name == name).Id;
            return id;
        }

        string Temp(string text = null)
        {
            // GetTempFileName creates an empty file, so with no text the path names an existing,
            // empty file.
            string path = Path.GetTempFileName();
            if (text != null)
                File.WriteAllText(path, text);
            m_temp.Add(path);
            return path;
        }

        // Runs open on this thread, as the host's UI thread with a context that posts to it, while a timer takes the steps,
        // one at a time, on the forms it opens; a step returns false until its form is ready. Forms still open after a minute
        // are closed so that a test fails instead of hanging.
        static T Drive<T>(Func<T> open, params Func<Form, bool>[] steps)
        {
            int step = 0;
            var started = DateTime.UtcNow;
            // The caller's context is restored in finally, so one test's UI context does not leak
            // into later code on this thread.
            var previous = SynchronizationContext.Current;
            // Without this, creating the timer or a form could install the Windows Forms context
            // in place of UiContext.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            // The timer ticks on this thread, so its steps only run while open is pumping
            // messages, as it does when it shows a modal dialog.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            try
            {
                timer.Tick += (s, e) =>
                {
                    // The step acts on the most recently opened form, which is the topmost dialog.
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (DateTime.UtcNow - started > TimeSpan.FromMinutes(1))
                        form?.Close();
                    else if (form != null && step < steps.Length && steps[step](form))
                        step++;
                };
                timer.Start();
                return open();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        static Func<Form, bool> Pick(string name) => form => Ready(form, list =>
        {
            // ListView item lookup by string uses the item key, and a missing row means the
            // listing has not filled in yet.
            var row = list.Items[name];
            if (row == null)
                return false;
            row.Selected = true;
            ((Button)form.Controls.Find("okButton", true)[0]).PerformClick();
            return true;
        });

        static Func<Form, bool> SaveAs(string name) => form => Ready(form, list =>
        {
            // The dialog's file name box gets the new name before OK is pressed, so SaveFile
            // reports it back through its ref parameter.
            form.Controls.Find("filenameTextBox", true)[0].Text = name;
            ((Button)form.Controls.Find("okButton", true)[0]).PerformClick();
            return true;
        });

        // The browse dialog once its listing is done.
        static bool Ready(Form form, Func<ListView, bool> act)
        {
            // Any form that is not the browse dialog is left alone, and the step stays pending.
            var list = form is BrowseRemoteFileForm ? (ListView)form.Controls.Find("itemsListView", true)[0] : null;
            return list != null && list.Enabled && act(list);
        }

        // Posts to the thread that made it. (Mono's Windows Forms context posts to the first thread that ever made one; the
        // control is kept, so that a late post to a thread that has moved on waits instead of failing.)
        sealed class UiContext : SynchronizationContext
        {
            /// <summary>
            /// The control is created on the thread that builds the context, and BeginInvoke and
            /// Invoke marshal every call to that thread.
            /// </summary>
            readonly Control m_control = new Control();

            public UiContext() => m_control.CreateControl();

            public override void Post(SendOrPostCallback d, object state) => m_control.BeginInvoke(d, state);

            public override void Send(SendOrPostCallback d, object state) => m_control.Invoke(d, state);

            /// <summary>
            /// Returning this keeps every copy posting to the same thread.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }

        // Closes a message box, returning its text (null for other forms).
        static string CloseMessageBox(Form form)
        {
            if (form.Text != Resources.MessageBoxTitle)
                return null;
            // The message box keeps its text in a private field read by reflection. When the field
            // is not found, the result is an empty string, so callers still see that a message box
            // was closed.
            var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
            form.Close();
            return text ?? string.Empty;
        }
    }
}
