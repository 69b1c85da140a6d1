/*
 * Classifies errors from remote places. GetErrorInfo turns a provider-specific code object into an
 * IRemoteErrorInfo carrying an error type, a code string and a description.
 */
using System;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// Error type
    /// </summary>
    public enum EmjErrorType
    {
        StandardError = 0,
        TemporaryError = 1,
        RateLimitError = 2,

        /// <summary>
        /// This count sentinel equals 3, since the error types run from 0 to 2. It must stay last.
        /// </summary>
        _TypesLength
    }

    public interface IRemoteErrorInfo
    {
        EmjErrorType Type { get; }
        string Code { get; }
        string Description { get; }
    }

    public interface IRemoteFilePlaceErrorHandling
    {
        IRemoteErrorInfo GetErrorInfo(object code);
    }
}
