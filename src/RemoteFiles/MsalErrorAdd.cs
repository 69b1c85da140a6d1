/*
 * Holds the error code strings for denied access and for required consent, spelled as OAuth and
 * OpenID Connect define them.
 */
namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    public static class MsalErrorAdd
    {
        public const string AccessDenied = "access_denied";
        public const string ConsentRequired = "consent_required";
    }
}
