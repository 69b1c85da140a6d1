// Stand-in for the maker's Elnerex.UI.WPF library (Appearence): the called members only.
using System;
using System.Windows;
using System.Windows.Interop;

namespace Elnerex.UI.WPF
{
    /// <summary>
    /// Prepares WPF windows shown by a host program that is not itself a WPF application.
    /// </summary>
    public static class Appearence
    {
        /// <summary>
        /// Makes sure a WPF application object exists, so application resources and pack URIs
        /// work; it is kept alive when the last window closes, since the host owns the process.
        /// </summary>
        public static void InitializeUi()
        {
            if (Application.Current == null)
            {
                new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            }
        }

        /// <summary>
        /// Centers a window over a native owner window, which WPF places by its handle.
        /// </summary>
        public static void CenterInOwner(Window window, IntPtr ownerHwnd)
        {
            new WindowInteropHelper(window) { Owner = ownerHwnd };
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
