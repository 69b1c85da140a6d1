using Elnerex.IO.Utilities;
using Elnerex.UI.WPF;
using Elnerex.UI.WPF.Controls;
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Interop;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    //========================================================================================

    public partial class JiraDataCenterSignInWindow : Window, ISignInDialogService
    {
        //----------------------------------------------------------------------------
        //  Constants
        //----------------------------------------------------------------------------

        /// <summary> The blank URI </summary>
        private const string c_blankUri = "about:blank";

        /// <summary> The session id cookie </summary>
        private const string c_jiraSessionIdCookie = "JSESSIONID";

        //----------------------------------------------------------------------------
        //  Properties
        //----------------------------------------------------------------------------

        /// <summary>   Gets the view model. </summary>
        /// <value> The view model. </value>
        public JiraDataCenterSignInModel ViewModel { get; private set; }

        /// <summary>   Gets or sets the window interop. </summary>
        /// <value> The window interop. </value>
        private WindowInteropHelper WindowInterop { get; set; }

        //----------------------------------------------------------------------------
        //  Construction and initialization
        //----------------------------------------------------------------------------

        /// <summary>   Static constructor. </summary>
        static JiraDataCenterSignInWindow()
        {
            JiraUIUtilities.InitializeUi();
        }

        /// <summary>   Constructor. </summary>
        /// <param name="client">   (Optional) The client. </param>
        /// <param name="parentHwnd">           (Optional) The parent hwnd. </param>
        /// <param name="finishSignInDelegate"> (Optional) The finish sign in delegate. </param>
        public JiraDataCenterSignInWindow(JiraRemoteDataClient client = null, IntPtr parentHwnd = default, JiraDataCenterSignInModel.FinishSignInDelegate finishSignInDelegate = null)
        {
            // Parenting to a native handle keeps the dialog above a host window that is not a WPF
            // window.
            if (parentHwnd != IntPtr.Zero)
            {
                WindowInterop = new WindowInteropHelper(this) { Owner = parentHwnd };
                Appearence.CenterInOwner(this, parentHwnd);
            }

            ViewModel = new JiraDataCenterSignInModel
            {
                FinishSignInAsync = finishSignInDelegate,
            };
            ViewModel.Initialize(client, this);
            // Subscribed before InitializeComponent so close requests raised during setup are not
            // lost.
            ViewModel.RequestCloseDialog += OnRequestClodeWindow;

            InitializeComponent();
            ((JiraDataCenterSignInModelKeeper)Resources["ModelKeeper"]).Model = ViewModel;
            DataContext = ViewModel;
            // Forwards dispatcher idle time to Idle so the view model can run deferred work, until
            // the window closes.
            ComponentDispatcher.ThreadIdle += OnRunIdle;
        }

        //----------------------------------------------------------------------------
        //  ISignInDialogService implementation
        //----------------------------------------------------------------------------

        private bool m_siteNavigationPostponed = false;

        public event EventHandler Idle;

        public void StartSiteNavigation()
        {
            // Navigates to a blank page first; the authorize request is built only when that blank
            // navigation completes.
            m_siteNavigationPostponed = true;
            WebView.Navigate(c_blankUri);
        }

        //----------------------------------------------------------------------------
        //  Event handlers
        //----------------------------------------------------------------------------

        /// <summary>   Executes the run idle action. </summary>
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Event information. </param>
        private void OnRunIdle(object sender, EventArgs e)
        {
            Idle?.Invoke(this, e);
        }

        /// <summary>   Executes the request clode window action. </summary>
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Event information. </param>
        private void OnRequestClodeWindow(object sender, RequestCloseDialogEventArgs e)
        {
            DialogResult = e.DialogResult;
        }

        /// <summary>   Executes the navigated action. </summary>
        /// <param name="uri">          URI of the resource. </param>
        /// <param name="isSuccess">    True to enable, false to disable the success. </param>
        /// <param name="httpStatusCode"> The status code. </param>
        private void OnNavigated(System.Uri uri, bool isSuccess, int httpStatusCode)
        {
            // Some status codes and local redirects count as success even when the control reports
            // failure.
            isSuccess = isSuccess || IsNavigationCodeSucceeded(uri, httpStatusCode);

            if (!isSuccess)
            {
                WebView.Stop();
                var message = GetNavigationCodeFailMessage(httpStatusCode);
                ViewModel.ErrorStateCommand.Execute(message);
            }
            else if (uri.AbsoluteUri.Equals(c_blankUri, StringComparison.InvariantCultureIgnoreCase))
            {
                // A blank page without a pending request means the sign-in was reset, so state
                // goes back to the start.
                if (m_siteNavigationPostponed)
                {
                    m_siteNavigationPostponed = false;

                    // OAuth authorization-code request; the state value is checked again when the
                    // redirect returns.
                    var queryParameters = new NameValueCollection
                    {
                        { "client_id", ViewModel.ClientId },
                        { "redirect_uri", ViewModel.RedirectUri },
                        { "response_type", "code" },
                        { "state", ViewModel.NewStateCode },
                        { "scope", string.Join(" ", ViewModel.Scopes) },
                    };
                    var authorizeUriBuilder = new UriBuilder(ViewModel.AuthorizationUri)
                            .AddPath("authorize")
                            .AddQuery(queryParameters);
                    var authorizeUri      = authorizeUriBuilder.Uri.AbsoluteUri;
                    var authorizeDomain   = authorizeUriBuilder.Uri.GetComponents(
                        UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.StrongPort,
                        UriFormat.Unescaped);

                    // Clears the session cookie for the authorization host so a previous sign-in
                    // is not reused silently.
                    WebView.RemoveCookies(c_jiraSessionIdCookie, authorizeDomain);
                    WebView.Navigate(authorizeUri);
                }
                else
                {
                    WebView.Stop();
                    ViewModel.ResetStateCommand.Execute(this);
                }
            }
            else if (uri.AbsoluteUri.StartsWith(ViewModel.RedirectUri, StringComparison.OrdinalIgnoreCase))
            {
                var queryParameters = System.Web.HttpUtility.ParseQueryString(uri.Query);
                var tokenCode       = queryParameters.Get("code");
                var stateCode       = queryParameters.Get("state");

                // A missing or different state closes the dialog without using the code.
                if (!string.IsNullOrEmpty(stateCode) && (stateCode == ViewModel.CurrentStateCode))
                {
                    if (!string.IsNullOrEmpty(tokenCode))
                    {
                        WebView.Stop();
                        ViewModel.TokenCodeCommand.Execute(tokenCode);
                    }
                    else
                    {
                        DialogResult = false;
                    }
                }
                else
                {
                    DialogResult = false;
                }
            }
        }

        /// <summary>   Executes the cancel action. </summary>
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Event information. </param>
        private void OnCancel(object sender, EventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>   Executes the closed action. </summary>
        /// <param name="sender">   Source of the event. </param>
        /// <param name="e">        Event information. </param>
        private void OnClosed(object sender, EventArgs e)
        {
            ComponentDispatcher.ThreadIdle -= OnRunIdle;
            ((IDisposable)WebView)?.Dispose();
        }

        /// <summary>   Query if 'uri' is navigation code succeeded. </summary>
        /// <param name="uri">              URI of the resource. </param>
        /// <param name="httpStatusCode">   The status code. </param>
        /// <returns>   True if navigation code succeeded, false if not. </returns>
        private bool IsNavigationCodeSucceeded(Uri uri, int httpStatusCode)
        {
            // Local hosts always count as success, since the redirect target may not answer the
            // request.
            if (uri.Host.Equals("localhost", StringComparison.InvariantCultureIgnoreCase) || uri.Host.Equals("127.0.0.1", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            switch (httpStatusCode)
            {
                // Sign-in and consent pages can legitimately come back with these codes.
                case 401:               return true;
                case 403:               return true;
                case 511:               return true;

                // Codes 1 to 398 succeed; 0 or negative means no HTTP response was received.
                default:                return httpStatusCode > 0 && httpStatusCode < 399;
            }
        }

        /// <summary>   Gets navigation code fail message. </summary>
        /// <param name="httpStatusCode">   The status code. </param>
        /// <returns>   The navigation code fail message. </returns>
        private string GetNavigationCodeFailMessage(int httpStatusCode)
        {
            // A positive code is shown in the message; otherwise a general error is used.
            return (httpStatusCode > 0)
                ? string.Format(Properties.Resources.ErrorJiraSignInInvalidData, httpStatusCode.ToString())
                : Properties.Resources.ErrorJiraSignInGeneralError;
        }
    }
    //========================================================================================
}
