/*
 * Plain holder for a remote site's connection type, id and address. SiteId starts empty and
 * SiteUri starts null.
 */
using System;
namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public class RemoteDataSiteInformation
    {
        public EmjRemoteConnectionType ConnectionType { get; set; }
        public string SiteId { get; set; } = String.Empty;
        public Uri SiteUri { get; set; }
    }
}
