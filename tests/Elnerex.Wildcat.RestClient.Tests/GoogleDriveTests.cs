using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elnerex.Wildcat.RestClient.Properties;
using Elnerex.Wildcat.RestClient.RemoteFiles;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Json;
using Google.Apis.Util.Store;
using StandInServers;
using Xunit;

namespace Elnerex.Wildcat.RestClient.Tests
{
    /// <summary>
    /// The Drive and sign-in stand-in on a free port, with the place's settings pointed at it.
    /// </summary>
    public sealed class DriveStandInFixture : IDisposable
    {
        public DriveStandInFixture()
        {
            Server = StandInServer.Start();
            Settings.Default["GoogleDriveApiBase"] = Server.BaseAddress + "drive/v3/";
            Settings.Default["GoogleOAuthAuthorizationUrl"] = Server.BaseAddress + "oauth2/auth";
            Settings.Default["GoogleOAuthTokenUrl"] = Server.BaseAddress + "oauth2/token";
        }

        public StandInServer Server { get; }

        /// <summary>
        /// Closes the listener and deletes the server's copy of the data folder once every test of
        /// the class has run.
        /// </summary>
        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// The one thread that runs Windows Forms in these tests: Run posts work to it, Invoke runs a
    /// probe on it and waits. Under Mono every WindowsFormsSynchronizationContext posts to one
    /// control, made by the first thread that needed one (here, maybe another test's, long idle):
    /// that control is replaced by one of this thread, so the forms' awaits come back here.
    /// </summary>
    internal static class WinFormsThread
    {
        /// <summary>
        /// Built on the first use of Run, Invoke, Post or WaitFor. Lazy's default thread-safe mode
        /// builds one thread even when two callers arrive at once. The thread creates a control so
        /// that it gets a handle, sets the field through reflection (the ?. skips the write where
        /// no such field exists), makes the context, and then pumps posted work in Application.Run
        /// for as long as the process lives.
        /// </summary>
        private static readonly Lazy<SynchronizationContext> s_context = new Lazy<SynchronizationContext>(() =>
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var control = new Control();
                control.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, control);
                context = new WindowsFormsSynchronizationContext();
                // Another test may have turned AutoInstall off: the forms' awaits come back here all the same.
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                Application.Run();
            }) { IsBackground = true, Name = "WinForms" };
            // The apartment can only be set before Start, and the forms and controls made on this
            // thread need STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Without this wait the factory could return before the thread has assigned context,
            // and the Lazy would keep null.
            ready.Wait();
            return context;
        });

        private static SynchronizationContext Context => s_context.Value;

        /// <summary>
        /// Completes with the work's result or its exception. Because the posted lambda catches
        /// everything inside its try, a failure in work never reaches the forms thread's loop.
        /// </summary>
        public static async Task<T> Run<T>(Func<Task<T>> work)
        {
            // The test goes on off this thread, even where it awaits with no context of its own.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Context.Post(async _ =>
            {
                try
                {
                    // work() is called on the forms thread, so awaits inside the place resume
                    // there through the context set on that thread.
                    done.SetResult(await work());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            // A test fails, rather than hangs, when the work does not end.
            if (await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(1))) != done.Task)
                throw new TimeoutException("The work on the forms thread did not end");
            // done.Task has already finished here, and awaiting it returns the result or rethrows
            // the work's own exception, not one wrapped in AggregateException.
            return await done.Task;
        }

        /// <summary>
        /// work is called inside the posted lambda, so it also runs on the forms thread, and an
        /// exception it throws is caught by the same try.
        /// </summary>
        public static Task<T> Run<T>(Func<T> work) => Run(() => Task.FromResult(work()));

        /// <summary>
        /// Send blocks the caller until probe has run on the forms thread. result is written there
        /// and read only after Send returns.
        /// </summary>
        public static T Invoke<T>(Func<T> probe)
        {
            T result = default;
            Context.Send(_ => result = probe(), null);
            return result;
        }

        /// <summary>
        /// Returns without waiting. The clicks in Choose and SaveAs use it so that the test thread
        /// never waits on whatever a click starts, such as a modal warning.
        /// </summary>
        public static void Post(Action action) => Context.Post(_ => action(), null);

        /// <summary>
        /// Waits until probe, run on the forms thread, gives something other than null.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe) where T : class
        {
            // Polls every 50 ms for up to 30 s. Each probe runs through Invoke, so it reads the
            // forms between messages on their own thread. For example, a form found on the fourth
            // try returns after three sleeps, about 150 ms plus the probe times.
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(50))
            {
                var found = Invoke(probe);
                if (found != null)
                    return found;
            }
            // The message lists, for each open form, its type and title, followed by the texts of
            // any statusLabel and the rows of any itemsListView, read on the forms thread, to show
            // where the dialog stopped.
            throw new TimeoutException("The form did not come; open: " + Invoke(() => string.Join(", ",
                Application.OpenForms.Cast<Form>().Select(form => form.GetType().Name + " " + form.Text + ": "
                    + string.Join("/", form.Controls.Find("statusLabel", true).Select(c => c.Text).Concat(form.Controls.Find("itemsListView", true).Cast<ListView>().SelectMany(list => list.Items.Cast<ListViewItem>()).Select(row => row.Text)))))));
        }
    }

    // Forms of other tests would take the input of these ones: they run alone.
    [CollectionDefinition(nameof(GoogleDriveTests), DisableParallelization = true)]
    public class GoogleDriveCollection
    {
    }

    [Collection(nameof(GoogleDriveTests))]
    public class GoogleDriveTests : IClassFixture<DriveStandInFixture>
    {
        private const string SampleRefreshToken = "sample-refresh-token";
        private readonly DriveStandInFixture m_fixture;
        /// <summary>
        /// A new instance is made for each test, as xunit does for test classes. The host gives no
        /// owner window and a token that is never cancelled.
        /// </summary>
        private readonly TestHost m_host = new TestHost();

        public GoogleDriveTests(DriveStandInFixture fixture)
        {
            m_fixture = fixture;
        }

        private class TestHost : IRemoteRequestHost
        {
            public IWin32Window HostWindow => null;
            public CancellationToken CancellationToken => CancellationToken.None;
        }

        /// <summary>
        /// A token cache as the host saves it: an expired access token and a refresh token, under
        /// the key the place's sign-in reads.
        /// </summary>
        private static string SavedTokenCache(string refreshToken)
        {
            // Issued two hours ago with a 3599-second lifetime, the access token is past its
            // expiry, so sign-in has to use the refresh token. That is how the first test sees a
            // new "at-" access token.
            var token = new TokenResponse
            {
                AccessToken = "expired-access-token",
                RefreshToken = refreshToken,
                TokenType = "Bearer",
                ExpiresInSeconds = 3599,
                IssuedUtc = DateTime.UtcNow.AddHours(-2)
            };
            // The key comes from FileDataStore.GenerateStoredKey for the given name and
            // TokenResponse. The token is serialized into the value, then the whole dictionary is
            // serialized again, so the result is JSON whose one value is itself a JSON string.
            var cache = new Dictionary<string, string>
            {
                [FileDataStore.GenerateStoredKey("Elnerex.MindManager", typeof(TokenResponse))] = NewtonsoftJsonSerializer.Instance.Serialize(token)
            };
            return NewtonsoftJsonSerializer.Instance.Serialize(cache);
        }

        /// <summary>
        /// InitAsync must run on the forms thread and return true. The signed-in place is then used
        /// for the rest of the test.
        /// </summary>
        private async Task<GoogleDrivePlace> SignInAsync()
        {
            var place = new GoogleDrivePlace(SavedTokenCache(SampleRefreshToken));
            Assert.True(await WinFormsThread.Run(() => place.InitAsync(m_host)));
            return place;
        }

        private Task<T> Run<T>(Func<Task<T>> work) => WinFormsThread.Run(work);

        /// <summary>
        /// Lists every item of folderId and returns the one named name. Single throws when that
        /// name is missing or appears twice, which fails the test.
        /// </summary>
        private async Task<RemoteItem> ChildAsync(GoogleDrivePlace place, string folderId, string name)
        {
#pragma warning disable 612, 618
            // Warnings 612 and 618 are the obsolete-member warnings that GetFolderItemsAsync
            // raises.
            var items = await Run(() => place.GetFolderItemsAsync(folderId, RemoteItem.EmjFields.All, m_host));
#pragma warning restore 612, 618
            return items.Single(item => item.Name == name);
        }

        /// <summary>
        /// "0" is the root listing, whose first entry is "My Drive", as
        /// RootListingHoldsMyDriveSharedDrivesAndSharedWithMe checks.
        /// </summary>
        private Task<RemoteItem> MyDriveAsync(GoogleDrivePlace place) => ChildAsync(place, "0", "My Drive");

        /// <summary>
        /// GetTempFileName creates an empty file. With content it is overwritten; without content
        /// it is deleted, leaving a free path for a download to create. These files are not removed
        /// afterwards.
        /// </summary>
        private static string TempFile(byte[] content = null)
        {
            string path = Path.GetTempFileName();
            if (content != null)
                File.WriteAllBytes(path, content);
            else
                File.Delete(path);
            return path;
        }

        /// <summary>
        /// sessionChanges goes to 1 after InitAsync and to 2 after Logout.
        /// </summary>
        [Fact]
        public async Task SignInWithSavedTokenCacheAndLogout()
        {
            var place = new GoogleDrivePlace(SavedTokenCache(SampleRefreshToken));
            int sessionChanges = 0;
            place.SessionChanged += (sender, e) => sessionChanges++;

            Assert.True(await WinFormsThread.Run(() => place.InitAsync(m_host)));

            Assert.Equal("sample.user@example.test", place.CurrentUser.Login);
            Assert.Equal("Sample User", place.CurrentUser.Name);
            Assert.Equal(1, sessionChanges);
            // The refreshed access token is kept in the cache the host saves.
            var cache = NewtonsoftJsonSerializer.Instance.Deserialize<Dictionary<string, string>>(place.TokenCache);
            var token = NewtonsoftJsonSerializer.Instance.Deserialize<TokenResponse>(cache.Values.Single());
            Assert.StartsWith("at-", token.AccessToken);
            Assert.Equal(SampleRefreshToken, token.RefreshToken);

            // Logout clears the user, reduces the token cache to "{}" and leaves the access and
            // refresh tokens as empty strings.
            place.Logout(m_host);

            Assert.Null(place.CurrentUser);
            Assert.Equal(2, sessionChanges);
            Assert.Equal("{}", place.TokenCache);
            Assert.Equal(string.Empty, place.AccessToken);
            Assert.Equal(string.Empty, place.RefreshToken);
        }

        [Fact]
        public async Task RejectedRefreshTokenFailsSignIn()
        {
            var place = new GoogleDrivePlace(SavedTokenCache("revoked-refresh-token"));

            // The place reports failures through the exception message, which holds an ErrorCode
            // name.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => WinFormsThread.Run(() => place.InitAsync(m_host)));

            Assert.Equal(GoogleDriveErrorInfo.ErrorCode.AuthenticationFailure.ToString(), ex.Message);
            // GetErrorInfo maps that code name back to the resource text shown to the user.
            Assert.Equal(Resources.ErrorAuthenticationFailure, place.GetErrorInfo(ex.Message).Description);
            Assert.Null(place.CurrentUser);
        }

        /// <summary>
        /// ClientId is handed over as configured, while the secret and both tokens are encoded, so
        /// none of the three may contain its plain value or the "at-" prefix.
        /// </summary>
        [Fact]
        public async Task EncodedTokensForTheHost()
        {
            var place = await SignInAsync();

            Assert.Equal("YOUR_GOOGLE_DRIVE_CLIENT_ID", place.ClientId);
            foreach (var encoded in new[] { place.ClientSecret, place.RefreshToken, place.AccessToken })
            {
                Assert.False(string.IsNullOrEmpty(encoded));
                Assert.DoesNotContain("YOUR_GOOGLE_DRIVE_CLIENT_SECRET", encoded);
                Assert.DoesNotContain(SampleRefreshToken, encoded);
                Assert.DoesNotContain("at-", encoded);
            }
            Assert.Equal("http://localhost", place.RedirectUri);
        }

        [Fact]
        public async Task RootListingHoldsMyDriveSharedDrivesAndSharedWithMe()
        {
            var place = await SignInAsync();

#pragma warning disable 612, 618
            // The root id "0" lists three virtual entries in a fixed order: My Drive, which cannot
            // be renamed, the shared-drives node of type Drive, and the shared-with-me node.
            var root = await Run(() => place.GetFolderItemsAsync("0", RemoteItem.EmjFields.All, m_host));
#pragma warning restore 612, 618

            Assert.Equal(new[] { "My Drive", Resources.TeamDrives, Resources.SharedWithMe }, root.Select(item => item.Name));
            Assert.False(root[0].Permissions.CanRename);
            Assert.Equal(RemoteFolder.EmjFolderType.Drive, ((RemoteFolder)root[1]).FolderType);
            Assert.Equal(RemoteFolder.EmjFolderType.SharedWithMe, ((RemoteFolder)root[2]).FolderType);

            // The shared-drives node's children and its info are both asked for. Its ParentId is
            // the root "0", and the null filter and callback take every item.
            var drives = await Run(() => place.GetFolderBriefItemsAsync(root[1], RemoteItem.EmjFields.BriefInfo, null, null, m_host));
            Assert.Equal("Team Drive", drives.Single().Name);
            Assert.Equal("0", (await Run(() => place.GetFolderInfoAsync(root[1].Id, RemoteItem.EmjFields.All, m_host))).ParentId);

            var shared = await Run(() => place.GetFolderBriefItemsAsync(root[2], RemoteItem.EmjFields.All, null, null, m_host));
            var ideas = Assert.IsType<RemoteFile>(shared.Single());
            Assert.Equal("Ideas.mmap", ideas.Name);
            Assert.Equal("Ann Other", ideas.Owner.Name);
            Assert.False(ideas.Permissions.CanEdit);
        }

        [Fact]
        public async Task FolderListingBothWays()
        {
            var place = await SignInAsync();
            var myDrive = await MyDriveAsync(place);

            // Folders first, each group in Drive's order, over the stand-in's pages of two.
#pragma warning disable 612, 618
            var items = await Run(() => place.GetFolderItemsAsync(myDrive.Id, RemoteItem.EmjFields.All, m_host));
#pragma warning restore 612, 618
            Assert.Equal(new[] { "Projects", "Archive", "Notes.txt" }, items.Select(item => item.Name));
            // The file's owner is compared with the signed-in user through Equals.
            Assert.Equal(place.CurrentUser, items[2].Owner);

            var projects = items[0];
            var processed = new List<RemoteItem>();
            // The filter keeps .mmap files other than Budget.mmap, and the callback gets each kept
            // item. The lock serializes adds to the list in case the callback is called from
            // several threads.
            var brief = await Run(() => place.GetFolderBriefItemsAsync(projects, RemoteItem.EmjFields.All,
                item => item.Name.EndsWith(".mmap") && item.Name != "Budget.mmap", item => { lock (processed) processed.Add(item); }, m_host));

            var plan = Assert.IsType<RemoteFile>(brief.Single());
            Assert.Equal("Plan.mmap", plan.Name);
            // Same checks that the callback received the very object the call returned, not a
            // copy.
            Assert.Same(plan, processed.Single());
            // Every path starts at the AllFilesLabel node above My Drive.
            Assert.Equal(new[] { Resources.AllFilesLabel, "My Drive", "Projects" }, plan.PathCollection.Select(entry => entry.Name));
        }

        [Fact]
        public async Task FileAndFolderInfoWithThePath()
        {
            var place = await SignInAsync();
            var projects = await ChildAsync(place, (await MyDriveAsync(place)).Id, "Projects");
            var planId = (await ChildAsync(place, projects.Id, "Plan.mmap")).Id;

            var plan = await Run(() => place.GetFileInfoAsync(planId, RemoteItem.EmjFields.All, m_host));

            byte[] content = File.ReadAllBytes(Path.Combine(m_fixture.Server.DataFolder, "drive", "content", "f-plan"));
            Assert.Equal((ulong)content.Length, plan.Size);
            using (var md5 = MD5.Create())
                Assert.Equal(string.Concat(md5.ComputeHash(content).Select(b => b.ToString("x2"))), plan.CTag);
            Assert.Equal(new[] { "0", "root-me", "f-projects" }, plan.PathCollection.Select(entry => entry.Id));
            Assert.False(plan.Lock.IsLocked);

            var docs = await Run(() => place.GetFolderInfoAsync("f-team-docs", RemoteItem.EmjFields.All, m_host));
            // An item on a shared drive gets a path through the TeamDrives node and the drive's
            // name.
            Assert.Equal(new[] { Resources.AllFilesLabel, Resources.TeamDrives, "Team Drive" }, docs.PathCollection.Select(entry => entry.Name));

            var ideas = await Run(() => place.GetFileInfoAsync("f-ann-ideas", RemoteItem.EmjFields.All, m_host));
            Assert.Equal(new[] { Resources.AllFilesLabel, Resources.SharedWithMe }, ideas.PathCollection.Select(entry => entry.Name));

            // An unknown id fails with the ItemNotFound code name as the message.
            var missing = await Assert.ThrowsAnyAsync<Exception>(() => Run(() => place.GetFileInfoAsync("no-such-file", RemoteItem.EmjFields.All, m_host)));
            Assert.Equal(GoogleDriveErrorInfo.ErrorCode.ItemNotFound.ToString(), missing.Message);
        }

        [Fact]
        public async Task CreateRenameAndDeleteWithNameConflicts()
        {
            var place = await SignInAsync();
            var myDrive = await MyDriveAsync(place);
            string local = TempFile(new byte[] { 1, 2, 3 });

            var folder = await Run(() => place.CreateFolderAsync("Reports", myDrive.Id, m_host));
            Assert.Equal("Reports", folder.Name);
            // Creating a second folder with the same name in the same folder throws instead of
            // making a duplicate.
            await Assert.ThrowsAsync<RemoteNameConflictException>(() => Run(() => place.CreateFolderAsync("Reports", myDrive.Id, m_host)));

            var file = await Run(() => place.CreateFileAsync(local, folder.Id, "Q1.mmap", m_host));
            Assert.Equal(3UL, file.Size);
            await Run(() => place.CreateFileAsync(local, folder.Id, "Q2.mmap", m_host));

            // RenameFileAsync takes the new name and then the old one; renaming onto a sibling's
            // name, here Q2.mmap, conflicts.
            var conflict = await Assert.ThrowsAsync<RemoteNameConflictException>(() => Run(() => place.RenameFileAsync(file.Id, "Q2.mmap", "Q1.mmap", m_host)));
            Assert.Equal(Resources.ErrorConflict, place.GetErrorInfo(conflict.Message).Description);
            Assert.True(await Run(() => place.RenameFileAsync(file.Id, "Q3.mmap", "Q1.mmap", m_host)));
            // Archive already exists in My Drive, so this folder rename conflicts.
            await Assert.ThrowsAsync<RemoteNameConflictException>(() => Run(() => place.RenameFolderAsync(folder.Id, "Archive", "Reports", m_host)));
            Assert.True(await Run(() => place.RenameFolderAsync(folder.Id, "Reports 2024", "Reports", m_host)));

            var renamed = await ChildAsync(place, myDrive.Id, "Reports 2024");
#pragma warning disable 612, 618
            var children = await Run(() => place.GetFolderItemsAsync(renamed.Id, RemoteItem.EmjFields.BriefInfo, m_host));
#pragma warning restore 612, 618
            Assert.Equal(new[] { "Q3.mmap", "Q2.mmap" }, children.Select(item => item.Name));

            Assert.True(await Run(() => place.DeleteFileAsync(children[0].Id, "Q3.mmap", m_host)));
            Assert.True(await Run(() => place.DeleteFolderAsync(renamed.Id, "Reports 2024", m_host)));
#pragma warning disable 612, 618
            var left = await Run(() => place.GetFolderItemsAsync(myDrive.Id, RemoteItem.EmjFields.BriefInfo, m_host));
#pragma warning restore 612, 618
            Assert.DoesNotContain(left, item => item.Name.StartsWith("Reports"));
            // The virtual nodes are never changed.
            Assert.False(await Run(() => place.DeleteFolderAsync("1", "Shared with me", m_host)));
        }

        [Fact]
        public async Task UploadAndDownloadLargerThanOneChunk()
        {
            var place = await SignInAsync();
            var archive = await ChildAsync(place, (await MyDriveAsync(place)).Id, "Archive");
            var random = new Random(7);
            // 1300 KiB is 1,331,200 bytes and 700 KiB is 716,800 bytes. The seed 7 gives the same
            // bytes on every run.
            var first = new byte[1300 * 1024];
            var second = new byte[700 * 1024];
            random.NextBytes(first);
            random.NextBytes(second);

            var created = await Run(() => place.CreateFileAsync(TempFile(first), archive.Id, "Big.bin", m_host));
            Assert.Equal((ulong)first.Length, created.Size);
            string download = TempFile();
            Assert.True(await Run(() => place.DownloadFileAsync(download, created.Id, m_host)));
            Assert.Equal(first, File.ReadAllBytes(download));

            // Replaces the content of the file created above and reports the new, smaller size.
            var updated = await Run(() => place.UploadFileAsync(TempFile(second), created.Id, m_host));
            Assert.Equal((ulong)second.Length, updated.Size);
            // Over the longer first copy, which is replaced whole.
            Assert.True(await Run(() => place.DownloadFileAsync(download, created.Id, m_host)));
            Assert.Equal(second, File.ReadAllBytes(download));

            // Uploading to an unknown id fails with ItemNotFound, as GetFileInfoAsync does.
            var failed = await Assert.ThrowsAnyAsync<Exception>(() => Run(() => place.UploadFileAsync(TempFile(second), "no-such-file", m_host)));
            Assert.Equal(GoogleDriveErrorInfo.ErrorCode.ItemNotFound.ToString(), failed.Message);
        }

        /// <summary>
        /// The first open browse dialog, or null. It is only called on the forms thread, from
        /// probes and posted actions.
        /// </summary>
        private static Form Dialog() => Application.OpenForms.OfType<BrowseRemoteFileForm>().FirstOrDefault();

        /// <summary>
        /// Searches every nested control. Single throws unless exactly one control has that name.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// Waits for the browse dialog's listing to show name, then selects it and presses OK.
        /// </summary>
        private static void Choose(string name)
        {
            // Each name appears only in the listing of the folder expected next, so waiting for it
            // also waits for the previous click to finish. Enabled is waited for too, so a list
            // that is still disabled is not clicked.
            var form = WinFormsThread.WaitFor(() =>
            {
                var dialog = Dialog();
                var list = dialog == null ? null : Find<ListView>(dialog, "itemsListView");
                return list != null && list.Enabled && list.Items.ContainsKey(name) ? dialog : null;
            });
            // Posted, so the test thread goes on to wait for the next listing while the click's
            // work runs on the forms thread.
            WinFormsThread.Post(() =>
            {
                Find<ListView>(form, "itemsListView").Items[name].Selected = true;
                Find<Button>(form, "okButton").PerformClick();
            });
        }

        /// <summary>
        /// Types filename in the Save dialog once it lists shownItem and presses OK. A warning that
        /// comes then is answered Yes by a timer: its ticks still come in the warning's own loop.
        /// </summary>
        private static void SaveAs(string filename, string shownItem, bool answerWarning = false)
        {
            // shownItem serves as the sign that the expected folder is listed.
            var form = WinFormsThread.WaitFor(() =>
            {
                var dialog = Dialog();
                return dialog != null && Find<ListView>(dialog, "itemsListView").Items.ContainsKey(shownItem) ? dialog : null;
            });
            WinFormsThread.Post(() =>
            {
                if (answerWarning)
                {
                    // The timer is started before the OK click, and it disposes itself once it
                    // finds a modal non-browse form's AcceptButton, or once the browse form is
                    // gone because no warning came.
                    var answer = new System.Windows.Forms.Timer { Interval = 100 };
                    answer.Tick += (sender, e) =>
                    {
                        // Yes is the warning's first and default button.
                        var yes = Application.OpenForms.Cast<Form>().Where(warning => warning.Modal && !(warning is BrowseRemoteFileForm))
                            .Select(warning => warning.AcceptButton).FirstOrDefault();
                        if (yes != null || form.IsDisposed)
                        {
                            answer.Dispose();
                            yes?.PerformClick();
                        }
                    };
                    answer.Start();
                }
                // The text and the click are in one posted action, so OK reads the typed name.
                Find<TextBox>(form, "filenameTextBox").Text = filename;
                Find<Button>(form, "okButton").PerformClick();
            });
        }

        [Fact]
        public async Task OpenFileThroughTheBrowseDialog()
        {
            var place = await SignInAsync();

            // The call is started but not awaited yet: it keeps the dialog open on the forms
            // thread while the Choose calls below drive it from the test thread.
            var opening = WinFormsThread.Run(() => place.OpenFile(m_host, EmjOpenFileMode.Open, new List<string> { "mmap" }));
            Choose("My Drive");
            Choose("Projects");
            Choose("Plan.mmap");
            var file = await opening;

            Assert.Equal("Plan.mmap", file.Name);
            Assert.Equal("f-plan", file.RawItemId);
        }

        /// <summary>
        /// The returned item and the ref and out values come back together as one tuple.
        /// </summary>
        private Task<Tuple<RemoteItem, string, bool>> SaveFileAsync(GoogleDrivePlace place)
        {
            return WinFormsThread.Run(() =>
            {
                string name = "Draft.mmap";
                var item = place.SaveFile(ref name, out bool existing, m_host, new List<string> { "mmap" });
                return Tuple.Create(item, name, existing);
            });
        }

        [Fact]
        public async Task SaveFileThroughTheBrowseDialogUnderANewNameAndOverAnExistingFile()
        {
            var place = await SignInAsync();

            var saving = SaveFileAsync(place);
            Choose("My Drive");
            Choose("Projects");
            SaveAs("Summary.mmap", "Plan.mmap");
            // For a new name, the result is the chosen folder, the name as typed, and false.
            var (folder, filename, replacing) = await saving;

            Assert.Equal("f-projects", folder.RawItemId);
            Assert.Equal("Summary.mmap", filename);
            Assert.False(replacing);

            // The dialog opens in the folder of the last save; an existing name is replaced after the warning.
            saving = SaveFileAsync(place);
            // The typed name differs from Plan.mmap only in case. The result is the existing
            // file's id with its stored name and true, so the match ignores case. Waiting for
            // Budget.mmap shows that the dialog reopened in Projects.
            SaveAs("plan.mmap", "Budget.mmap", true);
            (folder, filename, replacing) = await saving;

            Assert.True(replacing);
            Assert.Equal("f-plan", folder.RawItemId);
            Assert.Equal("Plan.mmap", filename);
        }

        [Fact]
        public void ValidatePathNameReplacesReservedCharacters()
        {
            // An empty token cache is enough here, since no request is made.
            var place = new GoogleDrivePlace(string.Empty);

            string name = "a/b*c?d\\e.mmap";
            Assert.True(place.ValidatePathName(ref name));
            // "/", "*", "?" and "\" each become "-", and true means the name was changed.
            Assert.Equal("a-b-c-d-e.mmap", name);

            string path = "Plans*2024?";
            Assert.True(place.ValidatePathName(ref path, false));
            Assert.Equal("Plans-2024-", path);

            string clean = "Plan.mmap";
            // A name with none of those characters is left as it is, and the call returns false.
            Assert.False(place.ValidatePathName(ref clean));
            Assert.Equal("Plan.mmap", clean);
        }
    }
}
