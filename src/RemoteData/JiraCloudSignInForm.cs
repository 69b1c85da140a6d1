/*
 * Runs Cloud sign-in as one dialog that switches from an embedded browser to hosted WPF pages.
 * Loading the form points the browser at the authorize address. When the browser tries to go to
 * the redirect address, the navigation is cancelled and the state is checked, then RunAsync drives
 * SignInAsync, which trades the code for tokens and fetches the sites the account reaches. A
 * client that already has a site finishes at once with that site; otherwise the sites no other
 * client holds are listed, and choosing one runs FinishAsync. The tokens sit in m_tokens between
 * these steps, and setting DialogResult closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Elnerex.IO.Utilities;
using Elnerex.Wildcat.RestClient.Properties;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Jira Cloud sign-in: the OAuth authorization-code page in an embedded browser, the code
    /// exchanged for tokens, then the choice of one of the sites the account can reach. It mirrors
    /// the Data Center window and model.
    /// </summary>
    public class JiraCloudSignInForm : Form
    {
        /// <summary> Relative to the API base, so a base with a path prefix keeps it. </summary>
        private const string c_accessibleResourcesPath = "../../oauth/token/accessible-resources";

        /// <summary> Relative to the OAuth base, which ends in "oauth/". </summary>
        private const string c_authorizePath = "../authorize";

        /// <summary>
        /// Sent as the audience parameter of the authorize request.
        /// </summary>
        private const string c_audience = "api.atlassian.com";

        private readonly JiraRemoteDataClient m_client;
        /// <summary>
        /// Stores the chosen site and tokens. When it is null, FinishAsync only closes the dialog
        /// with OK.
        /// </summary>
        private readonly JiraDataCenterSignInModel.FinishSignInDelegate m_finishSignIn;
        private readonly WebView2 m_webView = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Starts hidden, so the browser shows first. ShowWpf hides the browser for good once any
        /// page shows, and no code shows the browser again.
        /// </summary>
        private readonly ElementHost m_wpfHost = new ElementHost { Dock = DockStyle.Fill, Visible = false };
        private readonly JiraResourcesListControl m_resourcesList = new JiraResourcesListControl();
        private readonly JiraErrorInfoControl m_errorInfo = new JiraErrorInfoControl();
        private readonly JiraProgressControl m_progress = new JiraProgressControl();
        /// <summary>
        /// Owned by the form and released in Dispose.
        /// </summary>
        private readonly HttpClient m_httpClient = HttpClientFactory.Create(null);
        /// <summary>
        /// Made once per form and sent with the authorize request; the redirect must bring back the
        /// same value.
        /// </summary>
        private readonly string m_stateCode = BuildStateCode();
        /// <summary>
        /// Empty until SignInAsync exchanges the code; FinishAsync passes it to the callback.
        /// </summary>
        private JiraTokens m_tokens = JiraTokens.Empty;

        public JiraCloudSignInForm(JiraRemoteDataClient client, JiraDataCenterSignInModel.FinishSignInDelegate finishSignIn)
        {
            JiraUIUtilities.InitializeUi();

            m_client = client;
            m_finishSignIn = finishSignIn;

            Text = Resources.JiraSignInTitle;
            ClientSize = new Size(640, 640);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Controls.Add(m_wpfHost);
            Controls.Add(m_webView);

            m_webView.NavigationStarting += OnNavigationStarting;
            m_webView.NavigationCompleted += OnNavigationCompleted;
            m_resourcesList.Ok += OnResourceChosen;
            m_errorInfo.Cancel += (sender, e) => DialogResult = DialogResult.Cancel;
            // Navigation starts when the form loads, not in the constructor.
            Load += (sender, e) => m_webView.Source = BuildAuthorizeUri();
        }

        /// <summary>
        /// A client that already has a site signs in again to the same site rather than adding one.
        /// </summary>
        private bool IsUpdateTokensMode => !string.IsNullOrEmpty(m_client.Resource?.Id);

        private Uri BuildAuthorizeUri()
        {
            var query = HttpUtility.ParseQueryString(string.Empty);
            query[JiraApi.Audience] = c_audience;
            query[JiraApi.ClientId] = m_client.ClientId;
            query[JiraApi.Scope] = string.Join(" ", m_client.Scopes);
            query[JiraApi.RedirectUri] = JiraRemoteDataClient.RedirectUri;
            query[JiraApi.State] = m_stateCode;
            query[JiraApi.ResponseType] = JiraApi.Code;
            query[JiraApi.Prompt] = JiraApi.ConsentPrompt;

            // The relative path climbs one level from the OAuth base. For example, a base path of
            // /x/oauth/ gives /x/authorize.
            return new UriBuilder(new Uri(new Uri(JiraRemoteDataClient.JiraCloudOAuthBaseUri), c_authorizePath)) { Query = query.ToString() }.Uri;
        }

        private async void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // A prefix match, ignoring case, lets the query that follows the redirect address
            // through. Every other navigation, such as the consent pages, loads normally.
            if (!e.Uri.StartsWith(JiraRemoteDataClient.RedirectUri, StringComparison.OrdinalIgnoreCase)) return;

            // The redirect target is not loaded: it only carries the code.
            e.Cancel = true;
            var query = HttpUtility.ParseQueryString(new Uri(e.Uri).Query);
            var code = query.Get(JiraApi.Code);

            // A missing code (consent refused) or a different state closes the dialog.
            if (string.IsNullOrEmpty(code) || query.Get(JiraApi.State) != m_stateCode)
            {
                DialogResult = DialogResult.Cancel;
                return;
            }

            // RunAsync catches every exception of the step, so none escapes this async void
            // handler.
            await RunAsync(() => SignInAsync(code));
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The cancelled redirect ends here too, and is no failure.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;

            // A status code above 0 means the server answered and its code is shown. Otherwise no
            // response came, and the general error is shown.
            ShowError(e.HttpStatusCode > 0
                ? string.Format(Resources.ErrorJiraSignInInvalidData, e.HttpStatusCode.ToString())
                : Resources.ErrorJiraSignInGeneralError);
        }

        private async void OnResourceChosen(object sender, EventArgs e)
        {
            var resource = m_resourcesList.SelectedResource;
            // With nothing selected, the click is ignored and the list stays open.
            if (resource == null) return;

            await RunAsync(() => FinishAsync(resource));
        }

        private async Task SignInAsync(string code)
        {
            var body = new JObject
            {
                { JiraApi.GrantType, JiraApi.AuthorizationCodeGrantType },
                { JiraApi.ClientId, m_client.ClientId },
                { JiraApi.ClientSecret, m_client.ClientSecret },
                { JiraApi.Code, code },
                { JiraApi.RedirectUri, JiraRemoteDataClient.RedirectUri },
            };
            // The code exchange posts a JSON body to "token" under the OAuth base. A failing
            // status throws, and RunAsync shows its message on the error page.
            using (var response = await m_httpClient.PostAsync(new Uri(new Uri(JiraRemoteDataClient.JiraCloudOAuthBaseUri), "token"), body.ToHttpContent()))
            {
                await response.EnsureJiraSuccessStatusCodeAsync();
                m_tokens = JiraTokens.CreateTokensFromAuthResponce(await response.Content.ReadAsJObjectAsync());
            }

            List<JiraResource> resources;
            // The path climbs two levels from the API base. For example, a base path of /x/ex/api/
            // resolves to /x/oauth/token/accessible-resources.
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(JiraRemoteDataClient.JiraCloudApiBaseUri), c_accessibleResourcesPath)))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", m_tokens.AccessToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using (var response = await m_httpClient.SendAsync(request))
                {
                    await response.EnsureJiraSuccessStatusCodeAsync();
                    resources = JArray.Parse(await response.Content.ReadAsStringAsync()).ToObject<List<JiraResource>>();
                }
            }
            // Every listed site is marked as a Cloud connection before it is compared, shown or
            // stored.
            resources.ForEach(r => r.ConnectionType = EmjRemoteConnectionType.Cloud);

            if (IsUpdateTokensMode)
            {
                // Signing in again must reach the client's own site id. An account that cannot
                // reach it gets an error naming the client, and no tokens are stored.
                var resource = resources.FirstOrDefault(r => r.Id == m_client.Resource.Id)
                    ?? throw new Exception(string.Format(Resources.ErrorJiraWrongResourceCredentialsFormat, m_client.Name));
                await FinishAsync(resource);
                return;
            }

            if (!resources.Any()) throw new Exception(Resources.ErrorJiraNoAccessibleResources);

            // Sites that another client of the host already holds are not offered again.
            var existingIds = m_client.Host?.Clients?.OfType<IJiraRemoteDataClient>().Select(c => c.Resource?.Id).ToList()
                ?? new List<string>();
            // For example, if the account reaches sites A and B and another client holds A, only B
            // is offered. If every site is held, the next line fails with its own error.
            resources = resources.Where(r => !existingIds.Contains(r.Id)).ToList();
            if (!resources.Any()) throw new Exception(Resources.ErrorJiraAllResourcesConnected);

            m_resourcesList.AllResources = resources;
            // The user's OK on this list raises OnResourceChosen, which runs FinishAsync.
            ShowWpf(m_resourcesList);
        }

        /// <summary>
        /// The dialog closes only after the caller has stored the site and tokens.
        /// </summary>
        private async Task FinishAsync(JiraResource resource)
        {
            try
            {
                // A failing callback is wrapped with the site name and its message for the error
                // page. A cancellation passes through unwrapped so that RunAsync closes the
                // dialog.
                if (m_finishSignIn != null) await m_finishSignIn(resource, m_tokens);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                throw new Exception(string.Format(Resources.ErrorJiraConnectFormat, resource.Name, e.Message), e);
            }

            // Reached only after the callback succeeded; setting DialogResult closes the modal
            // form.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shows the progress while the step runs; a failure shows the error page, a cancellation
        /// closes the dialog.
        /// </summary>
        private async Task RunAsync(Func<Task> step)
        {
            // The progress page replaces whatever was showing, the browser included, until the
            // step ends or shows another page.
            ShowWpf(m_progress);
            try
            {
                await step();
            }
            catch (OperationCanceledException)
            {
                // A cancellation raised anywhere in the step closes the dialog with Cancel rather
                // than showing an error.
                DialogResult = DialogResult.Cancel;
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }
        }

        private void ShowError(string message)
        {
            m_errorInfo.DetailsText = message;
            ShowWpf(m_errorInfo);
        }

        private void ShowWpf(System.Windows.UIElement content)
        {
            // Only one WPF page shows at a time; a new one replaces the old one.
            m_wpfHost.Child = content;
            m_wpfHost.Visible = true;
            m_webView.Visible = false;
        }

        /// <summary>
        /// A non-negative decimal of 31 random bits, as the Data Center sign-in makes it.
        /// </summary>
        private static string BuildStateCode()
        {
            var bytes = new byte[4];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes);
            // The mask clears the sign bit, so the value lies in 0..2147483647. For example, bytes
            // that read as -5 (0xFFFFFFFB) give 0x7FFFFFFB, which is 2147483643.
            return (BitConverter.ToInt32(bytes, 0) & int.MaxValue).ToString();
        }

        protected override void Dispose(bool disposing)
        {
            // The HttpClient is released only on the disposing path; the base class then releases
            // the controls.
            if (disposing) m_httpClient.Dispose();
            base.Dispose(disposing);
        }
    }
}
