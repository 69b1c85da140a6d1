// Stand-in for the maker's library Elnerex.IO.Utilities.Converters (not published): the Base64 forms in use.
using System;

namespace Elnerex.IO.Utilities.Converters
{
    public static class Base64
    {
        /// <summary>
        /// Base64 with the URL and file name safe alphabet of RFC 4648 section 5 ('-' and '_'), padding kept.
        /// </summary>
        public static string ToRFC4648Section5(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');
        }
    }
}
