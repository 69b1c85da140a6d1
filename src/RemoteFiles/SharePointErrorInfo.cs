/*
 * Turns a SharePoint error code into a message for the user and an error type. The constructor
 * keeps the code as text, then looks for a number: an HttpStatusCode or int is converted directly,
 * and any other code is parsed from its text. Known numbers get their own messages. Status 429 is
 * marked a rate-limit error, and 408, 504 and 503 are marked temporary errors; every other case
 * stays a standard error.
 */
using System;
using System.Globalization;
using System.Net;
using Elnerex.Wildcat.RestClient.Properties;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// A SharePoint error for the user: code is a SharePoint error number (SPException.SPCode), an
    /// HTTP status, or the text of the error, which SharePoint already words for the user.
    /// </summary>
    internal class SharePointErrorInfo : IRemoteErrorInfo
    {
        internal const int c_nameExistsCode = -2130575257;

        public SharePointErrorInfo(object code)
        {
            Code = Convert.ToString(code, CultureInfo.InvariantCulture) ?? string.Empty;
            Type = EmjErrorType.StandardError;
            // The string "404" parses to 404 and gives ErrorItemNotFound, while text such as "List
            // does not exist" gives null.
            int? number = code is HttpStatusCode || code is int ? Convert.ToInt32(code, CultureInfo.InvariantCulture)
                : int.TryParse(Code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : (int?)null;
            if (number == null)
            {
                // A null code becomes an empty Code here, so it falls back to the general message.
                Description = Code.Length > 0 ? Code : Resources.ErrorGeneralException;
                return;
            }
            switch (number.Value)
            {
                case c_nameExistsCode: Description = Resources.ErrorNameAlreadyExists; break;
                case (int)HttpStatusCode.Unauthorized: Description = Resources.ErrorUnauthenticated; break;
                case (int)HttpStatusCode.Forbidden: Description = Resources.ErrorAcessDenied; break;
                case (int)HttpStatusCode.NotFound: Description = Resources.ErrorItemNotFound; break;
                case 429: Type = EmjErrorType.RateLimitError; Description = Resources.ErrorActivityLimitReached; break;
                case (int)HttpStatusCode.RequestTimeout:
                case (int)HttpStatusCode.GatewayTimeout: Type = EmjErrorType.TemporaryError; Description = Resources.ErrorTimeout; break;
                case (int)HttpStatusCode.ServiceUnavailable: Type = EmjErrorType.TemporaryError; Description = Resources.ErrorServiceNotAvailable; break;
                default: Description = Resources.ErrorGeneralException; break;
            }
        }

        public EmjErrorType Type { get; }
        public string Code { get; }
        public string Description { get; }
    }
}
