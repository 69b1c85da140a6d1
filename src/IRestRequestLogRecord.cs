/*
 * A log record for REST requests. Both append methods return the record itself, so request data
 * and error info can be chained onto one record.
 */
namespace Elnerex.Wildcat.RestClient
{
    using Elnerex.IO.Log;
    using Elnerex.Wildcat.RestClient;

    interface IRestRequestLogRecord : ILogRecord
    {
        IRestRequestLogRecord   AppendRequestData();
        IRestRequestLogRecord   AppendErrorInfo();
    }
}
