using Elnerex.Wildcat.RestClient.Properties;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// Google sign-in. With a saved refresh token in the token store it signs in without asking;
    /// else it runs the authorization-code flow in the browser, with the code coming back to a
    /// loopback redirect. The form stays hidden for visibilityDelay milliseconds, so a quick
    /// silent sign-in shows nothing. It closes with OK and ClientCredential, or with Cancel and
    /// LoginException (null when the user cancelled).
    /// </summary>
    public class GoogleDriveLoginForm : Form
    {
        private readonly ClientSecrets m_secrets;
        private readonly string[] m_scopes;
        private readonly string m_appName;
        private readonly IDataStore m_tokenStore;
        private readonly CancellationTokenSource m_cancellation = new CancellationTokenSource();
        private readonly System.Windows.Forms.Timer m_visibilityTimer;

        public GoogleDriveLoginForm(ClientSecrets secrets, string[] scopes, string appName, IDataStore tokenStore, int visibilityDelay)
        {
            m_secrets = secrets;
            m_scopes = scopes;
            m_appName = appName;
            m_tokenStore = tokenStore;

            Text = Resources.GoogleDriveServiceName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 100);
            var status = new Label { Text = Resources.GoogleLogInStatus, Bounds = new Rectangle(12, 12, 336, 40) };
            var cancel = new Button { Text = Resources.CancelCommand, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(273, 64, 75, 24) };
            Controls.Add(status);
            Controls.Add(cancel);
            CancelButton = cancel;

            // With no delay the form shows at once; otherwise it stays transparent until the timer
            // ticks. For example, 500 keeps it hidden for half a second.
            if (visibilityDelay > 0)
            {
                Opacity = 0;
                m_visibilityTimer = new System.Windows.Forms.Timer { Interval = visibilityDelay };
                m_visibilityTimer.Tick += (s, e) =>
                {
                    // Ticks only once.
                    m_visibilityTimer.Stop();
                    Opacity = 1;
                };
            }
        }

        public UserCredential ClientCredential { get; private set; }
        public Exception LoginException { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Started here, so the delay counts from loading rather than from construction.
            m_visibilityTimer?.Start();

            var settings = Settings.Default;
            var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(
                settings.GoogleOAuthAuthorizationUrl, settings.GoogleOAuthTokenUrl)
            {
                ClientSecrets = m_secrets,
                Scopes = m_scopes,
                DataStore = m_tokenStore
            });
            // LocalServerCodeReceiver takes the code on a loopback address.
            var app = new AuthorizationCodeInstalledApp(flow, new LocalServerCodeReceiver());
            // Runs off the UI thread. The result comes back through BeginInvoke because Finish
            // sets DialogResult on the form.
            Task.Run(() => app.AuthorizeAsync(m_appName, m_cancellation.Token)).ContinueWith(task =>
            {
                // Once the form has closed, the token is cancelled and the result is dropped, so
                // nothing is invoked on a closed form.
                if (!m_cancellation.IsCancellationRequested)
                    BeginInvoke(new Action(() => Finish(task)));
            });
        }

        private void Finish(Task<UserCredential> task)
        {
            if (task.Status == TaskStatus.RanToCompletion)
            {
                ClientCredential = task.Result;
                DialogResult = DialogResult.OK;
            }
            else
            {
                // GetBaseException unwraps the task's AggregateException. A cancelled task has no
                // Exception, so it gives null as well.
                var error = task.Exception?.GetBaseException();
                LoginException = error is OperationCanceledException ? null : error;
                DialogResult = DialogResult.Cancel;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancelled before the base handler runs, so a sign-in that ends later finds the token
            // set.
            m_cancellation.Cancel();
            m_visibilityTimer?.Stop();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_visibilityTimer?.Dispose();
                m_cancellation.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
