using System;
using System.Windows;
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Defines implementation of the view model for the JiraInvalidLicenseViewModel control.
    /// </summary>
    public class JiraInvalidLicenseViewModel : JiraBaseViewModel, IDialogResultViewModel
    {
        private const string c_purchaseUrl = "https://www.vendor.example/go/jiravp?prod=pc";

        private IApplicationLicense m_license;
        private IInvalidLicenseDialogService m_dialogService;

        #region Constructors

        /// <summary>
        /// Initialize a new instance of JiraInvalidLicenseViewModel.
        /// </summary>
        public JiraInvalidLicenseViewModel() : base()
        {
            InitializeCommands();
        }

        #endregion

        /// <summary>
        /// Raised when the view model is ready to close its owning dialog.
        /// Handlers of this event are responsible for closing the dialog.
        /// </summary>
        public event EventHandler<RequestCloseDialogEventArgs> RequestCloseDialog;

        /// <summary>
        /// Gets or sets the Jira application license description object containing the license details.
        /// </summary>
        public IApplicationLicense ApplicationLicense
        {
            get
            {
                return m_license;
            }

            set
            {
                if (m_license != value)
                {
                    m_license = value;
                    NotifyPropertyChanged("ApplicationLicense");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user can request an upgrade to their current license.
        /// </summary>
        public bool AllowUpgradeLicense
        {
            get
            {
                // Upgrade is offered only for a non-Enterprise cloud license or for any trial; a
                // null license never allows an upgrade.
                return (ApplicationLicense != null && 
                    (((ApplicationLicense.IsCloud && !ApplicationLicense.IsCloudEnterpriseEdition) || ApplicationLicense.IsTrial)));
            }
        }

        /// <summary>
        /// Gets or sets the specific dialog service provider instance.
        /// </summary>
        public IInvalidLicenseDialogService DialogService
        {
            get
            {
                return m_dialogService;
            }

            set
            {
                if (m_dialogService != value)
                {
                    m_dialogService = value;
                    NotifyPropertyChanged("DialogService");
                }
            }
        }

        #region Commands

        /// <summary>
        /// Gets the command used to trigger viewing the pricing page from the licensing system.
        /// </summary>
        public ICommand ViewPricingCommand { get; private set; }

        private void DoViewPricingCommand(object sender)
        {
            // Opens the pricing page, then starts polling so the dialog can close once the user
            // has bought a license elsewhere.
            ApplicationLicense?.ShowUpgradeLicense(c_purchaseUrl);
            DialogService?.StartLicenseUpdateInterval(OnUpdateLicense);
        }

        #endregion

        /// <summary>
        /// Notifies subscribers of the event that a model property has changed value and the UI needs to respond to the change.
        /// </summary>
        /// <remarks>
        /// Our model provides all commands implicitly so that the view (UI) needn't worry about when they need to be updated
        /// in response to changes in the underlying model.
        /// </remarks>
        /// <param name="propertyName">The name of the property on the model that has changed value.
        /// The default value will be the name of the calling method.</param>
        public override void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.NotifyPropertyChanged(propertyName);
            
            // AllowUpgradeLicense is computed from ApplicationLicense, so bindings on it must be
            // told whenever the license changes.
            if (propertyName == "ApplicationLicense")
            {
                NotifyPropertyChanged("AllowUpgradeLicense");
            }
        }
        
        /// <summary>
        /// Interval callback from the dialog service, which keeps firing until
        /// StopLicenseUpdateInterval is called. The dialog closes only when the cloud product
        /// reports the user as eligible.
        /// </summary>
        private async void OnUpdateLicense(object sender, EventArgs e)
        {
            // Stays true when there is no license, so a missing license stops the interval and
            // closes the dialog.
            bool actionToTakePending = true;

            if (ApplicationLicense != null)
            {
                try
                {
                    var client = await ApplicationLicense.GetCloudProductLicenseAsync(JiraRemoteDataSourceType.LicenseProduct);

                    // An ineligible result leaves the interval running, so the check repeats on
                    // the next tick.
                    actionToTakePending = client.IsEligible;
                }
                catch (Exception)
                {
                    // There was an exception thrown while attempting to access the current user license data.  Possibly
                    // the user will be able to successfully determine the current license status at a later date by
                    // retrying the operation (we will keep the retry interval in effect).

                    actionToTakePending = false; 
                }
            }

            if (actionToTakePending)
            {
                DialogService?.StopLicenseUpdateInterval();
                // Passes true as the dialog result, meaning the license issue is resolved.
                RequestCloseDialog?.Invoke(this, new RequestCloseDialogEventArgs(true));
            }
        }

        #region Command Helper Methods

        private void InitializeCommands()
        {
            ViewPricingCommand = new RelayCommand(DoViewPricingCommand);
        }

        #endregion
    }
}
