using System;
using System.Text.RegularExpressions;

namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    /// <summary>
    /// A SharePoint address: either the form SharePointPlace.buildFileAddress makes,
    /// "{site}{{list guid}}/{item id}/{file name}" with "%23" for a missing part, or an ordinary
    /// web address of a site, library, folder or file (IsExternal).
    /// </summary>
    public class SPRemoteAddress
    {
        private static readonly Regex c_listSegment = new Regex(
            @"^(\{|%7b)[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}(\}|%7d)$", RegexOptions.IgnoreCase);
        private const string c_missingPart = "%23";

        public SPRemoteAddress(string address)
        {
            OriginalUrl = address;
            string[] parts = (address ?? string.Empty).Split('/');
            int listAt = parts.Length - 3;
            if (listAt > 0 && c_listSegment.IsMatch(parts[listAt]))
            {
                Url = string.Join("/", parts, 0, listAt) + "/";
                ListId = "{" + Uri.UnescapeDataString(parts[listAt]).Trim('{', '}') + "}";
                ItemId = isPart(parts[listAt + 1]) ? parts[listAt + 1] : null;
            }
            else
            {
                IsExternal = Uri.TryCreate(address, UriKind.Absolute, out Uri uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }
        }

        /// <summary>An ordinary web address rather than one that buildFileAddress made.</summary>
        public bool IsExternal { get; }

        /// <summary>The site part, ending with '/'; null when the address does not show it.</summary>
        public string Url { get; }

        public string ListId { get; }
        public string ItemId { get; }
        public string OriginalUrl { get; }

        private static bool isPart(string part)
        {
            return !string.IsNullOrEmpty(part) && part != "#" && !part.Equals(c_missingPart, StringComparison.OrdinalIgnoreCase);
        }
    }
}
