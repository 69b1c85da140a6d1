/*
 * The host application's license. Callers can read edition, trial and offline flags, listen for
 * LicenseChanged, fetch the cloud license for a named product asynchronously, and ask the host to
 * show an upgrade prompt pointing at a purchase URL.
 */
using System;
using System.Threading.Tasks;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface IApplicationLicense
    {
        event EventHandler  LicenseChanged;
        bool                IsCloud { get; }
        bool                IsCloudEnterpriseEdition { get; }
        bool                IsTrial { get; }
        bool                IsOffline { get; }
        bool                IsOfflineEnterpriseEdition { get; }
        bool                IsOfflineGoldEdition { get; }
        Task<CloudProductLicense>
                            GetCloudProductLicenseAsync(string product);
        void                ShowUpgradeLicense(string purchaseUrl);
    }
}
