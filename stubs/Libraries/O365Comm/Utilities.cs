// Stand-in for the O365Comm SharePoint client library (no package serves it): address and status helpers, called
// members only.
using System;
using System.Net;

namespace O365Comm.Utilities
{
    public enum FinalResult
    {
        None,
        IsSharepointOnline,
    }

    public static class General
    {
        // Trims a typed site address and cuts off the page, query and fragment after the site part.
        public static string NormalizeSiteUrl(string url)
        {
            string adr = (url ?? string.Empty).Trim();
            int cut = adr.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0)
                adr = adr.Substring(0, cut);
            foreach (string page in new[] { "/_layouts/", "/Forms/", "/SitePages/" })
            {
                cut = adr.IndexOf(page, StringComparison.OrdinalIgnoreCase);
                if (cut >= 0)
                    adr = adr.Substring(0, cut + 1);
            }
            return adr;
        }

        // Online when a sign-in already found so, or when the host is one of SharePoint Online's.
        public static bool IsSharepointOnlineUri(Uri uri, FinalResult known) =>
            known == FinalResult.IsSharepointOnline || uri.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase);

        public static bool IsBaseUriPath(string basePath, string path)
        {
            string root = basePath.TrimEnd('/');
            return string.Equals(path.TrimEnd('/'), root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNotFoundStatusCode(HttpStatusCode code) => code == HttpStatusCode.NotFound || code == HttpStatusCode.Gone;

        public static bool IsNotAuthorizedStatusCode(HttpStatusCode code) => code == HttpStatusCode.Unauthorized || code == HttpStatusCode.Forbidden;
    }
}
