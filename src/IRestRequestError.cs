/*
 * A failed REST request. It carries an optional HTTP status code and an optional numeric REST
 * error code, plus any caught exception, a message and an error type string.
 */
using System;
using System.Net;

namespace Elnerex.Wildcat.RestClient
{
    public interface IRestRequestError
    {
        HttpStatusCode?     HttpStatusCode { get; }
        int?                RestErrorCode { get; }
        Exception           Exception { get; }
        string              ErrorMessage { get; }
        string              ErrorType { get; }
    }
}
