/*
 * An application host that also lists the remote data clients it holds.
 */
using System.Collections.Generic;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface IRemoteDataClientHost : IApplicationHost
    {
        IEnumerable<IRemoteDataClient>      Clients { get; }
    }
}
