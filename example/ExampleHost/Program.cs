// Example host: the start. It does the host's part (Host.cs), creates the library's real classes and runs one job
// per command line, printing the result as JSON. Settings and token caches are kept in files beside the program.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elnerex.Wildcat.RestClient.RemoteData;
using Elnerex.Wildcat.RestClient.RemoteFiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExampleHost
{
    static class Program
    {
        /// <summary>
        /// Read by every jira command except types and connect, and rewritten after each of those
        /// runs, including connect, in Jira's finally block.
        /// </summary>
        static readonly string JiraSettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jira-settings.json");
        /// <summary>
        /// Read when it exists, otherwise an empty string goes to GoogleDrivePlace. It is written
        /// back after every gdrive command, even a failed one.
        /// </summary>
        static readonly string DriveTokenCacheFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gdrive-token-cache.json");
        const string Usage = @"ExampleHost jira types
ExampleHost jira connect cloud | jira connect datacenter <site address>
ExampleHost jira add-query <query.json> | edit-query <query.json> | refresh-query <query.json> | users <query.json>
ExampleHost jira refresh-item <item id> <query.json> | edit-item <item.json> | icon <url> <local path> | logout
ExampleHost gdrive <place command>
ExampleHost sharepoint <site address> <place command> | sharepoint <site address> issite <address>
Place commands: signin | signout | open <local path> | save <local path> | list [folder id]
  | info file|folder <id> | mkdir <parent id> <name> | rename file|folder <id> <new name> <old name>
  | delete file|folder <id> <name> | permissions <id> | checkout <id> | checkin <id> [comment] | discard <id>";

        /// <summary>
        /// One host serves the whole run. Jira clients are added to its ClientList, and every place
        /// call gets it as the request host.
        /// </summary>
        static readonly Host s_host = new Host();

        /// <summary>
        /// Raised by Arg for a missing argument and by the switches for an unknown command. Main
        /// turns it into the usage text and exit code 2 instead of 1.
        /// </summary>
        class UsageException : Exception { }

        /// <summary>
        /// Windows Forms dialogs that the library shows run on this thread, which needs a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                object result;
                // For sharepoint, args[1] is the site address and args[2] the place command, so
                // the place's own arguments start at index 3. For example, "sharepoint <site> list
                // F1" calls Files with "list" and ["F1"].
                switch (Arg(args, 0))
                {
                    case "jira": result = Jira(args); break;
                    case "gdrive": result = Drive(args); break;
                    case "sharepoint": result = Files(new SharePointPlace(Arg(args, 1), false), Arg(args, 2), args.Skip(3).ToArray()); break;
                    default: throw new UsageException();
                }
                // A reference loop in a library object is skipped instead of throwing. Null
                // members are left out, so logout prints no Result.
                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented,
                    new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore }));
                // Exit codes: 0 means success, 1 means any other exception (its type and message
                // are printed), and 2 means usage.
                return 0;
            }
            catch (UsageException)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            catch (Exception e)
            {
                Console.WriteLine($"{e.GetType().Name}: {e.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Any command that runs short of arguments ends here and prints the usage text. For
        /// example, "jira refresh-item 10" with no query file throws when it reaches index 3.
        /// </summary>
        static string Arg(string[] args, int index) => index < args.Length ? args[index] : throw new UsageException();

        /// <summary>
        /// Waits as a host's UI thread does, pumping messages, so continuations posted back to this thread run.
        /// </summary>
        static T Wait<T>(Task<T> task)
        {
            // Sleep(10) keeps the loop from spinning a core between message pumps. Completion is
            // noticed within about 10 ms plus the time spent on the pumped messages.
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // Main prints the library's exception type and message.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// A missing file throws FileNotFoundException and gives exit code 1. For example, any jira
        /// command other than types or connect fails this way before the first connect.
        /// </summary>
        static JObject Read(string path) => JObject.Parse(File.ReadAllText(path));

        /// <summary>
        /// Writes the query back to the file the user named, so later refresh-query, refresh-item
        /// and users runs read the edited version. A null query leaves the file as it was.
        /// </summary>
        static JObject Keep(string path, JObject query)
        {
            if (query != null) File.WriteAllText(path, query.ToString());
            return query;
        }

        static object Jira(string[] args)
        {
            // The Jira client type is picked from these entries by Name further down.
            var types = RemoteDataSourceTypesRegistry.Instance.ClientTypes.Values;
            var command = Arg(args, 1);
            // Returns before any client is made, so it needs neither the settings file nor a
            // sign-in.
            if (command == "types")
            {
                return types.Select(t => new
                {
                    t.TypeUri, t.Name, ClientType = t.ClientType.FullName, t.QueryUri, t.ItemUri, t.RelationshipUri,
                    Commands = new[] { EmjRemoteDataCommand.AddCloudConnection, EmjRemoteDataCommand.AddOnPremisesConnection }
                        .Select(t.GetCommandName),
                    Feedback = new[] { EmjRemoteConnectionType.Cloud, EmjRemoteConnectionType.OnPremises }.Select(t.GetFeedbackName)
                });
            }

            // The host makes a client of the source type's ClientType, from a new site or from the settings it kept.
            object site = command != "connect"
                ? Read(JiraSettingsFile)
                : new RemoteDataSiteInformation
                {
                    ConnectionType = Arg(args, 2) == "cloud" ? EmjRemoteConnectionType.Cloud : EmjRemoteConnectionType.OnPremises,
                    SiteUri = args.Length > 3 ? new Uri(args[3]) : null
                };
            // The second argument is either the stored settings JObject or a new site description,
            // and Activator picks the constructor by its runtime type. First throws when no
            // registered type is named "Jira", which gives exit code 1.
            var client = (IRemoteDataClient)Activator.CreateInstance(types.First(t => t.Name == "Jira").ClientType, site);
            // The client is attached and listed before the job, so code that walks Host.Clients,
            // such as the Cloud sign-in's filter of sites already held, sees it.
            client.Host = s_host;
            s_host.ClientList.Add(client);
            try
            {
                object result;
                switch (command)
                {
                    // With no fourth argument SiteUri stays null, as for a cloud connection.
                    case "connect": result = client.ShowLoginUi(); break;
                    case "add-query": result = Keep(Arg(args, 2), client.AddQuery()); break;
                    // The query is read from and written back to the same path.
                    case "edit-query": result = Keep(Arg(args, 2), client.EditQuery(Read(Arg(args, 2)))); break;
                    case "refresh-query": result = Wait(client.RefreshQueryAsync(Read(Arg(args, 2)))); break;
                    // The item id is args[2] and the query file is args[3].
                    case "refresh-item": result = Wait(client.RefreshItemAsync(Arg(args, 2), Read(Arg(args, 3)))); break;
                    case "edit-item": result = Wait(client.EditItemAsync(Read(Arg(args, 2)))); break;
                    case "users": result = Wait(client.GetUsersAsync(Read(Arg(args, 2)))); break;
                    case "icon": result = Wait(client.DownloadIconAsync(Arg(args, 2), Arg(args, 3))); break;
                    case "logout": client.Logout(); result = null; break;
                    default: throw new UsageException();
                }
                // Client state is taken after the job, so it reflects any sign-in or logout the
                // job did.
                return new { client.Id, client.Name, client.AccountName, client.IsLoggedIn, Result = result };
            }
            finally
            {
                // The host keeps the client's settings after every job, for the next run.
                File.WriteAllText(JiraSettingsFile, client.Settings.ToString());
            }
        }

        static object Drive(string[] args)
        {
            // An empty cache, as on the first run, is passed when no cache file exists yet.
            var place = new GoogleDrivePlace(File.Exists(DriveTokenCacheFile) ? File.ReadAllText(DriveTokenCacheFile) : string.Empty);
            try
            {
                return Files(place, Arg(args, 1), args.Skip(2).ToArray());
            }
            finally
            {
                // The finally block keeps tokens gained before an error.
                File.WriteAllText(DriveTokenCacheFile, place.TokenCache);
            }
        }

#pragma warning disable CS0612 // GetFolderItemsAsync is the listing every place offers
        /// <summary>
        /// Serves both gdrive and sharepoint; args holds the words after the place command. When
        /// args[0] is a file|folder word, the id and names move to args[1] and later. For example,
        /// "delete folder F1 Reports" calls DeleteFolderAsync("F1", "Reports").
        /// </summary>
        static object Files(IRemoteFilePlace place, string command, string[] args)
        {
            // Every listing and info request asks for all fields.
            var all = RemoteItem.EmjFields.All;
            var isFolder = args.FirstOrDefault() == "folder";
            switch (command)
            {
                case "signin":
                    // A false login returns a message instead of the user, so the output still has
                    // a value.
                    return place.Login(s_host) ? place.CurrentUser : (object)"not signed in";
                case "signout":
                    place.Logout(s_host);
                    return "signed out";
                case "open":
                    var path = Arg(args, 0);
                    // An empty or null id from the picker counts as cancelled, and nothing is
                    // downloaded. Otherwise the file goes to the local path given.
                    var file = place.OpenFile(s_host);
                    if (string.IsNullOrEmpty(file?.Id)) return "cancelled";
                    return new { File = file, Downloaded = Wait(place.DownloadFileAsync(path, file.Id, s_host)) };
                case "save":
                    var name = Path.GetFileName(Arg(args, 0));
                    // SaveFile may change the name through ref and reports whether the target is
                    // an existing file. An existing file gets the content uploaded into its id;
                    // otherwise CreateFileAsync gets target.Id and the possibly changed name.
                    var target = place.SaveFile(ref name, out var existing, s_host);
                    if (string.IsNullOrEmpty(target?.Id)) return "cancelled";
                    return existing ? Wait(place.UploadFileAsync(args[0], target.Id, s_host))
                        : Wait(place.CreateFileAsync(args[0], target.Id, name, s_host));
                case "list":
                    // With no folder id given, the string "0" is passed.
                    return Wait(place.GetFolderItemsAsync(args.FirstOrDefault() ?? "0", all, s_host));
                case "info":
                    return isFolder ? Wait(place.GetFolderInfoAsync(Arg(args, 1), all, s_host))
                        : (object)Wait(place.GetFileInfoAsync(Arg(args, 1), all, s_host));
                case "mkdir":
                    // The command line gives the parent then the name, but the call takes the name
                    // (args[1]) first and the parent id (args[0]) second.
                    return Wait(place.CreateFolderAsync(Arg(args, 1), Arg(args, 0), s_host));
                case "rename":
                    // The id, new name and old name are passed in command-line order.
                    return Wait(isFolder ? place.RenameFolderAsync(Arg(args, 1), Arg(args, 2), Arg(args, 3), s_host)
                        : place.RenameFileAsync(Arg(args, 1), Arg(args, 2), Arg(args, 3), s_host));
                case "delete":
                    return Wait(isFolder ? place.DeleteFolderAsync(Arg(args, 1), Arg(args, 2), s_host)
                        : place.DeleteFileAsync(Arg(args, 1), Arg(args, 2), s_host));
                case "permissions":
                    place.ManagePermissions(Arg(args, 0), s_host);
                    return "shown";
                case "checkout":
                    return Wait(place.CheckOutFileAsync(Arg(args, 0), s_host));
                case "checkin":
                    // The comment is optional; an empty string is sent when it is absent.
                    return Wait(place.CheckInFileAsync(Arg(args, 0), args.Length > 1 ? args[1] : "", s_host));
                case "discard":
                    return Wait(place.DiscardCheckOutAsync(Arg(args, 0), s_host));
                // Matches only places that implement ISharePointRemoteFilePlace. For gdrive this
                // case is skipped and default prints the usage text.
                case "issite" when place is ISharePointRemoteFilePlace sharePoint:
                    return sharePoint.IsSiteAddress(Arg(args, 0), false);
                default:
                    throw new UsageException();
            }
        }
#pragma warning restore CS0612
    }
}
