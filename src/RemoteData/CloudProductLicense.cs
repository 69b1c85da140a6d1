namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// The host's answer for the cloud licence of one product (IApplicationLicense.GetCloudProductLicenseAsync).
    /// </summary>
    public class CloudProductLicense
    {
        /// <summary>
        /// True when the licence allows the product's features.
        /// </summary>
        public bool IsEligible { get; set; }
    }
}
