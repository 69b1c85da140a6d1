// Example host: a plain stand-in for the desktop host program that loads this library. It does the host's part:
// no window, no reader mode, the clients it holds, a licence that always refuses, and the request host of the places.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elnerex.Wildcat.RestClient.RemoteData;
using Elnerex.Wildcat.RestClient.RemoteFiles;

namespace ExampleHost
{
    class Host : IRemoteDataClientHost, IApplicationLicense, IRemoteRequestHost
    {
        public List<IRemoteDataClient> ClientList { get; } = new List<IRemoteDataClient>();

        #region IRemoteDataClientHost
        public IEnumerable<IRemoteDataClient> Clients => ClientList;
        public IntPtr HostHWND => IntPtr.Zero;
        public bool IsReader => false;
        public IApplicationLicense License => this;
        #endregion

        #region IApplicationLicense
        // The host's licence service can't be had: this licence is a cloud one that is never eligible.
        public event EventHandler LicenseChanged { add { } remove { } }
        public bool IsCloud => true;
        public bool IsCloudEnterpriseEdition => false;
        public bool IsTrial => false;
        public bool IsOffline => false;
        public bool IsOfflineEnterpriseEdition => false;
        public bool IsOfflineGoldEdition => false;

        public Task<CloudProductLicense> GetCloudProductLicenseAsync(string product)
            => Task.FromResult(new CloudProductLicense { IsEligible = false });

        public void ShowUpgradeLicense(string purchaseUrl) => Console.WriteLine($"Licence upgrade: {purchaseUrl}");
        #endregion

        #region IRemoteRequestHost
        public IWin32Window HostWindow => null;
        public CancellationToken CancellationToken => CancellationToken.None;
        #endregion
    }
}
