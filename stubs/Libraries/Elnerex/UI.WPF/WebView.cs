// Stand-in for the maker's Elnerex.UI.WPF.Controls library (WebView): the called members only,
// handing on to the WebView2 control of Microsoft.Web.WebView2.
using System;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Elnerex.UI.WPF.Controls
{
    /// <summary>
    /// Reports a finished navigation: the address, whether it succeeded, and the HTTP status
    /// (0 when no response was received).
    /// </summary>
    public delegate void NavigatedEventHandler(Uri uri, bool isSuccess, int httpStatusCode);

    /// <summary>
    /// An embedded browser for WPF windows.
    /// </summary>
    public class WebView : ContentControl, IDisposable
    {
        private readonly WebView2 m_browser = new WebView2();

        /// <summary>
        /// The control starts on a blank page and reports it as its first navigation.
        /// </summary>
        public WebView()
        {
            Content = m_browser;
            m_browser.NavigationCompleted += OnNavigationCompleted;
            m_browser.Source = new Uri(c_blankUri);
        }

        private const string c_blankUri = "about:blank";

        public event NavigatedEventHandler Navigated;

        /// <summary>
        /// Before the browser is ready the address is set as its source, which starts it and then
        /// navigates.
        /// </summary>
        public void Navigate(string uri)
        {
            if (m_browser.CoreWebView2 != null)
                m_browser.CoreWebView2.Navigate(uri);
            else
                m_browser.Source = new Uri(uri);
        }

        public void Stop()
        {
            m_browser.CoreWebView2?.Stop();
        }

        public void RemoveCookies(string cookieName, string domain)
        {
            m_browser.CoreWebView2?.CookieManager.DeleteCookies(cookieName, domain);
        }

        public void Dispose()
        {
            m_browser.NavigationCompleted -= OnNavigationCompleted;
            m_browser.Dispose();
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Navigated?.Invoke(new Uri(m_browser.CoreWebView2.Source), e.IsSuccess, e.HttpStatusCode);
        }
    }
}
