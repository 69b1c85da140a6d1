/*
 * Presents a modal window for an invalid application license and connects the view model declared
 * in XAML to the license object and to this window, which acts as its dialog service. Through that
 * service the view model can start a 90-second dispatcher timer that calls its own update handler,
 * stop that timer, and raise RequestCloseDialog to close the dialog with a result. Closing the
 * window always stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    //========================================================================================
    /// <summary>   A jira window. </summary>
    public partial class JiraInvalidLicenseWindow : Window, IInvalidLicenseDialogService
    {
        //----------------------------------------------------------------------------
        //  Properties
        //----------------------------------------------------------------------------

        public JiraInvalidLicenseViewModel ViewModel
        {
            // Read from the window's resources, so it is only available after InitializeComponent
            // has loaded them.
            get { return (JiraInvalidLicenseViewModel)Resources["ViewModel"]; }
        }

        private WindowInteropHelper WindowInterop { get; set; }
        private DispatcherTimer LicenseUpdateTimer { get; set; }
        private TimeSpan LicenseUpdateTimerInterval { get { return TimeSpan.FromSeconds(90); } }

        //----------------------------------------------------------------------------
        //  Construction and Initialization
        //----------------------------------------------------------------------------

        /// <summary>   Static constructor. </summary>
        static JiraInvalidLicenseWindow()
        {
            JiraUIUtilities.InitializeUi();
        }

        /// <summary>   Constructor. </summary>
        /// <param name="applicationLicense">   The application license. </param>
        /// <param name="parentHwnd">   (Optional) The parent window handle. </param>
        public JiraInvalidLicenseWindow(IApplicationLicense applicationLicense, IntPtr parentHwnd = default)
        {
            // With a nonzero handle, that native window becomes the owner and this window is
            // centred over it; with zero, neither happens.
            if (parentHwnd != IntPtr.Zero)
            {
                WindowInterop = new WindowInteropHelper(this) { Owner = parentHwnd };
                Elnerex.UI.WPF.Appearence.CenterInOwner(this, parentHwnd);
            }

            InitializeComponent();

            // These assignments must come after InitializeComponent because ViewModel reads a
            // resource that it creates.
            ViewModel.DialogService = this;
            ViewModel.ApplicationLicense = applicationLicense;
            ViewModel.RequestCloseDialog += OnRequestClodeWindow;
        }

        //----------------------------------------------------------------------------

        private void OnRequestClodeWindow(object sender, RequestCloseDialogEventArgs e)
        {
            DialogResult = e.DialogResult;
        }

        //----------------------------------------------------------------------------
        //  IInvalidLicenseDialogService implementation
        //----------------------------------------------------------------------------

        public void StartLicenseUpdateInterval(EventHandler updateUandler)
        {
            // Stopping and dropping any earlier timer first means at most one timer, with one
            // handler, runs at a time.
            StopLicenseUpdateInterval();
            LicenseUpdateTimer = new DispatcherTimer
            {
                Interval = LicenseUpdateTimerInterval,
            };
            // DispatcherTimer raises Tick on this window's dispatcher thread, and the first tick
            // arrives one interval after Start, not at once.
            LicenseUpdateTimer.Tick += updateUandler;
            LicenseUpdateTimer.Start();
        }

        public void StopLicenseUpdateInterval()
        {
            if (LicenseUpdateTimer != null)
            {
                LicenseUpdateTimer.Stop();
                LicenseUpdateTimer = null;
            }
        }

        //----------------------------------------------------------------------------

        private void OnClosed(object sender, System.EventArgs e)
        {
            // Without this call the timer would keep calling the view model's handler after the
            // window has closed.
            StopLicenseUpdateInterval();
        }
    }
    //========================================================================================
}
