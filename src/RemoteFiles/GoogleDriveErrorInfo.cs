using Elnerex.Wildcat.RestClient.Properties;
using Google;
using Google.Apis.Auth.OAuth2.Responses;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// A Google Drive failure as the user is told of it. GoogleDrivePlace throws its failures
    /// through FlattenException, so an exception's Message is an ErrorCode name, and
    /// GetErrorInfo(ex.Message) finds the code's Error... resource.
    /// </summary>
    public class GoogleDriveErrorInfo : IRemoteErrorInfo
    {
        /// <summary>
        /// Each name is the resource "Error" + name.
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// The names are both resource keys and the Message of flattened exceptions, so
            /// renaming one breaks both lookups.
            /// </summary>
            GeneralException = 0,
            AcessDenied,
            ActivityLimitReached,
            AuthenticationCancelled,
            AuthenticationFailure,
            Conflict,
            InvalidRequest,
            ItemNotFound,
            MaxFileSizeExceeded,
            QuotaLimitReached,
            ServiceNotAvailable,
            Timeout,
            Unauthenticated
        }

        private static readonly string[] c_rateLimitReasons = { "rateLimitExceeded", "userRateLimitExceeded", "sharingRateLimitExceeded" };
        private static readonly string[] c_quotaReasons = { "quotaExceeded", "storageQuotaExceeded", "teamDriveFileLimitExceeded" };

        public GoogleDriveErrorInfo(object code)
        {
            // An exception is classified; anything else is read as a code name, and an unknown
            // name gives GeneralException.
            ErrorCode value = code is Exception ex ? GetCode(ex)
                : TryParseCode(code?.ToString(), out ErrorCode parsed) ? parsed : ErrorCode.GeneralException;
            Code = value.ToString();
            Type = GetErrorType(value);
            // A code without a resource gives a null Description, and the browse dialog then shows
            // the raw message.
            Description = Resources.ResourceManager.GetString("Error" + Code, Resources.Culture);
        }

        public EmjErrorType Type { get; }
        public string Code { get; }
        public string Description { get; }

        /// <summary>
        /// One exception whose Message is the ErrorCode of ex, with ex inside. An exception that
        /// already carries a code, such as RemoteNameConflictException, is returned as it is.
        /// </summary>
        public static Exception FlattenException(Exception ex)
        {
            // Only an aggregate with a single inner exception is unwrapped; one with several is
            // classified as it is.
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                ex = aggregate.InnerException;
            // Already flattened, so flattening twice changes nothing.
            if (TryParseCode(ex.Message, out ErrorCode _))
                return ex;

            var code = GetCode(ex);
            // A timeout stays a TimeoutException, so handlers that catch that type still see it.
            return code == ErrorCode.Timeout ? new TimeoutException(code.ToString(), ex) : new Exception(code.ToString(), ex);
        }

        /// <summary>
        /// True for the failures that may pass when the call is made again: the service being
        /// unavailable, timeouts and rate limits.
        /// </summary>
        public static bool IsTransientFault(Exception ex)
        {
            // Rate limits count as transient too; only StandardError is final.
            return GetErrorType(GetCode(ex)) != EmjErrorType.StandardError;
        }

        private static ErrorCode GetCode(Exception ex)
        {
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                return GetCode(aggregate.InnerException);
            if (TryParseCode(ex.Message, out ErrorCode code))
                return code;

            switch (ex)
            {
                case GoogleApiException api:
                    return GetCode(api);
                case TokenResponseException _:
                    return ErrorCode.AuthenticationFailure;
                case TimeoutException _:
                    return ErrorCode.Timeout;
                // Every OperationCanceledException not already turned into a TimeoutException is
                // reported as a cancelled sign-in.
                case OperationCanceledException _:
                    return ErrorCode.AuthenticationCancelled;
                case HttpRequestException _:
                case WebException _:
                    return ErrorCode.ServiceNotAvailable;
                default:
                    return ErrorCode.GeneralException;
            }
        }

        private static bool TryParseCode(string name, out ErrorCode code)
        {
            code = ErrorCode.GeneralException;
            // IsDefined comes first because TryParse alone also accepts numeric strings such as
            // "3"; IsDefined rejects them.
            return name != null && Enum.IsDefined(typeof(ErrorCode), name) && Enum.TryParse(name, out code);
        }

        private static ErrorCode GetCode(GoogleApiException ex)
        {
            string reason = ex.Error?.Errors?.FirstOrDefault()?.Reason;
            switch ((int)ex.HttpStatusCode)
            {
                case 400:
                    return ErrorCode.InvalidRequest;
                case 401:
                    return ErrorCode.Unauthenticated;
                case 403:
                    // A 403 is told apart by the first error's reason: a rate limit, then a quota,
                    // else access denied. A missing reason gives AcessDenied.
                    return c_rateLimitReasons.Contains(reason) ? ErrorCode.ActivityLimitReached
                        : c_quotaReasons.Contains(reason) ? ErrorCode.QuotaLimitReached
                        : ErrorCode.AcessDenied;
                case 404:
                    return ErrorCode.ItemNotFound;
                case 409:
                    return ErrorCode.Conflict;
                case 413:
                    return ErrorCode.MaxFileSizeExceeded;
                case 429:
                    return ErrorCode.ActivityLimitReached;
                // Every 5xx status counts as the service being unavailable, and so as transient.
                case int status when status >= 500:
                    return ErrorCode.ServiceNotAvailable;
                default:
                    return ErrorCode.GeneralException;
            }
        }

        private static EmjErrorType GetErrorType(ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.ServiceNotAvailable:
                case ErrorCode.Timeout:
                    return EmjErrorType.TemporaryError;
                case ErrorCode.ActivityLimitReached:
                    return EmjErrorType.RateLimitError;
                default:
                    return EmjErrorType.StandardError;
            }
        }
    }
}
