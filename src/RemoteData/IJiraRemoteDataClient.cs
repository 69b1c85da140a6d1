/*
 * A remote data client for Jira that adds the Jira resource and the queries defined for it.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface IJiraRemoteDataClient : IRemoteDataClient
    {
        JiraResource Resource { get; }
        IEnumerable<JiraQuery> Queries { get; }
   }
}
