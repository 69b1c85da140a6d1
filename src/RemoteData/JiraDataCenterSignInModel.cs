/*
 * Runs a sign-in dialog for an on-premises Jira server using the OAuth authorization-code flow.
 * The user enters a base URL, client id and secret, and applying them asks the dialog service to
 * start web navigation. The code the server returns comes back through TokenCodeCommand and is
 * posted to the server's token endpoint. On success the model builds a JiraResource, passes it
 * with the tokens to FinishSignInAsync and asks the view to close; on failure it switches to the
 * error state. Initialize must be called with the client and dialog service first, and command
 * requery waits until that service raises Idle.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Elnerex.Wildcat.RestClient.Properties;
using Elnerex.IO.Utilities;
#endregion

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Lets a view bind to a replaceable sign-in model. It raises a change notification on every
    /// assignment to Model, even when the same instance is assigned again.
    /// </summary>
    public class JiraDataCenterSignInModelKeeper : JiraObservableModel
    {
        public JiraDataCenterSignInModel Model
        {
            get => m_model;
            set
            {
                m_model = value;
                NotifyPropertyChanged();
            }
        }

        JiraDataCenterSignInModel m_model = new JiraDataCenterSignInModel();
    }

    public class JiraDataCenterSignInModel : JiraBaseViewModel, IDialogResultViewModel
    {

        #region Sub Classes
        /// <summary>
        /// The three pages of the dialog. The IsConnectionParamsState, IsWebViewState and
        /// IsErrorState flags derived from this are all false while IsBusy is set.
        /// </summary>
        public enum ViewState
        {
            ConnectionParams,
            WebView,
            Error
        }
        #endregion

        #region Properties
        public event EventHandler<RequestCloseDialogEventArgs> RequestCloseDialog;
        public ViewState DialogState
        {
            get => m_viewState;
            set
            {
                if (m_viewState != value)
                {
                    m_viewState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public JiraRemoteDataClient Client
        {
            get => m_client;
            private set
            {
                if (m_client != value)
                {
                    m_client = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public String ClientId
        {
            get => m_clientId;
            set
            {
                if (m_clientId != value)
                {
                    m_clientId = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public String ClientSecret
        {
            get => m_clientSecret;
            set
            {
                if (m_clientSecret != value)
                {
                    m_clientSecret = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public String[] Scopes
        {
            get => m_scopes;
            private set
            {
                if (m_scopes != value)
                {
                    m_scopes = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Each read creates and stores a new random state, so reading this property also changes
        /// CurrentStateCode.
        /// </summary>
        public String NewStateCode => BuildNewStateCode();

        public String CurrentStateCode => m_stateCode;

        public String RedirectUri => JiraRemoteDataClient.RedirectUri;

        public String BaseUri
        {
            get => m_baseUri;
            set
            {
                if (m_baseUri != value)
                {
                    m_baseUri = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The base URI with the REST auth path appended. ProcessAccessCodeAsync appends "token" to
        /// this to get the endpoint it posts the code to.
        /// </summary>
        public String AuthorizationUri => new UriBuilder(BaseUri).AddPath(JiraRemoteDataClient.JiraRestAuthPath).Uri.AbsoluteUri;

        public IEnumerable<JiraResource> ExistingResources
        {
            get
            {
                // Returns null when Client, its Host or the host's Clients is null. Otherwise it
                // lists the non-null resources of every IJiraRemoteDataClient registered on the
                // host.
                return Client?.Host?.Clients?
                    .Where(c => c is IJiraRemoteDataClient)?
                    .Cast<IJiraRemoteDataClient>()?
                    .Select(c => c.Resource)?
                    .Where(r => r != null)?
                    .ToList();
            }
        }

        public string ErrorMessage
        {
            get => m_errorMessag;
            private set
            {

                if (m_errorMessag != value)
                {
                    m_errorMessag = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// True when the client already has a resource with a non-empty Id. In that case the dialog
        /// refreshes tokens for an existing site instead of adding a new one.
        /// </summary>
        public bool IsUpdateTokensMode => !String.IsNullOrEmpty(Client?.Resource?.Id ?? String.Empty);

        /// <summary>
        /// Gates ApplyConnectionParamsCommand. It needs an https base URI and a non-empty id and
        /// secret.
        /// </summary>
        public bool IsReadyConnectionParams => UriPath.IsValidHttps(BaseUri) &&
                                               !String.IsNullOrEmpty(ClientId) &&
                                               !String.IsNullOrEmpty(ClientSecret);

        public bool IsConnectionParamsState => !IsBusy && DialogState == ViewState.ConnectionParams;

        public bool IsWebViewState => !IsBusy && DialogState == ViewState.WebView;

        public bool IsErrorState => !IsBusy && DialogState == ViewState.Error;

        public FinishSignInDelegate FinishSignInAsync { get; set; }
        #endregion

        #region Constructors
        public JiraDataCenterSignInModel()
        {
            InitializeCommands();
        }
        #endregion

        #region Fields
        private ISignInDialogService m_dialogService;
        private JiraRemoteDataClient m_client;
        private ViewState m_viewState;
        private String m_baseUri = String.Empty;
        private String m_clientId = String.Empty;
        private String m_clientSecret = String.Empty;
        private String m_stateCode = String.Empty;
        private String[] m_scopes = Array.Empty<String>();
        private HttpClient m_httpApiClient;
        private String m_errorMessag = String.Empty;
        private RandomNumberGenerator m_randomGenerator = RandomNumberGenerator.Create();
        private Boolean m_invalidateCommandsState = false;
        #endregion


        #region Properties
        /// <summary>
        /// Created lazily on first use with a JSON Accept header, then reused for every later token
        /// request.
        /// </summary>
        private HttpClient HttpApiClient
        {
            get
            {
                if (m_httpApiClient == null)
                {
                    m_httpApiClient = HttpClientFactory.Create(client =>
                    {
                        client.DefaultRequestHeaders.Accept.Add(
                            new MediaTypeWithQualityHeaderValue("application/json"));
                    });
                }

                return m_httpApiClient;
            }
        }

        public ISignInDialogService DialogService
        {
            get => m_dialogService;
            private set
            {
                // The model detaches from the old service before storing the new one, so OnIdle
                // never stays subscribed to a service that was replaced.
                if (m_dialogService != value)
                {
                    UnsubscribeDialogServiceEvents();
                    m_dialogService = value;
                    SubscribeDialogServiceEvents();

                    NotifyPropertyChanged();
                }
            }
        }


        #endregion
        #region Commands
        public ICommand ApplyConnectionParamsCommand { get; private set; }
        public ICommand ResetStateCommand { get; private set; }
        public ICommand ErrorStateCommand { get; private set; }
        public ICommand TokenCodeCommand { get; private set; }

        private void DoApplyConnectionParamsCommand(Object obj)
        {
            DialogService?.StartSiteNavigation();
            DialogState = ViewState.WebView;
        }

        private Boolean CanApplyConnectionParamsCommand(Object obj) => IsReadyConnectionParams;

        private void DoResetStateCommand(Object obj)
        {
            // When tokens are being updated, the connection values are fixed by the existing
            // resource. A reset therefore restarts web navigation instead of going back to the
            // parameters page.
            if (IsUpdateTokensMode)
            {
                DoApplyConnectionParamsCommand(obj);
            }
            else
            {
                DialogState = ViewState.ConnectionParams;
            }
        }

        private void DoErrorStateCommand(Object obj)
        {
            ErrorMessage = obj?.ToString() ?? String.Empty;
            DialogState = ViewState.Error;
        }

        private void DoTokenCodeCommand(Object obj)
        {
            // This does not wait for the sign-in to finish. ProcessAccessCodeAsync catches and
            // reports its own errors.
            ProcessAccessCodeAsync(obj.ToString());
        }

        #endregion

        public void Initialize(JiraRemoteDataClient client, ISignInDialogService dialogService)
        {
            DialogState = ViewState.ConnectionParams;
            DialogService = dialogService;

            // Client must be set before IsUpdateTokensMode is read, because that flag reads
            // Client.Resource.
            Scopes = client.Scopes;
            Client = client;
            if (IsUpdateTokensMode)
            {
                ClientId = client.ClientId;
                ClientSecret = client.ClientSecret;
                BaseUri = client.Resource.Url;
                // When the stored URI, id and secret are all usable, the dialog skips the
                // parameters page and goes straight to the web view.
                DialogState = IsReadyConnectionParams ? ViewState.WebView : ViewState.ConnectionParams;
            }

            BuildNewStateCode();
        }

        public delegate System.Threading.Tasks.Task FinishSignInDelegate(JiraResource resource, JiraTokens token);

        public override void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.NotifyPropertyChanged(propertyName);
            // Raises notifications for the derived properties that depend on the property that
            // changed. Those nested calls fall through the switch and only set the flag again.
            switch (propertyName)
            {
                case nameof(Client):
                    NotifyPropertyChanged(nameof(IsUpdateTokensMode));
                    break;
                case nameof(IsBusy):
                case nameof(DialogState):
                    NotifyPropertyChanged(nameof(IsConnectionParamsState), nameof(IsWebViewState), nameof(IsErrorState));
                    break;
                case nameof(BaseUri):
                    NotifyPropertyChanged(nameof(AuthorizationUri), nameof(IsReadyConnectionParams));
                    break;
                case nameof(ClientId):
                case nameof(ClientSecret):
                    NotifyPropertyChanged(nameof(IsReadyConnectionParams));
                    break;
            }

            // The flag only marks that command state must be re-checked. OnIdle does the actual
            // requery, so a burst of changes produces one requery per idle pass.
            m_invalidateCommandsState = true;
        }

        private void OnIdle(Object sender, EventArgs e)
        {
            if (m_invalidateCommandsState)
            {
                m_invalidateCommandsState = false;
                // Makes WPF call CanExecute again, so ApplyConnectionParamsCommand enables or
                // disables as IsReadyConnectionParams changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private String BuildNewStateCode()
        {
            var bytes = new Byte[4];
            m_randomGenerator.GetBytes(bytes);
            // Clearing the sign bit keeps the state non-negative. For example, bytes that read as
            // -5 become 2147483643, so the text never has a leading minus.
            m_stateCode = (BitConverter.ToInt32(bytes, 0) & Int32.MaxValue).ToString();
            return m_stateCode;
        }


        private void InitializeCommands()
        {
            ApplyConnectionParamsCommand = new RelayCommand(DoApplyConnectionParamsCommand,
                CanApplyConnectionParamsCommand);
            ResetStateCommand = new RelayCommand(DoResetStateCommand);
            ErrorStateCommand = new RelayCommand(DoErrorStateCommand);
            TokenCodeCommand = new RelayCommand(DoTokenCodeCommand);
        }

        private void SubscribeDialogServiceEvents()
        {
            if (m_dialogService == null)
            {
                return;
            }

            // OnIdle is attached only when a service is present. Without one, command requery is
            // never triggered from here.
            m_dialogService.Idle += OnIdle;
        }

        private void UnsubscribeDialogServiceEvents()
        {
            if (m_dialogService == null)
            {
                return;
            }

            m_dialogService.Idle -= OnIdle;
        }

        private async void ProcessAccessCodeAsync(String accessCode)
        {
            try
            {
                // The guard is disposed whenever the block exits, whether it finishes normally or
                // throws, so EndAsyncTask always pairs with BeginAsyncTask.
                using (new RAIIGuard(BeginAsyncTask, EndAsyncTask))
                {
                    JiraTokens tokens = null;
                    JiraResource resource = null;
                    // The standard authorization-code grant fields. redirect_uri must match the
                    // one used when the code was issued.
                    var formContent = new List<KeyValuePair<String, String>>
                    {
                        new KeyValuePair<String, String>("client_id", ClientId),
                        new KeyValuePair<String, String>("client_secret", ClientSecret),
                        new KeyValuePair<String, String>("grant_type", "authorization_code"),
                        new KeyValuePair<String, String>("code", accessCode),
                        new KeyValuePair<String, String>("redirect_uri", RedirectUri),
                    };

                    
                    var requestUriBuilder = new UriBuilder(AuthorizationUri).AddPath("token");

                    using (var resp = await HttpApiClient.PostAsync(requestUriBuilder.Uri, new FormUrlEncodedContent(formContent)))
                    {
                        // A non-success response throws here, and the general catch below turns it
                        // into the error state.
                        await resp.EnsureJiraSuccessStatusCodeAsync();

                        // Now we have a valid token
                        tokens = JiraTokens.CreateTokensFromAuthResponce(await resp.Content.ReadAsJObjectAsync());

                        resource = new JiraResource
                        {
                            ConnectionType = EmjRemoteConnectionType.OnPremises,
                            Id = JiraResourceUtilities.BuildOnPremisesId(BaseUri),
                            Name = new Uri(BaseUri).Host,
                            Url = BaseUri,
                            Scopes = Scopes,
                            ClientId = ClientId,
                            ClientSecret = ClientSecret
                        };

                        // The duplicate check is skipped when updating tokens, because the
                        // existing resource is expected to have the same Id.
                        if (!IsUpdateTokensMode)
                        {
                            if (ExistingResources?.Any(e => e.Id == resource.Id) ?? false)
                            {
                                throw new Exception(Resources.ErrorJiraAllResourcesConnected);
                            }
                        }

                        if (FinishSignInAsync != null)
                        {
                            await FinishSignInAsync(resource, tokens);
                        }

                        RequestCloseDialog?.Invoke(this, new RequestCloseDialogEventArgs(true));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation closes the dialog with a false result instead of showing an
                // error. This catch must come before the general Exception catch.
                RequestCloseDialog?.Invoke(this, new RequestCloseDialogEventArgs(false));
            }
            catch (Exception e)
            {
                // This also catches the "already connected" exception thrown above, and shows its
                // message on the error page.
                ErrorMessage = e.Message;
                DialogState = ViewState.Error;
            }
        }
    }
}
